using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Releases;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.SelfUpdate;
/// <summary>The launcher asking whether a newer launcher release is published and, on an
/// explicit demand, replacing itself with that release.</summary>
/// <remarks>
/// The verified release is downloaded into the launcher folder, a job is written for the
/// update helper, and this launcher ends only once the helper has started.
/// It updates only the launcher itself, waits while any CymeVo this launcher has started
/// runs, and refuses while the launcher runs in the background.
/// </remarks>
public sealed class LauncherSelfUpdater {
    private readonly SelfUpdateSettings _settings;
    private readonly SelfUpdateClient _client;
    private readonly ReleaseInstaller _installer;
    private readonly ReleaseCache _cache;
    private readonly ILauncherLog _log;
    private readonly object _gate = new();
    private bool _outdated;
    private string? _outdatedMinimum;
    private string? _neededByRelease;
    private string? _putOff;
    private Task _check = Task.CompletedTask;
    private LauncherCheck _last = LauncherCheck.NotChecked;
    private SelfUpdateReadiness _readiness = SelfUpdateReadiness.NotChecked;
    private bool _background;
    private bool _unfinished;
    private int _proCaps;
    private bool _jobsCleaned;
    private SelfUpdateText? _afterRestart;

    internal LauncherSelfUpdater(SelfUpdateSettings settings, SelfUpdateClient client, ReleaseInstaller installer,
        ReleaseCache cache) {
        _settings = settings;
        _client = client;
        _installer = installer;
        _cache = cache;
        _log = settings.Log;
        _background = settings.Arguments.Mode == LauncherStartMode.Background;
        if (settings.Arguments.AfterSelfUpdate is { } outcome) {
            // A notice can say a point was attempted only after ProbeFailed, and only when an
            // unfinished-update journal exists.
            bool pointAttempted = outcome == SelfUpdateOutcome.ProbeFailed
                && LauncherJournals.Exists(settings.StagingRoot, settings.ReleaseTrust);
            _afterRestart = SelfUpdateOutcomes.NoticeAfterRestart(outcome, settings.OwnVersion, pointAttempted);
            _log.Write(LauncherLogLevel.Information,
                "self-update: started again after " + SelfUpdateOutcomes.ContractName(outcome));
        }
        if (settings.Arguments.LogLine is { } line) _log.Write(LauncherLogLevel.Warning, line);
    }

    /// <summary>A fact this object knows changed, so the window reads the status again.</summary>
    public event Action? Changed;

    /// <summary>The look this picture reflects; replaced when a newer one starts.</summary>
    /// <remarks>It completes on every outcome, failures inside, with
    /// <see cref="LastResult"/> describing what happened.</remarks>
    public Task LastCheck {
        get {
            lock (_gate) return _check;
        }
    }
    /// <summary>How the last completed look ended.</summary>
    public LauncherCheck LastResult {
        get {
            lock (_gate) return _last;
        }
    }
    /// <summary>Whether this launcher could replace itself, and why not.</summary>
    public SelfUpdateReadiness Readiness {
        get {
            lock (_gate) return _readiness;
        }
    }
    /// <summary>Whether a CymeVo this launcher started is running.</summary>
    public bool CymeVoRunning => Volatile.Read(ref _proCaps) > 0;

    /// <summary>What the launcher currently says and may do, computed from the facts it holds.</summary>
    public LauncherUpdateStatus Status {
        get {
            LauncherUpdateFacts facts;
            lock (_gate) {
                facts = new LauncherUpdateFacts {
                    OwnVersion = _settings.OwnVersion,
                    Readiness = _readiness,
                    Check = _last,
                    Outdated = _outdated,
                    OutdatedMinimum = _outdatedMinimum,
                    NeededByRelease = _neededByRelease,
                    PutOff = PutOffLocked(),
                    Background = _background,
                    Unfinished = _unfinished,
                    CymeVoRunning = _proCaps > 0
                };
            }
            // Outside the lock — the helper mutex is no fact this object owns.
            return LauncherUpdateRules.Decide(facts with { HelperBusy = _settings.Helper.IsMutexHeld() });
        }
    }

    /// <summary>The one-time notice about the last restart, if there was one.</summary>
    /// <remarks>Taken, so it is gone after the first look at it.</remarks>
    public SelfUpdateText? TakeNoticeAfterRestart() {
        lock (_gate) {
            SelfUpdateText? notice = _afterRestart;
            _afterRestart = null;
            return notice;
        }
    }

