using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;

namespace Cymevo.Updater;

/// <summary>
/// Recovery first, then the job: verify and stage the release, plan, journal, stage the
/// files, swap, verify, probe (launcher jobs only), commit, clean up.  A failure before the
/// commit record is rolled back from the journal; a refusal before the plan is journaled
/// leaves the installed files untouched.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class UpdateTransaction
{
    private UpdaterOptions _options;
    private UpdaterSeams _seams;
    private readonly RecoveryEngine _recovery;
    private readonly ReleaseStaging _staging;
    private readonly FileStager _stager;

    public UpdateTransaction(UpdaterOptions options, UpdaterSeams seams)
    {
        _options = options;
        _seams = seams;
        _recovery = _seams.Recovery(_options);
        _staging = new ReleaseStaging(_options, _seams.Hook);
        _stager = new FileStager(_seams.Hook);
    }

    /// <summary>
    /// Runs one job.  <paramref name="applied"/>: the release whose files now govern the
    /// folder, set only when the outcome counts as applied.
    /// </summary>
    internal UpdateResult Run(UpdateJob job, out VerifiedRelease applied)
    {
        applied = null;
        Hook(UpdateStep.ApplyStarted);

        var problem = job.Problem();
        if (problem is not null)
        {
            return Result(HelperOutcome.BadJob, problem, null!);
        }
        if (job.Kind is not UpdateJobKind.CymeVo)
        {
            // Checked before recovery, because recovery may itself change files; a refusal here
            // leaves even a pending journal untouched.
            try
            {
                ReleaseStaging.RefuseRunningLauncher(_seams.RunningCheck, _options.InstallLocations.LauncherDirectory);
            }
            catch (UpdateAbortException refusal)
            {
                // Before recovery.
                return Result(refusal.Outcome, refusal.Message + "; nothing was changed", null!);
            }
        }

        // An unfinished recovery stops the job with recovery's own outcome and rollback state, so
        // this job's release is never staged over a folder still in an unknown state.
        var recovery = _recovery.RecoverAll();
        if (!recovery.IsComplete)
        {
            return Result(recovery.Outcome, recovery.Message, recovery, rollback: recovery.Rollback);
        }

        // Without a named request the job's manifest must verify as a launcher release.
        ReleaseRequest request;
        if (job.Request is { } named)
        {
            request = named;
        }
        else
        {
            // The request takes the release id from the manifest, which must verify as product
            // launcher.
            var matched = ReleaseVerification.VerifyAnyRelease(
                job.ManifestBytes, job.SignatureFileBytes, _options.ReleaseKeys, _options.AllowTestKeys,
                "launcher", _options.InstallLocations);
            if (!matched.IsValid)
            {
                return Result(matched.Outcome, matched.Message, recovery);
            }
            request = ReleaseRequest.ForLauncher(matched.Release.Manifest.ReleaseId);
        }

        // One staging folder per release id; it also holds the journal, so it must outlive a
        // failed rollback.
        var staging = Path.Combine(_options.StagingRoot, request.ReleaseId);
        // Stays null if staging throws, so Discard reports no folder or version.
        VerifiedRelease release = null;
        UpdatePlan plan;
        try
        {
            var verified = _staging.StageAndVerify(job.ManifestBytes, job.SignatureFileBytes, request, staging);
            release = verified;
            // Checked after verification and before planning, so a wrong product is only discarded
            // and never planned.
            RequireTheProductOfTheKind(job, verified);
            plan = job.Kind is UpdateJobKind.CymeVo ? PlanCymeVo(job, verified) : PlanLauncher(job, verified);
        }
        catch (UpdateAbortException abort)
        {
            return Discard(staging, abort.Outcome, abort.Message, recovery, release);
        }

        // An empty plan is never journaled or swapped.
        var result = plan.IsEmpty ? AlreadyInstalled(job, release, staging, recovery)
            : Execute(job, release, plan, staging, job.ContentDirectory, recovery);
        // CleanupPending also counts as success, so applied is set whenever IsApplied accepts the
        // outcome, not only for Ok.
        if (HelperOutcomeNames.IsApplied(result.Outcome))
        {
            applied = release;
        }
        return result;
    }

    /// <summary>
    /// A PRO_CAP job applies product cymevo; the launcher changes only through its own
    /// job created by launcher setup or launcher self-update.
    /// </summary>
    private static void RequireTheProductOfTheKind(UpdateJob job, VerifiedRelease release)
    {
        var expected = job.Kind is UpdateJobKind.CymeVo ? "cymevo" : "launcher";
        if (string.Equals(release.Manifest.Product, expected, StringComparison.Ordinal))
        {
            return;
        }
        throw new UpdateAbortException(HelperOutcome.BadManifest,
            job.Kind is UpdateJobKind.CymeVo
                ? "a CymeVo job applies only product cymevo; the launcher is installed only by its setup or its self-update; nothing was changed"
                : "a launcher job applies only product launcher; nothing was changed");
    }

    // The CymeVo install folder: an update, a new installation (empty or absent), replacing
    // a classic installation — or a refusal with nothing written.
    private UpdatePlan PlanCymeVo(UpdateJob job, VerifiedRelease release)
    {
        // Refused before the folder is inspected, so a running installation is never planned
        // against.
        ReleaseStaging.RefuseRunningInstallation(_seams.RunningCheck, release.InstallDirectory);
        return PlanFromDisk(release, InspectFolder(release, job));
    }

    private static InstallFolderState InspectFolder(VerifiedRelease release, UpdateJob job)
    {
        var classic = InstallFolderInspector.Inspect(release.InstallDirectory, ClassicProduct.For(release.Manifest));
        switch (classic.Kind)
        {
            // These give a null state, so PlanFromDisk compares against the installed manifest, if
            // one loads.
            case InstallFolderKind.Absent:
            case InstallFolderKind.Online:
            case InstallFolderKind.Free:
                return null;
            // Only a classic folder with ReplaceClassic reaches the planner as a state to replace.
            case InstallFolderKind.Classic when job.ReplaceClassic:
                return classic;
            case InstallFolderKind.Classic:
                throw new UpdateAbortException(HelperOutcome.FolderRefused,
                    "the install folder holds a classic installation and the job does not ask to replace it; nothing was changed");
            // Unknown or any other kind is refused, so nothing inside it is touched.
            default:
                throw new UpdateAbortException(HelperOutcome.FolderRefused, classic.Problem + "; nothing was changed");
        }
    }

    private UpdatePlan PlanFromDisk(VerifiedRelease release, InstallFolderState classic)
    {
        // A classic folder has no installed manifest to compare against, so none is loaded.
        var installed = classic is null
            ? InstalledRelease.TryLoad(release.InstallDirectory, _options.ReleaseKeys, _options.AllowTestKeys, _options.InstallLocations)
            : null;
        var plan = UpdatePlanner.Create(release, installed, _options.HashParallelism, classic);
        Hook(UpdateStep.PlanCreated);
        return plan;
    }

    // The launcher folder: a setup first proves that the helper running it is the release's
    // own CymeVoUpdateHelper.exe; an installed launcher's version is checked against the
    // release; a missing, free or foreign folder is accepted only by a setup.
    private UpdatePlan PlanLauncher(UpdateJob job, VerifiedRelease release)
    {
        var setup = job.Kind is UpdateJobKind.LauncherSetup;
        if (setup)
        {
            // Checked before the folder is inspected, so a setup run by a foreign helper learns
            // nothing about the folder.
            RequireTheReleasesHelper(job, release);
        }

        var folder = InstallFolderInspector.InspectLauncher(
            release.InstallDirectory, _options.ReleaseKeys, _options.AllowTestKeys, _options.InstallLocations);
        switch (folder.Kind)
        {
            case LauncherFolderKind.Refused:
                throw new UpdateAbortException(HelperOutcome.FolderRefused, folder.Problem + "; nothing was changed");
            case LauncherFolderKind.Installed:
            {
                var refusal = LauncherReleaseRules.VersionRefusal(job.Kind, release.Manifest.Version, folder.Installed.Manifest.Version);
                if (refusal is not null)
                {
                    throw new UpdateAbortException(HelperOutcome.VersionRefused, refusal);
                }

                break;
            }
            // A self-update never reaches these cases; for it, an absent, free or foreign folder
            // falls to the refusal below.
            case LauncherFolderKind.Absent when setup:
            case LauncherFolderKind.Free when setup:
            case LauncherFolderKind.Foreign when setup:
                break;
            default:
                throw new UpdateAbortException(HelperOutcome.FolderRefused,
                    (folder.Kind is LauncherFolderKind.Absent
                        ? "the launcher folder does not exist"
                        : "the launcher folder holds no launcher installation whose install.manifest.json verifies") + "; nothing was changed");
        }

        // The release's install directory is checked here as well; the earlier check covered the
        // configured launcher directory.
        ReleaseStaging.RefuseRunningLauncher(_seams.RunningCheck, release.InstallDirectory);
        // Only foreign content gets a replacing plan; absent and free folders plan against
        // folder.Installed.
        var plan = folder.Kind is LauncherFolderKind.Foreign
            ? UpdatePlanner.CreateReplacing(release, folder, _options.HashParallelism)
            : UpdatePlanner.Create(release, folder.Installed, _options.HashParallelism);
        Hook(UpdateStep.PlanCreated);
        return plan;
    }

    private static void RequireTheReleasesHelper(UpdateJob job, VerifiedRelease release)
    {
        var sha = LauncherReleaseRules.HelperSha256(release.Manifest);
        if (string.Equals(sha, job.HelperImageSha256, StringComparison.Ordinal))
        {
            return;
        }
        // A release without a listed helper cannot vouch for the one that runs the setup.
        throw new UpdateAbortException(HelperOutcome.BadManifest,
            sha is null
                ? "the release lists no CymeVoUpdateHelper.exe; nothing was changed"
                : "the helper that runs the setup is not the release's CymeVoUpdateHelper.exe; nothing was changed");
    }

    // Nothing to change: the staging folder is discarded; a launcher setup still rewrites
    // its registration.
    private UpdateResult AlreadyInstalled(UpdateJob job, VerifiedRelease release, string staging, RecoveryReport recovery)
    {
        // The staging folder is discarded before the registration is written, so a failed
        // registration leaves no staging behind.
        var result = Discard(staging, HelperOutcome.Ok,
            $"release {release.Manifest.Version} is already installed", recovery, release);
        if (job.Kind is not UpdateJobKind.LauncherSetup)
        {
            return result;
        }

        // A launcher setup repairs an intact installation's registration: the install is ok,
        // the result follows the registration.
        var step = _recovery.WriteLauncherRegistration(release);
        var message = result.Message + "; launcher " + step.Summary;
        // For a setup, a failed registration turns the Ok install into IoError.
        return step.Failed
            ? Result(HelperOutcome.IoError, message + "; running the installer again repeats the registration", recovery, release)
            : Result(result.Outcome, message, recovery, release);
    }

    private UpdateResult Execute(UpdateJob job, VerifiedRelease release, UpdatePlan plan,
        string staging, string contentDirectory, RecoveryReport recovery)
    {
        var folder = release.InstallDirectory;

        JournalWriter journal = null;
        try
        {
            journal = JournalWriter.Create(Path.Combine(staging, UpdaterFileNames.Journal));
            // This is the last refusal that changes nothing, because the plan has not yet been
            // appended.
            if (job.Kind is not UpdateJobKind.CymeVo)
            {
                // The launcher's own executable is not running — re-checked at the point
                // of no return.
                ReleaseStaging.RefuseRunningLauncher(_seams.RunningCheck, folder);
            }
            // Once this append succeeds, recovery treats the folder as possibly changed and
            // replays from this record.
            journal.Append(JournalCodec.PlanJson(plan));
        }
        catch (UpdateAbortException abort)
        {
            // The journal's handle would otherwise keep its file open inside the staging folder
            // being deleted.
            journal?.Dispose();
            return Discard(staging, abort.Outcome, abort.Message + "; nothing was changed", recovery, release);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            journal?.Dispose();
            return Discard(staging, HelperOutcome.IoError, $"the plan cannot be journaled: {error.Message}", recovery, release);
        }
        Hook(UpdateStep.PlanJournaled);

        // Stays empty for CymeVo jobs, which are not probed.
        var step = string.Empty;
        using (journal)
        {
            try
            {
                // All files are staged and checked before any original is renamed, so a missing or
                // damaged cache file aborts while the tree is still unchanged.
                CreateDirectories(plan, folder);
                Stage(plan, folder, staging, contentDirectory);
                Swap(plan, folder);
                VerifyTree(release);
                if (job.Kind is not UpdateJobKind.CymeVo)
                {
                    step = "; " + Probe(release);
                }
            }
            catch (Exception error) when (error is UpdateAbortException or IOException or UnauthorizedAccessException)
            {
                // Closed before the rollback, which reads the journal and may delete the staging
                // folder.
                journal.Dispose();
                // Plain IO errors become IoError; an abort keeps its own outcome.
                return Abort(plan, release, staging, error as UpdateAbortException
                    ?? new UpdateAbortException(HelperOutcome.IoError, error.Message), recovery);
            }

            try
            {
                // After this record is on disk, the job counts as applied and can only roll
                // forward.
                journal.Append(JournalCodec.CommitJson(plan.ReleaseId));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Unknown outcome: recovery decides from what reached the disk.
                journal.Dispose();
                // The append may have reached the disk or not; recovery reads the journal to see
                // which.
                var state = _recovery.RecoverFolder(staging, plan.ReleaseId);
                return state.Action is RecoveryAction.RolledForward
                    ? Result(HelperOutcome.Ok, "applied; recovery found the commit on disk; " + state.Detail, recovery, release, plan)
                    : Result(HelperOutcome.IoError, $"the commit cannot be written ({error.Message}); recovery: {state.Action}", recovery, release, rollback: state.Rollback);
            }
            Hook(UpdateStep.CommitJournaled);
        }

        // The commit record is durable: roll forward, then remove the staging folder.
        var rolledForward = _recovery.RollForward(plan, release, out var registration);
        // True only when roll-forward completed and the staging folder was deleted; otherwise
        // leftovers are reported and the outcome is CleanupPending.
        var finished = rolledForward && _recovery.DeleteStagingFolder(staging);
        var registered = registration is null ? string.Empty
            : job.Kind is UpdateJobKind.CymeVo
                ? "; the classic installation was replaced (" + registration.Summary + ")"
                : "; launcher " + registration.Summary;
        var message = $"release {release.Manifest.Version} applied" + step
            + (finished ? string.Empty : "; some leftovers are still in use, the next run removes them")
            + registered;
        // Only a setup turns a failed registration into IoError; a CymeVo or self-update job stays
        // applied.
        if (registration is not null && registration.Failed && job.Kind is UpdateJobKind.LauncherSetup)
        {
            return Result(HelperOutcome.IoError, message + "; running the installer again repeats the registration", recovery, release, plan);
        }
        return Result(finished ? HelperOutcome.Ok : HelperOutcome.CleanupPending, message, recovery, release, plan);
    }

    /// <summary>
    /// The new release's own probe (seam), after the tree verify and before the commit: a
    /// throwing probe or one that did not pass aborts the job; a fault injected by the step
    /// hook passes through unchanged.
    /// </summary>
    private string Probe(VerifiedRelease release)
    {
        LauncherProbeResult probe;
        try
        {
            probe = _seams.LauncherProbe.Probe(release);
        }
        catch (Exception error) when (error is not StepHookException)
        {
            throw new UpdateAbortException(HelperOutcome.ProbeFailed,
                "the probe of the new release failed (" + error.GetType().Name + ")");
        }
        if (!probe.Passed)
        {
            throw new UpdateAbortException(HelperOutcome.ProbeFailed,
                "the new release did not prove that it starts: " + probe.Detail);
        }
        Hook(UpdateStep.LauncherProbed);
        return "probe: " + probe.Detail;
    }

    // Missing levels of the install folder first, outermost first, then the plan's own
    // directories.
    private void CreateDirectories(UpdatePlan plan, string folder)
    {
        // Levels are counted from the install folder upward. With 2 levels for C:\A\B\C, level 1
        // creates C:\A\B, then level 0 creates C:\A\B\C.
        for (var level = plan.InstallLevelsCreated - 1; level >= 0; level--)
        {
            var path = folder;
            for (var remaining = 0; remaining < level; remaining++)
            {
                path = Path.GetDirectoryName(path);
            }
            Directory.CreateDirectory(path);
            Hook(UpdateStep.DirectoryCreated);
        }

        foreach (var relative in plan.CreateDirectories)
        {
            Directory.CreateDirectory(PlanPaths.Full(folder, relative));
            Hook(UpdateStep.DirectoryCreated);
        }
    }

    private void Stage(UpdatePlan plan, string folder, string staging, string contentDirectory)
    {
        // Delete entries have nothing to stage.
        foreach (var entry in plan.Entries.Where(e => e.Operation is PlanOperation.Write))
        {
            // The manifest and its signature file come from the staging folder, every other
            // file from the download cache by its digest.
            var source = entry.Path switch
            {
                UpdaterFileNames.InstalledManifest => Path.Combine(staging, UpdaterFileNames.StagedManifest),
                UpdaterFileNames.InstalledSignature => Path.Combine(staging, UpdaterFileNames.StagedSignature),
                _ => Path.Combine(contentDirectory, entry.New.Value.Sha256),
            };
            // Staged beside its target, so the swap is a rename inside one folder.
            var destination = PlanPaths.Full(folder, entry.Path) + UpdaterFileNames.NewSuffix;

            var status = _stager.Stage(source, destination, entry.New.Value);
            if (status is not FileStager.Status.Staged)
            {
                // One retry with a fresh copy.
                NativeFile.DeleteFile(destination);
                status = _stager.Stage(source, destination, entry.New.Value);
            }

            switch (status)
            {
                case FileStager.Status.Staged:
                    break;
                default:
                    // Any status but Staged after the retry aborts; only SourceMissing is reported
                    // as missing, every other status as damaged.
                    throw new UpdateAbortException(HelperOutcome.FileMissing,
                        $"'{entry.Path}' {(status is FileStager.Status.SourceMissing ? "is missing from" : "is damaged in")} the download cache (checked twice)");
            }
        }
    }

    /// <summary>
    /// Per file: the original → '.pcupd-bak', then '.pcupd-new' → the original.
    /// </summary>
    private void Swap(UpdatePlan plan, string folder)
    {
        Swap(plan, folder, _seams.Hook);
    }

    /// <summary>
    /// The swap with an explicit step hook; the instance overload passes the seam's hook.
    /// </summary>
    internal static void Swap(UpdatePlan plan, string folder, Action<UpdateStep> hook)
    {
        // For each entry, the original is renamed to its backup before the new file takes its
        // place. A Delete entry only loses its original to the backup; a Write entry with no old
        // file only gets the new one.
        foreach (var entry in plan.Entries)
        {
            var path = PlanPaths.Full(folder, entry.Path);
            try
            {
                if (entry.Old is not null)
                {
                    NativeFile.Move(path, path + UpdaterFileNames.BackupSuffix);
                    hook?.Invoke(UpdateStep.BackupRenamed);
                }
                if (entry.Operation is PlanOperation.Write)
                {
                    NativeFile.Move(path + UpdaterFileNames.NewSuffix, path);
                    hook?.Invoke(UpdateStep.NewFileRenamed);
                }
            }
            catch (NativeFileException error) when (Win32Errors.IsInUse(error.NativeErrorCode))
            {
                throw new UpdateAbortException(HelperOutcome.CymevoRunning,
                    $"'{entry.Path}' is in use ({Win32Errors.Describe(error.NativeErrorCode)})");
            }
            catch (NativeFileException error)
            {
                throw new UpdateAbortException(HelperOutcome.IoError, $"'{entry.Path}' cannot be swapped: {error.Message}");
            }
        }
    }

    private void VerifyTree(VerifiedRelease release)
    {
        var wanted = UpdatePlanner.WantedFiles(release);
        // One slot per file, so the parallel workers write without a lock.
        var mismatched = new bool[wanted.Count];
        try
        {
            Parallel.For(0, wanted.Count,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _options.HashParallelism) },
                i =>
                {
                    try
                    {
                        mismatched[i] = !FileHasher.Matches(PlanPaths.Full(release.InstallDirectory, wanted[i].Path), wanted[i].Version);
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        // An unreadable file counts as a mismatch, so the loop still checks every
                        // other file.
                        mismatched[i] = true;
                    }
                });
        }
        catch (AggregateException collected)
        {
            // An exception thrown inside the loop is rethrown unwrapped.
            ExceptionDispatchInfo.Throw(UpdateAbortException.Unwrap(collected));
        }
        var failures = mismatched.Count(m => m);
        if (failures > 0)
        {
            // The first mismatch in manifest order is reported, so the message does not depend on
            // thread timing.
            var first = wanted[Array.IndexOf(mismatched, true)].Path;
            throw new UpdateAbortException(HelperOutcome.VerifyFailed,
                $"{failures} file(s) do not match the signed manifest after the swap, first '{first}'");
        }
        Hook(UpdateStep.TreeVerified);
    }

    /// <summary>
    /// Nothing was applied: the staging folder is removed, or left for the next run.
    /// </summary>
    private UpdateResult Discard(string staging, HelperOutcome outcome, string message,
        RecoveryReport recovery, VerifiedRelease release)
    {
        if (!_recovery.DeleteStagingFolder(staging))
        {
            message += "; the staging folder is removed on the next run";
        }
        return Result(outcome, message, recovery, release);
    }

    /// <summary>
    /// The failed job is rolled back from its journal; the staging folder goes only after a
    /// complete rollback.
    /// </summary>
    private UpdateResult Abort(UpdatePlan plan, VerifiedRelease release, string staging,
        UpdateAbortException abort, RecoveryReport recovery)
    {
        // The staging folder is deleted only after a complete rollback, because it holds the
        // journal the next run needs to finish.
        var rolledBack = _recovery.RollBackIfAllowed(
            plan, release, plan.InstallLevelsCreated, out var detail);
        var deleted = rolledBack && _recovery.DeleteStagingFolder(staging);
        var message = abort.Message + (deleted ? "; the previous state was restored"
            : detail is not null ? $"; {detail}"
            : rolledBack ? "; the previous state was restored; the staging folder is removed on the next run"
            : "; the rollback finishes on the next run");
        return Result(abort.Outcome, message, recovery, release,
            rollback: rolledBack ? RollbackState.Done : RollbackState.Waiting);
    }

    private static UpdateResult Result(HelperOutcome outcome, string message, RecoveryReport recovery,
        VerifiedRelease release = null, UpdatePlan plan = null,
        RollbackState rollback = RollbackState.NotNeeded)
    {
        // Without a plan, both counts are 0.
        return new UpdateResult(outcome, message, recovery,
            release?.InstallDirectory, plan?.WriteCount ?? 0, plan?.DeleteCount ?? 0,
            release?.Manifest.Version, rollback);
    }

    // The seam's fault-injection point.
    private void Hook(UpdateStep step)
    {
        // With no hook set, nothing happens.
        _seams.Hook?.Invoke(step);
    }
}
