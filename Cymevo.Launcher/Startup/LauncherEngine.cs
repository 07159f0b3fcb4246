/*
 * Holds the signed-in launcher's state. It builds the HTTP clients, session, licence store,
 * installer and self-updater from one environment, loads the account's licences, refreshes each
 * one for this PC, lists releases, and composes a snapshot for the screen. Two per-licence caches,
 * _pcStates and _releases, survive between loads, so a reload asks the server only about licences
 * that have no entry yet; StartAsync, RefreshLicensesAsync and Ended clear both. The explicit
 * actions (activate, release, move here) write a state into _pcStates and then rebuild the
 * snapshot through RecomposeAsync, which reruns the same load, and any session-ended answer goes
 * through Ended. Launched installs are tracked separately by directory under _runGate.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Session;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.SelfUpdate;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// The signed-in launcher: the session, the licences on the
/// account with this PC's state for each, and what the account has not activated.
/// </summary>
public sealed partial class LauncherEngine
{
    /// <summary>
    /// Per-start record kept while a CymeVo this launcher started is alive. Reads and writes of
    /// State happen under _runGate.
    /// </summary>
    private sealed class RunningRecord
    {
        /// <summary>
        /// Starts as Starting when the launch succeeds; WatchAsync moves it to Running once the
        /// window wait passes while the process is alive, and StartStateOf reports it. The entry is
        /// dropped from _runningProCaps when the process ends.
        /// </summary>
        public RunningStartState State = RunningStartState.Starting;
    }

    private readonly LauncherEnvironment _env;
    private readonly ILauncherLog _log;
    private readonly TimeProvider _time;
    private readonly AccountSession _session;
    private readonly LauncherApiClient _api;
    private readonly LicenseFileStore _store;
    private readonly DeviceSignIn _signIn;
    private readonly HttpClient _http;
    private readonly HttpClient _downloads;
    private readonly ReleaseInstaller _installer;
    private readonly LauncherSelfUpdater _launcherUpdate;
    /// <summary>
    /// Keyed by licence id. LoadAsync skips any licence already present here, so an action's stored
    /// state is what the next load shows until the cache is cleared.
    /// </summary>
    private readonly Dictionary<string, PcState> _pcStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Release lists per licence id, fetched only for active licences with a valid stored file on
    /// this PC; Card turns them into the card's Offer.
    /// </summary>
    private readonly Dictionary<string, ReleaseList> _releases = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _runningProCaps and every RunningRecord.State, so a start's duplicate check, launch
    /// and registration form one step.
    /// </summary>
    private readonly object _runGate = new();
    /// <summary>
    /// Keyed by install directory with case-insensitive comparison, so two spellings that differ
    /// only in case count as the same running install.
    /// </summary>
    private readonly Dictionary<string, RunningRecord> _runningProCaps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null while signed out, after Ended, and after a RecomposeAsync whose load did not end Ready.
    /// </summary>
    private LauncherSnapshot? _snapshot;

    /// <summary>
    /// This PC's status for one licence, plus whatever explains a refusal: the server's problem, a
    /// failed store of the returned file, or a missing fingerprint.
    /// </summary>
    private sealed record PcState(
        ThisPcStatus Status,
        ApiProblem? Problem = null,
        StoreResult? Store = null,
        bool FingerprintUnavailable = false);

    /// <summary>
    /// The construction order matters: the time provider is set before the server clock, and one
    /// ApiTransport is shared by sign-in, the API client and the self-update client.
    /// </summary>
    public LauncherEngine(LauncherEnvironment environment)
    {
        _env = environment;
        _log = environment.Log;
        _time = environment.Time;
        Clock = new ServerClock(_time);

        // The handler belongs to the environment, so with disposeHandler false, disposing this
        // client leaves the handler usable by the download client.
        _http = new HttpClient(environment.Handler, disposeHandler: false)
        {
            BaseAddress = environment.Options.NormalisedApiBase,
            Timeout = environment.RequestTimeout
        };
        _http.DefaultRequestHeaders.UserAgent.Add(ApiTransport.UserAgent(environment.Options.LauncherVersion));
        // The transport receives the server clock, which Compose later reads for skew and server
        // time.
        var transport = new ApiTransport(_http, _time, environment.Random, Clock, _log);

        var connect = new ConnectClient(transport, _time, environment.Options.NormalisedApiBase,
            environment.AllowLoopbackHttp);
        _session = new AccountSession(connect, new SessionStore(environment.SessionFolder), _time, _log,
            environment.SessionLockName);
        // _launcherUpdate is assigned further down in this constructor, so the null-conditional
        // covers an outdated notice that arrives before it exists.
        _api = new LauncherApiClient(transport, _session, environment.Options.LauncherVersion,
            onOutdated: problem => _launcherUpdate?.NoteOutdated(problem));
        _store = new LicenseFileStore(environment.LicenseFolder, environment.LicenseTrust, environment.Fingerprint, _log);
        _signIn = new DeviceSignIn(connect, _session, _time, _log);
        // The same PC name is sent in every activation body and shown on the snapshot.
        PcName = Licenses.PcName.From(environment.MachineName);
        Pacing = new RefreshPacing(_time);

        // Downloads are not bounded by the request timeout (that would truncate a 600 MB download on a slow link).
        // Falls back to the transport's handler when none is supplied.
        _downloads = new HttpClient(environment.DownloadHandler ?? environment.Handler, disposeHandler: false)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        _downloads.DefaultRequestHeaders.UserAgent.Add(ApiTransport.UserAgent(environment.Options.LauncherVersion));
        var cache = new ReleaseCache(environment.CacheFolder, _time, _log, environment.CacheLimitBytes);
        var downloader = new ObjectDownloader(_downloads, _time, environment.Random, _log,
            environment.AllowLoopbackHttp);
        // Removals rescans the installs and rereads the valid licence files on every call, instead
        // of capturing a scan taken here.
        _installer = new ReleaseInstaller(_api, downloader, cache, new InstallerSettings
        {
            ReleaseTrust = environment.ReleaseTrust,
            Locations = environment.Locations,
            JobsFolder = environment.JobsFolder,
            Helper = environment.Helper,
            Runner = environment.HelperRunner,
            RunningCheck = environment.RunningCheck,
            FreeSpace = environment.FreeSpace,
            LauncherVersion = environment.Options.LauncherVersion,
            ProcessId = environment.ProcessId,
            Time = _time,
            Log = _log,
            Removals = (edition, year) => YearRemoval.Named(
                edition, year, _env.Installs.Scan(), _store.ReadValidForThisPc())
        });
        // The self-updater shares the installer and the release cache with the CymeVo installs.
        _launcherUpdate = new LauncherSelfUpdater(new SelfUpdateSettings
        {
            OwnVersion = environment.Options.LauncherVersion,
            ReleaseTrust = environment.ReleaseTrust,
            LauncherLocations = new Updater.InstallLocations(
                environment.Locations.CymeVoRoot, environment.LauncherFolder),
            OwnImagePath = environment.OwnImagePath,
            IsReleaseBuild = environment.IsReleaseBuild,
            StagingRoot = environment.StagingRoot,
            JobsFolder = environment.JobsFolder,
            Helper = environment.Helper,
            HandOver = environment.HandOver,
            RunningCheck = environment.RunningCheck,
            Preferences = environment.Preferences,
            Arguments = environment.Arguments,
            ProcessId = environment.ProcessId,
            Log = _log
        }, new SelfUpdateClient(transport, environment.Options.LauncherVersion),
            _installer, cache);
    }

    /// <summary>The launcher's own update.</summary>
    public LauncherSelfUpdater LauncherUpdate => _launcherUpdate;

    /// <summary>A CymeVo this launcher started stopped at its license check; carries the status file's report.</summary>
    public event Action<CymeVoStop>? CymeVoStopped;

    /// <summary>What the idle control shows changed: a CymeVo started, got past its window wait, or ended.</summary>
    public event Action? StartStatesChanged;

    /// <summary>A started CymeVo ended before its window was seen.</summary>
    public event Action<CymeVoEndedEarly>? EndedBeforeWindow;

    /// <summary>Where a current install stands since the last start; none for one the launcher never started.</summary>
    public RunningStartState StartStateOf(string installDirectory)
    {
        // Returns None for a null directory before the lookup, because a dictionary lookup with a
        // null key throws.
        if (installDirectory == null)
        {
            return RunningStartState.None;
        }

        lock (_runGate)
        {
            // Gives Starting until WatchAsync passes the window wait, then Running, and None once
            // the watch has removed the entry or for any directory never launched here.
            return _runningProCaps.TryGetValue(installDirectory, out var running)
                ? running.State
                : RunningStartState.None;
        }
    }

    public LauncherOptions Options => _env.Options;
    public ServerClock Clock { get; }
    public RefreshPacing Pacing { get; }
    public string PcName { get; }

    /// <summary>The screen's data, or <c>null</c> while nobody is signed in.</summary>
    public LauncherSnapshot? Snapshot => _snapshot;

    /// <summary>The session's account, or <c>null</c> while signed out.</summary>
    public SessionRecord? Account => _session.Current;

    /// <returns>Loads the session and the licences - signed-out if there is no session.</returns>
    public async Task<StartupResult> StartAsync(IProgress<StartupStage>? stages = null,
        CancellationToken cancellationToken = default)
    {
        // These calls come first on every start-up. The result of LookForUnfinishedUpdate is not
        // used here; the start and install paths ask it again before acting.
        _launcherUpdate.BeginCheck();
        _launcherUpdate.CleanUpJobs();
        _launcherUpdate.LookForUnfinishedUpdate();

        // Clearing both caches makes this load refresh every licence and fetch every release list
        // again.
        _pcStates.Clear();
        _releases.Clear();
        _snapshot = null;
        stages?.Report(StartupStage.LoadingSession);

        // Without a stored session no request is made and the caller gets SignedOut.
        if (!_session.Load())
        {
            _log.Write(LauncherLogLevel.Information, "start-up: no session, sign-in needed");
            return new StartupResult(StartupKind.SignedOut, null);
        }

        Pacing.Refreshed();
        return await LoadAsync(stages, cancellationToken).ConfigureAwait(false);
    }

    /// <returns>Reloads the licences, keeping the session - used once a reachability test passes.</returns>
    public Task<StartupResult> ReloadAsync(CancellationToken cancellationToken = default)
    {
        // Keeps _pcStates and _releases, so only licences without a state are refreshed and only
        // missing release lists are fetched.
        return LoadAsync(null, cancellationToken);
    }

    /// <returns>
    /// The triggered server refresh: the per-PC states and release lists are cleared, then the same
    /// licence and release requests run again.
    /// </returns>
    public Task<StartupResult> RefreshLicensesAsync(CancellationToken cancellationToken = default)
    {
        _launcherUpdate.BeginCheck();
        _launcherUpdate.LookForUnfinishedUpdate();
        // Goes by the session in memory rather than loading it from disk as StartAsync does.
        if (_session.Current == null)
        {
            return Task.FromResult(new StartupResult(StartupKind.SignedOut, null));
        }

        Pacing.Refreshed();
        // Only after the signed-in check are the caches dropped; a signed-out call leaves them as
        // they were.
        _pcStates.Clear();
        _releases.Clear();
        return LoadAsync(null, cancellationToken);
    }

    private async Task<StartupResult> LoadAsync(IProgress<StartupStage>? stages, CancellationToken cancellationToken)
    {
        stages?.Report(StartupStage.ListingLicenses);
        var list = await _api.ListLicensesAsync(null, cancellationToken).ConfigureAwait(false);
        // The checks run in order: a session end clears everything, then an outdated launcher or
        // an inactive account returns without building a snapshot.
        if (list.Outcome == ApiOutcome.SessionEnded)
        {
            return Ended();
        }

        if (list.Code == ProblemCode.LauncherOutdated)
        {
            return new StartupResult(StartupKind.LauncherOutdated, null, list.Problem);
        }

        if (list.Code == ProblemCode.Forbidden)
        {
            return new StartupResult(StartupKind.AccountNotActive, null, list.Problem);
        }

        // Example: an unreachable server gives ServerUnavailable, a RateLimited problem gives
        // RateLimited, and any other problem gives Problem; a good list gives None.
        var offline = list.IsOk ? OfflineReason.None
            : list.IsServerUnavailable ? OfflineReason.ServerUnavailable
            : list.Code == ProblemCode.RateLimited ? OfflineReason.RateLimited
            : OfflineReason.Problem;

        _log.Write(LauncherLogLevel.Information, "start-up: license list " + list?.ToString());
        stages?.Report(StartupStage.ReadingLicenseFiles);
        // The files are read before the loops; they are read again after the refreshes, because a
        // refresh can store a new file.
        var stored = _store.ReadValidForThisPc();
        stages?.Report(StartupStage.ScanningInstallations);
        var installs = _env.Installs.Scan();

        // A licence with no state yet is refreshed from its cached file when there is one, else marked not
        // activated. Releases then load for what this PC is activated for.
        if (list.IsOk)
        {
            stages?.Report(StartupStage.RefreshingLicenses);
            foreach (var license in list.Value)
            {
                // A licence that already has a state, for instance one set by ActivateAsync, is
                // not refreshed again on this load.
                if (_pcStates.ContainsKey(license.LicenseId))
                {
                    continue;
                }

                var file = stored.FirstOrDefault(s => s.LicenseId == license.LicenseId);
                var first = await InitialStateAsync(license, file, installs, cancellationToken).ConfigureAwait(false);
                // Null from InitialStateAsync means the server ended the session during a refresh.
                if (first == null)
                {
                    return Ended();
                }

                // Returning here leaves the states stored for earlier licences in _pcStates; only
                // Ended or a full refresh clears them.
                if (first.Problem?.Code == ProblemCode.LauncherOutdated)
                {
                    // The refresh that was refused for the version carries the release to take.
                    return new StartupResult(StartupKind.LauncherOutdated, null, first.Problem);
                }

                _pcStates[license.LicenseId] = first;
            }

            // A refresh stores the file the server returned, so the release check must see it rather than the
            // list read before.
            stored = _store.ReadValidForThisPc();

            stages?.Report(StartupStage.CheckingReleases);
            foreach (var license in list.Value)
            {
                // Release lists are fetched only for active licences with a valid file on this PC
                // and no cached list.
                if (_releases.ContainsKey(license.LicenseId) || license.Status != LicenseStatus.Active
                    || !stored.Any(s => s.LicenseId == license.LicenseId))
                {
                    // Nothing to offer where this PC is not activated.
                    continue;
                }

                var releases = await _api.ListReleasesAsync(license.LicenseId, cancellationToken)
                    .ConfigureAwait(false);
                _log.Write(LauncherLogLevel.Information, "start-up: releases " + releases);
                if (releases.Outcome == ApiOutcome.SessionEnded)
                {
                    return Ended();
                }

                // A failed release request is not cached, so the next load tries it again, and
                // meanwhile the card has no Offer.
                if (releases.IsOk)
                {
                    _releases[license.LicenseId] = releases.Value!;
                }
            }
        }

        // When the list failed, Compose gets a null list and builds offline cards from the stored
        // files instead.
        _snapshot = Compose(list.IsOk ? list.Value : null, offline, list.IsOk ? null : list.Problem, stored, installs);
        stages?.Report(StartupStage.Done);
        return new StartupResult(StartupKind.Ready, _snapshot);
    }

    private async Task<PcState?> InitialStateAsync(LicenseInfo license, StoredLicense? file,
        InstallScan installs, CancellationToken cancellationToken)
    {
        //   The account's own end states need nothing from the server here.
        if (license.Status == LicenseStatus.Revoked)
        {
            return new PcState(ThisPcStatus.Revoked);
        }

        if (license.Status == LicenseStatus.Expired)
        {
            return new PcState(ThisPcStatus.Expired);
        }

        if (file == null)
        {
            return new PcState(ThisPcStatus.NotActivated);
        }

        // Any other non-active status with a file present is Refused without a server call; only
        // an active licence with a file reaches RefreshAsync.
        if (license.Status != LicenseStatus.Active)
        {
            return new PcState(ThisPcStatus.Refused);
        }

        return await RefreshAsync(license, file, installs, cancellationToken).ConfigureAwait(false);
    }

    private async Task<PcState?> RefreshAsync(LicenseInfo license, StoredLicense file, InstallScan installs,
        CancellationToken cancellationToken)
    {
        var body = Body(installs);
        // With no machine GUID no body can be built, so no request is sent and the card is flagged
        // as fingerprint unavailable.
        if (body == null)
        {
            return new PcState(ThisPcStatus.Refused, FingerprintUnavailable: true);
        }

        var result = await _api.RefreshAsync(file.ActivationId, body, Guid.NewGuid(), null, cancellationToken)
            .ConfigureAwait(false);
        _log.Write(LauncherLogLevel.Information, "refresh: " + result);
        if (result.Outcome == ApiOutcome.SessionEnded)
        {
            // Null tells LoadAsync the session ended, and it calls Ended.
            return null;
        }

        if (result.IsOk)
        {
            var issued = result.Value!;
            // A returned activation that is not the one on file is not stored, and its file bytes
            // are zeroed before the refusal is recorded.
            if (issued.Activation.ActivationId != file.ActivationId)
            {
                Array.Clear(issued.LicenseFile);
                return new PcState(ThisPcStatus.Refused, Store: new StoreResult(StoreFailure.Mismatch));
            }

            // The file is stored under the existing activation id, which the check above has shown
            // to match the returned one.
            var stored = _store.Store(issued.LicenseFile, license.LicenseId, file.ActivationId);
            return stored.IsStored
                ? new PcState(ThisPcStatus.Active)
                : new PcState(ThisPcStatus.Refused, Store: stored);
        }

        // Example: with the server down, a cached file still valid now gives ActiveOffline, while
        // an expired one gives Refused; both carry the problem.
        if (result.IsServerUnavailable)
        {
            // The server is not available: a cached file that is valid now runs; one that is not is refused.
            return new PcState(file.IsValidAt(_time.GetUtcNow()) ? ThisPcStatus.ActiveOffline : ThisPcStatus.Refused,
                Problem: result.Problem);
        }

        // Every other refusal goes through StatusFor.
        return new PcState(StatusFor(result.Problem!), Problem: result.Problem);
    }

    /// <summary>The account card state for a refusal the server gives this PC.</summary>
    private static ThisPcStatus StatusFor(ApiProblem problem)
    {
        // Any code without an arm here, including future ones, falls back to Refused.
        return problem.Code switch
        {
            ProblemCode.ActivationReleased => ThisPcStatus.Released,
            ProblemCode.LicenseRevoked => ThisPcStatus.Revoked,
            ProblemCode.LicenseExpired => ThisPcStatus.Expired,
            ProblemCode.FingerprintMismatch => ThisPcStatus.FingerprintMismatch,
            ProblemCode.ActivationNotFound => ThisPcStatus.ActivationUnknown,
            ProblemCode.NoReleaseCovered => ThisPcStatus.NoReleaseCovered,
            ProblemCode.RateLimited => ThisPcStatus.RateLimited,
            _ => ThisPcStatus.Refused
        };
    }

    /// <summary>
    /// Builds cards from the server list when there is one, otherwise from the stored files alone,
    /// and sorts them for the picker.
    /// </summary>
    private LauncherSnapshot Compose(IReadOnlyList<LicenseInfo>? list, OfflineReason offline,
        ApiProblem? listProblem, IReadOnlyList<StoredLicense> stored, InstallScan installs)
    {
        var now = _time.GetUtcNow();
        var cards = new List<LicenseView>();
        if (list != null)
        {
            foreach (var license in list)
            {
                var file = stored.FirstOrDefault(s => s.LicenseId == license.LicenseId);
                // A licence without a cached state is judged by its file alone: NotActivated with
                // no file, ActiveOffline with one.
                var state = _pcStates.TryGetValue(license.LicenseId, out var s)
                    ? s : new PcState(file == null ? ThisPcStatus.NotActivated : ThisPcStatus.ActiveOffline);
                // The file list holds only files valid for this PC, so a refresh that said Active
                // can still have no file to start from here.
                if (state.Status == ThisPcStatus.Active && file == null)
                {
                    // A Active state with no file cannot start anything; say so rather than offering a button
                    // that cannot work.
                    state = new PcState(ThisPcStatus.Refused);
                }

                // Card builds the start decision and the offers; the server's own fields are then
                // laid over the result.
                cards.Add(Card(license.LicenseId, license.Edition, fromServer: true, file, state, installs, stored) with
                {
                    Status = license.Status,
                    CustomerName = license.CustomerName,
                    PcLimit = license.PcLimit,
                    Activations = license.Activations,
                    Releases = license.SelfServiceReleases,
                    MaintenanceEnd = license.MaintenanceEnd,
                    ValidUntil = license.ValidUntil,
                    Model = license.EffectiveModel,
                    IncludedYear = license.Year ?? file?.NewestYear
                });
            }
        }
        else
        {
            foreach (var file in stored)
            {
                // Offline, each file valid for this PC becomes a card: ActiveOffline if it is
                // valid now, otherwise Refused.
                var state = new PcState(file.IsValidAt(now) ? ThisPcStatus.ActiveOffline : ThisPcStatus.Refused);
                cards.Add(Card(file.LicenseId, file.Edition, fromServer: false, file, state, installs, stored) with
                {
                    MaintenanceEnd = file.MaintenanceEnd,
                    ValidUntil = file.ValidUntil,
                    Model = file.Model,
                    IncludedYear = file.NewestYear
                });
            }
        }

        return new LauncherSnapshot
        {
            Email = _session.Current?.Email ?? string.Empty,
            PcName = PcName,
            Now = now,
            CheckedAt = list != null ? now : null,
            Licenses = [.. cards
                .OrderBy(c => Rank(c))
                .ThenBy(c => c.Edition, StringComparer.Ordinal)
                .ThenBy(c => c.LicenseId, StringComparer.Ordinal)],
            Offline = list == null ? (offline == OfflineReason.None ? OfflineReason.ServerUnavailable : offline) : OfflineReason.None,
            ListProblem = listProblem,
            ClockSkew = Clock.IsOff ? Clock.Skew : null,
            ServerTime = Clock.IsOff ? Clock.LastServerTime : null,
            FingerprintUnavailable = _env.Fingerprint.Read().MachineGuid == null
        };
    }

    /// <summary>The picker's order: startable first, then the waiting ones, then the rest.</summary>
    private static int Rank(LicenseView card) => card switch
    {
        { CanStart: true } => 0,
        { ThisPc: ThisPcStatus.ActiveOffline or ThisPcStatus.Active } => 1,
        { CanActivate: true } => 2,
        _ => 3
    };

    private LicenseView Card(string licenseId, string edition, bool fromServer, StoredLicense? file,
        PcState state, InstallScan installs, IReadOnlyList<StoredLicense> stored)
    {
        // The preview's verdict is used only when a file exists and is valid now. No file gives
        // NoLicenseFile, and a file past its validity gives CheckInPassed with no install
        // attached.
        var install = StartDecider.Preview(file, edition, installs, out var verdict);
        var decision = file == null ? new StartDecision(StartVerdict.NoLicenseFile)
            : !file.IsValidAt(_time.GetUtcNow()) ? new StartDecision(StartVerdict.CheckInPassed)
            : new StartDecision(verdict, install);
        // When nothing is startable, the card still shows the newest installed year of the same
        // edition, if there is one.
        var installed = install ?? installs.Installed
            .Where(i => i.Edition == edition)
            .OrderByDescending(i => i.Year)
            .FirstOrDefault();

        return new LicenseView
        {
            LicenseId = licenseId,
            Edition = edition,
            FromServer = fromServer,
            ThisPc = state.Status,
            File = file,
            Problem = state.Problem,
            StoreFailure = state.Store,
            Start = decision,
            Installed = installed,
            Offer = fromServer && _releases.TryGetValue(licenseId, out var releases)
                ? ReleaseOffers.For(edition, releases, installs) : null,
            RemovalPending = decision.Install == null
                ? [] : YearRemoval.Named(edition, decision.Install.Year, installs, stored)
        };
    }

    /// <summary>
    /// Returns null when the machine GUID cannot be read; RefreshAsync turns that into a flagged
    /// refusal and ActivateAsync into FingerprintUnavailable.
    /// </summary>
    private ActivationBody? Body(InstallScan installs)
    {
        var fingerprint = _env.Fingerprint.Read();
        return fingerprint.MachineGuid == null
            ? null
            : new ActivationBody(fingerprint, PcName, _env.Options.LauncherVersion, installs.ReleaseIds);
    }

    /// <summary>
    /// Used for every session-ended answer: it drops both caches and the snapshot and reports
    /// SessionEnded.
    /// </summary>
    private StartupResult Ended()
    {
        _pcStates.Clear();
        _releases.Clear();
        _snapshot = null;
        return new StartupResult(StartupKind.SessionEnded, null);
    }

    // ------------------------------------------------------------- the device code sign-in

    /// <summary>Asks for a device sign-in code.</summary>
    public Task<CodeRequestResult> RequestSignInCodeAsync(CancellationToken cancellationToken)
        => _signIn.RequestCodeAsync(cancellationToken);

    /// <summary>Polls until the code is approved or cancelled.</summary>
    public Task<SignInResult> WaitForSignInAsync(DeviceCodeOffer offer, CancellationToken cancellationToken)
        => _signIn.WaitForApprovalAsync(offer, cancellationToken);

    // ---------------------------------------------------- sign-out and the explicit actions

    /// <returns>Signs out.</returns>
    public async Task<SignOutResult> SignOutAsync(CancellationToken cancellationToken)
    {
        // The licence states and the snapshot are dropped whatever the sign-out outcome was.
        var outcome = await _session.SignOutAsync(cancellationToken).ConfigureAwait(false);
        _pcStates.Clear();
        _snapshot = null;
        return outcome;
    }

    /// <returns>Activates a licence on this PC.</returns>
    public async Task<ActivationResult> ActivateAsync(string licenseId, IProgress<RetryNotice>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The scan supplies the release ids sent in the activation body.
        var installs = _env.Installs.Scan();
        var body = Body(installs);
        if (body == null)
        {
            return new ActivationResult(ActivationOutcome.FingerprintUnavailable, _snapshot);
        }

        var result = await _api.ActivateAsync(licenseId, body, Guid.NewGuid(), progress, cancellationToken)
            .ConfigureAwait(false);
        _log.Write(LauncherLogLevel.Information, "activate: " + result);
        switch (result.Outcome)
        {
            case ApiOutcome.SessionEnded:
                Ended();
                return new ActivationResult(ActivationOutcome.SessionEnded, null);
            case ApiOutcome.Ok:
                var issued = result.Value!;
                // Stored under the activation id the server just issued, not one read from a local
                // file.
                var store = _store.Store(issued.LicenseFile, licenseId, issued.Activation.ActivationId);
                if (!store.IsStored)
                {
                    // The state is cached before the recompose, so LoadAsync skips refreshing this
                    // licence and the card shows the store failure.
                    _pcStates[licenseId] = new PcState(ThisPcStatus.Refused, Store: store);
                    await RecomposeAsync(cancellationToken).ConfigureAwait(false);
                    return new ActivationResult(ActivationOutcome.NotStored, _snapshot, Store: store);
                }

                _pcStates[licenseId] = new PcState(ThisPcStatus.Active);
                await RecomposeAsync(cancellationToken).ConfigureAwait(false);
                return new ActivationResult(ActivationOutcome.Activated, _snapshot, Store: store);

            case ApiOutcome.Problem:
                // No recompose here; the current snapshot is returned together with the problem.
                if (result.Code == ProblemCode.PcLimitReached)
                {
                    // This screen recommends releasing a licence on the account screen.
                    return new ActivationResult(ActivationOutcome.PcLimitReached, _snapshot, result.Problem);
                }

                if (!result.IsServerUnavailable)
                {
                    // Only these refusals change the card; any other problem is returned without
                    // touching the cached state.
                    if (result.Code is ProblemCode.LicenseRevoked or ProblemCode.LicenseExpired
                        or ProblemCode.NoReleaseCovered)
                    {
                        _pcStates[licenseId] = new PcState(StatusFor(result.Problem!), Problem: result.Problem);
                        await RecomposeAsync(cancellationToken).ConfigureAwait(false);
                    }

                    return new ActivationResult(ActivationOutcome.Problem, _snapshot, result.Problem);
                }

                // An unreachable server falls through to Unreachable with no state change.
                break;
        }

        return new ActivationResult(ActivationOutcome.Unreachable, _snapshot, result.Problem);
    }

    /// <returns>Releases a licence for use elsewhere.</returns>
    public async Task<ReleaseResult> ReleaseAsync(string licenseId, string activationId, ReleaseReason reason,
        IProgress<RetryNotice>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = await _api.ReleaseAsync(activationId, reason, Guid.NewGuid(), progress, cancellationToken)
            .ConfigureAwait(false);
        _log.Write(LauncherLogLevel.Information, "release: " + result);
        switch (result.Outcome)
        {
            case ApiOutcome.SessionEnded:
                Ended();
                return new ReleaseResult(ReleaseOutcome.SessionEnded, null);
            case ApiOutcome.Ok:
                // The licence is marked Released only when the released activation is the one in
                // this PC's file; releasing another PC leaves this PC's state alone.
                if (_store.ReadFor(licenseId)?.ActivationId == activationId)
                {
                    _pcStates[licenseId] = new PcState(ThisPcStatus.Released);
                }

                await RecomposeAsync(cancellationToken).ConfigureAwait(false);
                // The updated self-service release count comes back from the server's answer.
                return new ReleaseResult(ReleaseOutcome.Released, _snapshot, Releases: result.Value!.SelfServiceReleases);

            case ApiOutcome.Problem:
                // Returned as is, with the count the problem carries and no recompose.
                if (result.Code == ProblemCode.ReleaseLimitReached)
                {
                    // The cap is the licence's: the screen says so rather than retrying.
                    return new ReleaseResult(ReleaseOutcome.ReleaseLimitReached, _snapshot, result.Problem,
                        result.Problem!.Releases);
                }

                if (!result.IsServerUnavailable)
                {
                    // The activation is already gone on the server, so the screen is rebuilt to
                    // match.
                    if (result.Code == ProblemCode.ActivationNotFound)
                    {
                        await RecomposeAsync(cancellationToken).ConfigureAwait(false);
                    }

                    return new ReleaseResult(ReleaseOutcome.Problem, _snapshot, result.Problem);
                }

                break;
        }

        return new ReleaseResult(ReleaseOutcome.Unreachable, _snapshot, result.Problem);
    }

    /// <returns>
    /// Moves this PC's use of the licence back to it: released, then activated. The activation's
    /// own failures are the activation's to report; a failed release stops there.
    /// </returns>
    public async Task<(ReleaseResult Release, ActivationResult? Activation)> MoveHereAsync(
        string licenseId, string activationId, IProgress<RetryNotice>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Released with the Replaced reason. A release that ends in ActivationNotFound also goes
        // on to activation, since the old activation no longer exists.
        var released = await ReleaseAsync(licenseId, activationId, ReleaseReason.Replaced, progress,
            cancellationToken).ConfigureAwait(false);
        if (released.Outcome != ReleaseOutcome.Released
            && !(released.Outcome == ReleaseOutcome.Problem
                && released.Problem?.Code == ProblemCode.ActivationNotFound))
        {
            // Any other release result stops here, and no activation is attempted.
            return (released, null);
        }

        // ActivateAsync replaces the Released state that a successful release cached for this
        // licence.
        var activated = await ActivateAsync(licenseId, progress, cancellationToken).ConfigureAwait(false);
        return (released, activated);
    }

    /// <summary>
    /// Reruns the load with the caches kept, so states set just before this call survive into the
    /// new snapshot.
    /// </summary>
    private async Task RecomposeAsync(CancellationToken cancellationToken)
    {
        var result = await LoadAsync(null, cancellationToken).ConfigureAwait(false);
        // A load that ends as SessionEnded, LauncherOutdated or AccountNotActive sets no snapshot
        // itself, so a stale one is cleared here.
        if (result.Kind != StartupKind.Ready)
        {
            _snapshot = null;
        }
    }
}