    /// <summary>The background start has finished, so the window is whose now.</summary>
    public void WindowOpened() {
        lock (_gate) {
            // Only the first call after a background start does anything; later calls return
            // without raising Changed.
            if (!_background) return;
            _background = false;
        }
        // Called after _gate is released, since it takes _gate itself and may raise Changed.
        LookForUnfinishedUpdate();
        RaiseChanged();
    }

    /// <summary>Hides this launcher's own notice for this run, without storing anything.</summary>
    public bool PutOff() {
        string? version = Status.Version;
        // With no version in the status there is nothing to hide, so nothing changes and no event
        // is raised.
        if (version is null) return false;
        HideNoticeForThisRun(version);
        RaiseChanged();
        return true;
    }

    /// <summary>Starts the look at the launcher release and returns it.</summary>
    internal Task BeginCheck() => BeginCheckLocked();

    /// <summary>Looks at the launcher release again.</summary>
    public Task CheckAgain() => BeginCheckLocked();

    private Task BeginCheckLocked() {
        lock (_gate) {
            // While a look runs, every caller gets that same task, so there is at most one look at
            // a time.
            if (!_check.IsCompleted) return _check;
            // CheckAsync catches all failures, so this task never faults and awaiting it never
            // throws.
            _check = Task.Run(CheckAsync);
            return _check;
        }
    }

    /// <summary>The server said this launcher's version is too old, so its update is
    /// mandatory and a look at the launcher release starts.</summary>
    /// <remarks>The problem's minimum is kept only if it is a launcher version.</remarks>
    internal void NoteOutdated(ApiProblem problem) {
        lock (_gate) {
            _outdated = true;
            // _outdated is set either way. A minimum that is not a launcher version leaves the
            // earlier _outdatedMinimum in place.
            if (VersionText.IsLauncherVersion(problem.MinSupportedVersion))
                _outdatedMinimum = problem.MinSupportedVersion;
        }
        _log.Write(LauncherLogLevel.Warning,
            "self-update: the server answered launcher_outdated; the launcher's update is mandatory");
        // If a look is already running, that look is reused rather than a new one started.
        BeginCheck();
        RaiseChanged();
    }

    /// <summary>A release needs a newer launcher than this one — the version it needs is
    /// kept if it is a launcher version.</summary>
    internal void NoteNeededByRelease(string minLauncherVersion) {
        // A value that is not a launcher version is ignored with no event. A valid one replaces
        // the earlier value.
        if (!VersionText.IsLauncherVersion(minLauncherVersion)) return;
        lock (_gate) _neededByRelease = minLauncherVersion;
        RaiseChanged();
    }

    /// <summary>A CymeVo this launcher started has begun.</summary>
    internal void CymeVoStarted() => Interlocked.Increment(ref _proCaps);

    /// <summary>A CymeVo this launcher started has ended.</summary>
    internal void CymeVoEnded() {
        // Changed is raised only when the count reaches zero, the point at which running programs
        // stop blocking an update.
        if (Interlocked.Decrement(ref _proCaps) == 0) RaiseChanged();
    }

    /// <summary>Reads the marker of an unfinished update and says so, once per change.</summary>
    /// <returns>Whether an update is unfinished.</returns>
    internal bool LookForUnfinishedUpdate() {
        bool found = LauncherJournals.Exists(_settings.StagingRoot, _settings.ReleaseTrust);
        bool changed;
        lock (_gate) {
            // The log line and Changed come only when the state flips; repeated calls in the same
            // state stay silent.
            changed = found != _unfinished;
            _unfinished = found;
        }
        if (changed) {
            _log.Write(found ? LauncherLogLevel.Information : LauncherLogLevel.Debug,
                found ? "self-update: the last launcher update did not finish; no CymeVo and no helper job until it is finished"
                      : "self-update: no unfinished launcher update any more");
            RaiseChanged();
        }
        return found;
    }

    /// <summary>Removes the job files a handed-over update left in the jobs folder, once per run and
    /// never while a helper runs (it may still be reading them).</summary>
    internal void CleanUpJobs() {
        if (_settings.Helper.IsMutexHeld()) return;
        lock (_gate) {
            if (_jobsCleaned) return;
            _jobsCleaned = true;
        }
        try {
            if (!Directory.Exists(_settings.JobsFolder)) return;
            foreach (string file in Directory.GetFiles(_settings.JobsFolder)) ReleaseCache.TryDelete(file);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            _log.Write(LauncherLogLevel.Warning, "self-update: the jobs folder cannot be cleaned up: " + ex.GetType().Name);
        }
    }

    /// <summary>Downloads, verifies and installs the launcher release, then replaces
    /// this launcher with it.</summary>
    /// <remarks>
    /// The update helper is started first, and only a started helper ends this launcher —
    /// through <paramref name="exit"/>, after the window, the icon and the single-instance
    /// mutex are let go. A refused or missing helper ends nothing.
    /// </remarks>
    public async Task<LauncherUpdateResult> UpdateAsync(ILauncherExit exit,
        IProgress<InstallProgress>? progress, CancellationToken cancellationToken) {
        System.ArgumentNullException.ThrowIfNull(exit);
        // Waits for a running look so the decision below uses its result and not the one before
        // it.
        await LastCheck.ConfigureAwait(false);
        progress?.Report(new InstallProgress(InstallStep.Check, 0, 0, 0, 0, null));
        lock (_gate) {
            // Background is refused before anything else is checked or stored.
            if (_background) return Refuse(LauncherUpdateOutcome.InBackground, "the launcher runs in the background");
        }
        // Readiness is taken again now instead of reused from the last look, and it is stored so
        // Status shows it.
        SelfUpdateReadiness readiness = CheckReadiness();
        LauncherCheck look;
        lock (_gate) { _readiness = readiness; look = _last; }
        if (!readiness.Holds) return Refuse(LauncherUpdateOutcome.CannotUpdateItself, readiness.Describe());
        // A release needing a newer launcher, or signed with an untrusted key, is refused with the
        // look's own reason.
        if (look.Kind == LauncherCheckKind.NeedsNewerLauncher || look.KeyNotTrusted) {
            return Refuse(LauncherUpdateOutcome.CannotUpdateItself, look.Reason);
        }
        if (look.Kind != LauncherCheckKind.Offered || look.Release is not { } release)
            return Refuse(LauncherUpdateOutcome.NothingToUpdate, "no newer launcher release is offered (" + look.Kind + ")");
        string version = release.Manifest.Version;
        if (CymeVoRunning)
            return Refuse(LauncherUpdateOutcome.WaitForCymeVo, "a CymeVo this launcher started runs", version);
        if (LookForUnfinishedUpdate())
            return Refuse(LauncherUpdateOutcome.UnfinishedUpdate, "the last launcher update did not finish", version);
        if (_settings.Helper.IsMutexHeld())
            return Refuse(LauncherUpdateOutcome.UpdateRunning, "the update helper runs", version);
        // Planning reads the folder and its files, so it runs off the calling thread.
        InstallPlan plan;
        try {
            plan = await Task.Run(() => InstallPlanner.Create(release, readiness.Installed, InstallMode.Repair, null,
                cancellationToken), cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            return Refuse(LauncherUpdateOutcome.DownloadFailed, "cancelled",
                version, new InstallResult(InstallOutcome.Cancelled));
        }
        _log.Write(LauncherLogLevel.Information,
            $"self-update: {_settings.OwnVersion} to {version}, {plan.Fetch.Count} objects ({plan.ObjectBytes} bytes) to fetch, {plan.FilesToWrite} of {plan.FilesTotal} files to write");
        LauncherObjectUrls urls = new LauncherObjectUrls(_client, release.Manifest.ReleaseId);
        InstallResult? failure = await _installer.DownloadAndVerifyAsync(plan, urls, _settings.LauncherFolder,
            progress, cancellationToken).ConfigureAwait(false);
        if (failure is not null) {
            // A download refused with 429 is shown as no connection.
            InstallResult shown = failure.Outcome == InstallOutcome.DownloadRefused && failure.Problem?.Status == 429
                ? failure with { Outcome = InstallOutcome.NoConnection }
                : failure;
            return Refuse(LauncherUpdateOutcome.DownloadFailed, "download " + shown, version, shown);
        }
        progress?.Report(new InstallProgress(InstallStep.Install, 0, 0, 0, plan.FilesToWrite, null));
        // This comes after the download, just before the job is written, so a process started
        // during the download is still seen.
        if (OthersRunFromLauncherFolder())
            return Refuse(LauncherUpdateOutcome.LauncherRunning, "another process runs from the launcher folder", version);
        JobFiles? written = UpdateJobFile.Write(_settings.JobsFolder, _cache.Folder, release.Manifest.ReleaseId,
            release.ManifestBytes.Span, release.SignatureFileBytes.Span, out JobWriteFailure jobFailure, out string jobDetail);
        if (written is null) {
            // Only PathRefused is shown as an unusable cache; every other job-writing failure is
            // shown as a missing helper.
            InstallResult shown = new(jobFailure == JobWriteFailure.PathRefused
                ? InstallOutcome.CacheNotWritable : InstallOutcome.HelperMissing);
            return Refuse(LauncherUpdateOutcome.DownloadFailed, "job not written, " + jobDetail, version, shown);
        }
        // The helper may have started during the download. The job just written is deleted so no
        // job is left for a helper this launcher did not start.
        if (_settings.Helper.IsMutexHeld()) {
            UpdateJobFile.Delete(written);
            return Refuse(LauncherUpdateOutcome.UpdateRunning, "the update helper runs", version);
        }
        string? commandLine = ElevatedUpdateHelperRunner.SelfUpdateCommandLine(written.JobPath, _settings.ProcessId);
        if (commandLine is null) {
            UpdateJobFile.Delete(written);
            return Refuse(LauncherUpdateOutcome.HelperFailed, "the job path cannot be passed", version);
        }
        _log.Write(LauncherLogLevel.Information, "self-update: starting the update helper for " + version);
        // Only a helper Windows actually started may end this launcher.
        switch (_settings.HandOver.StartWithoutWaiting(_settings.HelperPath, commandLine)) {
            case HandOverStart.Started:
                HideNoticeForThisRun(version);
                EndInOrder(exit, "self-update: handed over for " + version);
                return new LauncherUpdateResult(LauncherUpdateOutcome.HandedOver, version, null);
            case HandOverStart.Declined:
                UpdateJobFile.Delete(written);
                // Hides the notice for this version for the rest of this run; Changed then lets
                // the window read the status again.
                HideNoticeForThisRun(version);
                RaiseChanged();
                return Refuse(LauncherUpdateOutcome.Declined, "permission was not given", version);
            case HandOverStart.HelperMissing:
                UpdateJobFile.Delete(written);
                return Refuse(LauncherUpdateOutcome.HelperMissing, "the update helper is missing", version);
            // Any other HandOverStart value is treated as Windows not starting the helper.
            default:
                UpdateJobFile.Delete(written);
                return Refuse(LauncherUpdateOutcome.HelperFailed, "Windows did not start the update helper", version);
        }
    }

    /// <summary>
    /// Starts the update helper to finish the last launcher update that did not finish;
    /// like <see cref="UpdateAsync"/>'s hand-over, only a started helper ends this launcher.
    /// </summary>
    public LauncherUpdateResult Finish(ILauncherExit exit) {
        System.ArgumentNullException.ThrowIfNull(exit);
        lock (_gate) {
            if (_background) return Refuse(LauncherUpdateOutcome.InBackground, "the launcher runs in the background");
        }
        if (!LookForUnfinishedUpdate())
            return Refuse(LauncherUpdateOutcome.NothingToFinish, "no unfinished launcher update");
        // Unlike UpdateAsync, this checks the helper file before the hand-over. No job is written
        // here, so no refusal has anything to delete.
        if (!File.Exists(_settings.HelperPath))
            return Refuse(LauncherUpdateOutcome.HelperMissing, "the update helper is missing");
        if (_settings.Helper.IsMutexHeld())
            return Refuse(LauncherUpdateOutcome.UpdateRunning, "the update helper runs");
        if (OthersRunFromLauncherFolder())
            return Refuse(LauncherUpdateOutcome.LauncherRunning, "another process runs from the launcher folder");
        string? commandLine = ElevatedUpdateHelperRunner.RecoverCommandLine(_settings.ProcessId);
        if (commandLine is null)
            return Refuse(LauncherUpdateOutcome.HelperFailed, "the process id cannot be passed");
        _log.Write(LauncherLogLevel.Information, "self-update: starting the update helper to finish the last launcher update");
        switch (_settings.HandOver.StartWithoutWaiting(_settings.HelperPath, commandLine)) {
            case HandOverStart.Started:
                EndInOrder(exit, "self-update: handed over to finish the last launcher update");
                return new LauncherUpdateResult(LauncherUpdateOutcome.HandedOver, null, null);
            case HandOverStart.Declined:
                return Refuse(LauncherUpdateOutcome.Declined, "permission was not given");
            case HandOverStart.HelperMissing:
                return Refuse(LauncherUpdateOutcome.HelperMissing, "the update helper is missing");
            default:
                return Refuse(LauncherUpdateOutcome.HelperFailed, "Windows did not start the update helper");
        }
    }

    // ---------------- private ----------------

    private async Task CheckAsync() {
        try {
            SelfUpdateReadiness readiness = CheckReadiness();
            if (!readiness.Holds)
                _log.Write(LauncherLogLevel.Information, "self-update: not possible, " + readiness.Describe());
            ApiResult<LatestLauncher> answer =
                await _client.LatestAsync(CancellationToken.None).ConfigureAwait(false);
            LauncherCheck check = Interpret(answer);
            // Readiness and the check are stored together under _gate, so Status never pairs a new
            // readiness with an older check.
            lock (_gate) {
                _readiness = readiness;
                _last = check;
            }
            // A refusal, a release this launcher cannot take and a published release older
            // than this launcher are noted; the rest is the everyday case and would only fill the log.
            LauncherLogLevel level =
                check.Kind is LauncherCheckKind.Refused or LauncherCheckKind.NeedsNewerLauncher
                    || check.Kind == LauncherCheckKind.NotNewer && VersionText.Compare(check.Version, _settings.OwnVersion) < 0
                    ? LauncherLogLevel.Information : LauncherLogLevel.Debug;
            _log.Write(level, "self-update: launcher release " + check);
        } catch (Exception ex) {
            _log.Write(LauncherLogLevel.Error, "self-update: the look at the launcher release failed: " + ex.GetType().FullName);
            lock (_gate) _last = new LauncherCheck(LauncherCheckKind.Unavailable, "failed");
        }
        RaiseChanged();
    }

    private LauncherCheck Interpret(ApiResult<LatestLauncher> answer) {
        // IsOk is taken to mean Value is present.
        if (answer.IsOk) return LauncherReleaseCheck.Verify(answer.Value!, _settings.OwnVersion,
            _settings.ReleaseTrust, _settings.LauncherLocations);
        // Nothing published is a plain answer; any other failure leaves the release unavailable.
        return answer.Code == ProblemCode.ReleaseNotFound
            ? new LauncherCheck(LauncherCheckKind.NoRelease, "no launcher release is published")
            : new LauncherCheck(LauncherCheckKind.Unavailable, "no update now, " + answer.ToString());
    }

    private SelfUpdateReadiness CheckReadiness() => SelfUpdatePreconditions.Check(
        _settings.IsReleaseBuild, _settings.OwnImagePath, _settings.LauncherFolder,
        _settings.OwnVersion, _settings.ReleaseTrust, _settings.LauncherLocations);

    /// <summary>
    /// The launcher's own process is left out by id, so only other processes from the folder block
    /// the update.
    /// </summary>
    private bool OthersRunFromLauncherFolder() => LauncherFolderRule
        .RunningFrom(_settings.RunningCheck, _settings.LauncherFolder)
        .Any(p => p.ProcessId != _settings.ProcessId);

    private void EndInOrder(ILauncherExit exit, string line) {
        // Each step is caught and logged, so a failing step never keeps the later steps or Exit
        // from running.
        void Step(Action action, string what) {
            try { action(); } catch (Exception ex) {
                _log.Write(LauncherLogLevel.Error, "self-update: could not " + what + ": " + ex.GetType().FullName);
            }
        }
        Step(exit.CloseWindow, "close the window");
        Step(exit.RemoveIcon, "remove the icon");
        Step(exit.ReleaseSingleInstance, "release the single-instance mutex");
        _log.Write(LauncherLogLevel.Information, line);
        // Runs last, after the window, the icon and the single-instance mutex are let go and the
        // hand-over is logged.
        exit.Exit(0);
    }

    private void HideNoticeForThisRun(string version) {
        lock (_gate) _putOff = version;
    }

    private string? PutOffLocked() => _putOff;

    private LauncherUpdateResult Refuse(LauncherUpdateOutcome outcome, string reason,
        string? version = null, InstallResult? download = null) {
        // Every refusal is logged with its outcome and reason at Information level.
        _log.Write(LauncherLogLevel.Information, "self-update: " + outcome + ", " + reason);
        return new LauncherUpdateResult(outcome, version, download);
    }

    private void RaiseChanged() {
        // A throwing listener is logged and swallowed. It cannot break the check task's completion
        // or an update in progress.
        try { Changed?.Invoke(); } catch (Exception ex) {
            _log.Write(LauncherLogLevel.Error, "self-update: a listener failed: " + ex.GetType().FullName);
        }
    }
}
