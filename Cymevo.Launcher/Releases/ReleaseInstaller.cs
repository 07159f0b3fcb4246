using System.Diagnostics.CodeAnalysis;
using System.IO;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Installs;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// Installs a release the licence says is available: download, verify, put it on
/// disk, replace what was there (docs/spec/launcher.md §3.2-3.4).
///
/// Everything up to the helper runs as the customer. Before anything exists on disk
/// the manifest is verified with <see cref="ReleaseVerification"/>; what it refuses
/// is refused.
/// </summary>
internal sealed partial class ReleaseInstaller
{
    /// <summary>No more URLs asked for at once (web-launcher-api.md §4.3).</summary>
    public const int UrlBatch = 50;

    /// <summary>
    /// What has to stay free beyond the package: the helper's 64 MiB floor for its
    /// own work (installer.md §6.3, §10.1), counted on every volume the install
    /// touches.
    /// </summary>
    public const long SpareBytes = 64 * 1024 * 1024;

    private readonly LauncherApiClient _api;
    private readonly ObjectDownloader _downloader;
    private readonly ReleaseCache _cache;
    private readonly InstallerSettings _settings;
    private readonly ILauncherLog _log;

    public ReleaseInstaller(LauncherApiClient api, ObjectDownloader downloader, ReleaseCache cache, InstallerSettings settings)
    {
        _api = api;
        _downloader = downloader;
        _cache = cache;
        _settings = settings;
        _log = _settings.Log;
    }

    /// <summary>
    /// What has to happen before the customer is asked: fetch and verify the signed
    /// manifest, measure the diff against what is on disk, check the running-client
    /// refusal, and sort out a classic installation in what should have been a dated
    /// folder. Nothing here changes the computer.
    /// </summary>
    public async Task<PrepareResult> PrepareAsync(
        string licenseId,
        string edition,
        CalendarDate maintenanceEnd,
        string releaseId,
        InstallMode mode,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            progress?.Report(new InstallProgress(InstallStep.Check, 0, 0, 0, 0, null));

            // Checked first, so no manifest is fetched while another update holds the mutex.
            if (_settings.Helper.IsMutexHeld())
            {
                return new PrepareResult(InstallOutcome.UpdateRunning, null, null);
            }

            ApiResult<SignedManifest> signed = await _api.GetManifestAsync(releaseId, licenseId, null, cancellationToken)
                .ConfigureAwait(false);
            _log.Write(LauncherLogLevel.Information, $"install: manifest {signed}");
            if (!signed.IsOk)
            {
                return new PrepareResult(FromApi(signed.Outcome, signed.Problem), null, signed.Problem);
            }

            SignedManifest artifact = signed.Value!;

            // The pair is verified before anything else reads it
            // (docs/spec/launcher.md §5.2): the exact bytes received are what the
            // signature is checked against.
            byte[]? signature = artifact.SignatureFile();
            if (signature == null)
            {
                _log.Write(LauncherLogLevel.Error, "install: the manifest's signature values cannot form a signature file; refused");
                return new PrepareResult(InstallOutcome.PackageInvalid, null, null);
            }

            ReleaseCheckResult verified = ReleaseVerification.Verify(artifact.ManifestBytes, signature, _settings.ReleaseTrust.Keys, _settings.ReleaseTrust.AllowTestKeys, ReleaseRequest.ForCymeVo(releaseId, edition), _settings.Locations);
            if (!verified.IsValid)
            {
                _log.Write(LauncherLogLevel.Error, $"install: manifest refused, {HelperOutcomeNames.ContractName(verified.Outcome)} ({verified.ManifestStatus})");
                return new PrepareResult(InstallOutcome.PackageInvalid, null, null);
            }

            VerifiedRelease release = verified.Release!;
            ReleaseManifest manifest = release.Manifest;
            // A rule date equal to the maintenance end is still covered.
            if (maintenanceEnd < manifest.RuleDateValue)
            {
                _log.Write(LauncherLogLevel.Warning, $"install: rule date {manifest.RuleDate} is after the maintenance end");
                return new PrepareResult(InstallOutcome.NotCovered, null, null);
            }

            // A release that needs a newer launcher waits until the launcher
            // updates (launcher.md §3.3, §13).
            if (VersionText.Compare(manifest.MinLauncherVersion, _settings.LauncherVersion) > 0)
            {
                _log.Write(LauncherLogLevel.Warning, $"install: the release needs launcher {manifest.MinLauncherVersion}");
                return new PrepareResult(InstallOutcome.LauncherTooOld, null, null)
                {
                    MinLauncherVersion = manifest.MinLauncherVersion,
                };
            }

            string target = release.InstallDirectory;
            InstallFolderState folder = await Task.Run(
                () => InstallFolderInspector.Inspect(target, ClassicProduct.For(manifest)),
                cancellationToken).ConfigureAwait(false);

            if (folder.Kind == InstallFolderKind.Unknown)
            {
                _log.Write(LauncherLogLevel.Warning, $"install: the folder of {manifest.Version} is left alone: {folder.Problem}");
                return new PrepareResult(InstallOutcome.ForeignFolder, null, null);
            }

            if (folder.Kind == InstallFolderKind.Classic && !BuildFlavour.ReplacesClassicInstallations)
            {
                _log.Write(LauncherLogLevel.Warning, $"install: the folder of {manifest.Version} is left alone: it holds a classic installation, which this build never replaces");
                return new PrepareResult(InstallOutcome.ForeignFolder, null, null);
            }

            bool replacesClassic = folder.Kind == InstallFolderKind.Classic;
            if (replacesClassic)
            {
                _log.Write(LauncherLogLevel.Information, $"install: the folder of {manifest.Version} holds the classic installation; it is replaced after the customer confirms");
            }

            // A classic folder has no signed release to compare against, so none is loaded.
            VerifiedRelease? installed = replacesClassic
                ? null
                : InstalledRelease.TryLoad(target, _settings.ReleaseTrust.Keys, _settings.ReleaseTrust.AllowTestKeys, _settings.Locations);

            InstallPlan? plan = await Task.Run(
                () => InstallPlanner.Create(release, installed, mode, Hashing(progress), cancellationToken),
                cancellationToken).ConfigureAwait(false);

            _log.Write(LauncherLogLevel.Information, $"install: {mode} {manifest.Version}, {plan.Fetch.Count} objects ({plan.ObjectBytes} bytes) to fetch, {plan.FilesToWrite} of {plan.FilesToWrite} files to write".Replace($"of {plan.FilesToWrite} files", $"of {plan.FilesTotal} files"));

            // The removal list is computed as the customer; only the list crosses
            // the boundary, and the helper revalidates every path itself
            // (docs/spec/installer.md §6.4-6.5).
            IReadOnlyList<RemovableInstallation> removals = _settings.Removals(manifest.Edition, manifest.Year!.Value);
            if (removals.Count > 0)
            {
                _log.Write(LauncherLogLevel.Information, $"install: removes {Describe(removals)}");
            }

            if (mode == InstallMode.Repair && plan.FilesToWrite == 0)
            {
                // With no installed release loaded, as for a classic folder, this is false. The
                // repair then goes on even when no file differs.
                bool alreadyCurrent = installed?.Manifest.ReleaseId == releaseId;
                if (alreadyCurrent && removals.Count == 0)
                {
                    return new PrepareResult(InstallOutcome.NothingToRepair, null, null);
                }
            }

            // A copy still running from the target folder keeps its files in use and
            // the helper would refuse mid-install; catching it first is the polite
            // answer (installer.md §5.2, launcher.md §3.4 step 4).
            if (_settings.RunningCheck.FindProcessesUnder(target).Count > 0)
            {
                return new PrepareResult(InstallOutcome.CymeVoRunning, null, null);
            }

            // The replacement starts unconfirmed. InstallAsync refuses a classic replacement until
            // the caller marks it confirmed.
            var prepared = new PreparedInstall(licenseId, plan, replacesClassic, false, removals);
            return new PrepareResult(InstallOutcome.Ready, prepared, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new PrepareResult(InstallOutcome.Cancelled, null, null);
        }
    }

    /// <summary>
    /// Downloads, verifies and hands the release to the helper.
    ///
    /// Not cancellable once handed over: the helper is the only process that may
    /// change what the customer has (launcher.md §3.4 step 7). Partial downloads
    /// stay in the cache for the next attempt.
    /// </summary>
    public async Task<InstallResult> InstallAsync(
        PreparedInstall prepared,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        InstallPlan plan = prepared.Plan;

        // A replacement nobody confirmed stops here, before the first byte of the
        // payload is downloaded (installer.md §5.2, §5.4, launcher.md §11.2).
        if (prepared.ReplacesClassic && !prepared.ReplacementConfirmed)
        {
            _log.Write(LauncherLogLevel.Warning, "install: the classic installation would be replaced without the customer's confirmation; nothing done");
            return new InstallResult(InstallOutcome.ReplacementNotConfirmed, null, null);
        }

        // The download URLs are asked for only now, under the current licence
        // (web-launcher-api.md §4.3).
        var urls = new LicensedObjectUrls(_api, prepared.ReleaseId, prepared.LicenseId);

        InstallResult? downloaded = await DownloadAndVerifyAsync(plan, urls, _settings.Locations.CymeVoRoot, progress, cancellationToken)
            .ConfigureAwait(false);
        // A non-null result is a failure, refusal or cancellation. The helper is never started
        // after one.
        if (downloaded != null)
        {
            return downloaded;
        }

        // The confirmation was checked above, so this is true exactly when a confirmed classic
        // replacement is underway.
        return await RunHelperAsync(plan, prepared.ReplacesClassic && prepared.ReplacementConfirmed, prepared.Removals, progress)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads the plan's objects and builds the complete content files the helper
    /// will read (installer.md §3.3). Stops at the disk check and at any refusal;
    /// leaves the helper out of it.
    /// </summary>
    internal async Task<InstallResult?> DownloadAndVerifyAsync(
        InstallPlan plan,
        IObjectUrlSource urls,
        string installVolume,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // Room is checked before the cache folder is created, so a full disk is reported
            // before anything is written.
            if (!HasRoom(plan, installVolume))
            {
                return new InstallResult(InstallOutcome.DiskFull, null, null);
            }

            _cache.EnsureFolder();

            _cache.Evict(plan.Fetch.Select(f => f.Sha256).ToHashSet(StringComparer.Ordinal));

            var pending = new List<FetchItem>();
            foreach (FetchItem item in plan.Fetch)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An object whose content file is already cached is neither downloaded nor decoded
                // again. It counts as a file already done.
                if (!_cache.HasFile(item.Size, item.Sha256))
                {
                    pending.Add(item);
                }
            }

            var tracker = new Tracker(
                progress,
                _settings.Time,
                InstallStep.Download,
                pending.Sum(p => p.ObjectSize),
                plan.Fetch.Count,
                plan.Fetch.Count - pending.Count);
            tracker.Report(force: true);

            InstallResult? failure = await DownloadAsync(urls, pending, tracker, cancellationToken).ConfigureAwait(false);
            if (failure != null)
            {
                return failure;
            }

            failure = await VerifyAsync(urls, pending, plan, progress, cancellationToken).ConfigureAwait(false);
            if (failure != null)
            {
                return failure;
            }

            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _log.Write(LauncherLogLevel.Information, "install: cancelled; partial downloads stay in the cache");
            return new InstallResult(InstallOutcome.Cancelled, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Write(LauncherLogLevel.Error, $"install: the cache cannot be written ({ex.GetType().Name})");
            // An IO failure is split into DiskFull or WriteFailed by what the exception reports.
            return new InstallResult(ObjectDownloader.IsDiskFull(ex) ? InstallOutcome.DiskFull : InstallOutcome.CacheNotWritable, null, null);
        }

        // Null means every pending object is downloaded and decoded, and the caller goes on to the
        // helper.
        return null;
    }

    private async Task<InstallResult> RunHelperAsync(InstallPlan plan, bool replaceClassic, IReadOnlyList<RemovableInstallation> announced, IProgress<InstallProgress>? progress)
    {
        progress?.Report(new InstallProgress(InstallStep.Install, 0, 0, 0, plan.FilesToWrite, null));

        // The job is written from what is in hand now, not from what was announced
        // above: an installation missing or changed since can no longer be named
        // for removal (installer.md §6.4-6.5). The helper's revalidation stays a
        // backstop for what can still fail mid-run.
        VerifiedRelease verified = plan.Release;
        (IReadOnlyList<RemovableInstallation> named, IReadOnlyList<RemovalCopies> copies) = Copies(announced, verified.Manifest);

        JobFiles? job = UpdateJobFile.Write(
            _settings.JobsFolder,
            _cache.Folder,
            verified.Manifest.ReleaseId,
            verified.ManifestBytes.Span,
            verified.SignatureFileBytes.Span,
            out JobWriteFailure jobFailure,
            out string jobDetail,
            replaceClassic,
            copies);
        if (job == null)
        {
            _log.Write(LauncherLogLevel.Error, $"install: job not written, {jobDetail}");
            // A path refused while writing the job is reported as JobPathRefused. Every other
            // write failure is reported as CacheNotWritable.
            return new InstallResult(jobFailure == JobWriteFailure.PathRefused ? InstallOutcome.JobPathRefused : InstallOutcome.CacheNotWritable, null, null);
        }

        HelperRun run;
        try
        {
            // Not cancellable once handed over: the helper is the only process that
            // may change what the customer has (launcher.md §3.4 step 7).
            // Last-chance guard first.
            if (_settings.Helper.IsMutexHeld())
            {
                return new InstallResult(InstallOutcome.UpdateRunning, null, null);
            }

            _log.Write(LauncherLogLevel.Information, $"install: starting the helper for {verified.Manifest.Version}");
            run = await _settings.Runner.ApplyAsync(job.JobPath, _settings.ProcessId).ConfigureAwait(false);
        }
        finally
        {
            // The job file is deleted in every case: the helper ran, was declined or threw, or was
            // never started because the mutex was held.
            UpdateJobFile.Delete(job);
        }

        _log.Write(LauncherLogLevel.Information, $"install: helper {run.Outcome} exit={run.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}");

        InstallResult result = run.Outcome switch
        {
            HelperRunOutcome.Declined => new InstallResult(InstallOutcome.ElevationDeclined, null, null),
            HelperRunOutcome.HelperMissing => new InstallResult(InstallOutcome.HelperMissing, null, null),
            HelperRunOutcome.Exited when run.Helper is { } variant => variant switch
            {
                HelperOutcome.Ok => new InstallResult(InstallOutcome.Installed, null, variant, run.ExitCode),
                HelperOutcome.CleanupPending or HelperOutcome.RemovalPending => new InstallResult(InstallOutcome.InstalledCleanupPending, null, variant, run.ExitCode),
                HelperOutcome.Busy or HelperOutcome.CymevoRunning => new InstallResult(InstallOutcome.CymeVoRunning, null, variant, run.ExitCode),
                HelperOutcome.BadJob or HelperOutcome.BadSignature or HelperOutcome.BadManifest or HelperOutcome.FolderRefused or HelperOutcome.VersionRefused or HelperOutcome.FileMissing or HelperOutcome.VerifyFailed => new InstallResult(InstallOutcome.HelperRefused, null, variant, run.ExitCode),
                _ => new InstallResult(InstallOutcome.HelperFailed, null, variant, run.ExitCode),
            },
            _ => new InstallResult(InstallOutcome.HelperFailed, null, null, run.ExitCode),
        };

        // Removal states are collected only after the helper reported an installation, and only
        // for places still named.
        if (result.IsInstalled && named.Count > 0)
        {
            IReadOnlyList<RemovalReport> reported = Reports(named);
            _log.Write(LauncherLogLevel.Information, $"install: named installations after the helper: {string.Join(", ", reported.Select(r => r.Installation.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + r.State))}");
            result = result with { Removals = reported };
        }

        if (result.IsInstalled)
        {
            progress?.Report(new InstallProgress(InstallStep.Done, 0, 0, plan.FilesToWrite, plan.FilesToWrite, null));
        }

        return result;
    }

    /// <summary>
    /// The removals of <paramref name="announced"/> that are still the same kind of
    /// installation now, each with the copy of its manifest the job will carry
    /// (docs/spec/installer.md §6.4, §6.5). A place missing by this moment, or one
    /// that no longer holds another year of this edition, drops off the list.
    /// </summary>
    private (IReadOnlyList<RemovableInstallation> Announced, IReadOnlyList<RemovalCopies> Copies) Copies(IReadOnlyList<RemovableInstallation> announced, ReleaseManifest release)
    {
        // An empty announcement skips the second scan of installations.
        if (announced.Count == 0)
        {
            return (Array.Empty<RemovableInstallation>(), Array.Empty<RemovalCopies>());
        }

        IReadOnlyList<RemovableInstallation> present = _settings.Removals(release.Edition, release.Year!.Value);
        var named = new List<RemovableInstallation>();
        var copies = new List<RemovalCopies>();
        // Duplicate directories in the announced list are collapsed, ignoring case, before any
        // manifest is loaded.
        foreach (RemovableInstallation installation in announced.DistinctBy(i => i.Directory, StringComparer.OrdinalIgnoreCase))
        {
            // A directory no longer among the present removals is not loaded at all, and it drops
            // off below.
            VerifiedRelease? there = present.Any(n => string.Equals(n.Directory, installation.Directory, StringComparison.OrdinalIgnoreCase))
                ? InstalledRelease.TryLoad(installation.Directory, _settings.ReleaseTrust.Keys, _settings.ReleaseTrust.AllowTestKeys, _settings.Locations)
                : null;
            ReleaseManifest? still = there?.Manifest;
            // A place stays named only if it still holds a verified manifest of the same product
            // and edition, of another year and another release. No earlier entry may already name
            // that release.
            if (there == null || still == null || still.Product != "cymevo" || still.Edition != release.Edition || still.Year is not int year || year == release.Year || still.ReleaseId == release.ReleaseId || named.Any(n => n.ReleaseId == still.ReleaseId))
            {
                _log.Write(LauncherLogLevel.Warning, $"install: {installation.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)} is no longer named for removal");
                continue;
            }

            // Year, version and release come from the manifest on disk at this moment, not from
            // the announcement. The job and the later report carry what is there now.
            named.Add(installation with { Year = year, Version = still.Version, ReleaseId = still.ReleaseId });
            copies.Add(new RemovalCopies(still.ReleaseId, there.ManifestBytes, there.SignatureFileBytes));
        }

        return (named, copies);
    }

    private static string Describe(IReadOnlyList<RemovableInstallation> removals)
    {
        return string.Join(", ", removals.Select(r => $"{r.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)} {r.Version}"));
    }

    /// <summary>Downloads the objects that are not in the cache, asking for their URLs in batches.</summary>
    private async Task<InstallResult?> DownloadAsync(IObjectUrlSource source, List<FetchItem> pending, Tracker tracker, CancellationToken cancellationToken)
    {
        foreach (FetchItem[] batch in pending.Chunk(UrlBatch))
        {
            ApiResult<IReadOnlyList<DownloadUrl>> urls = await source.GetAsync(
                batch.Select(b => b.ObjectKey).ToArray(), cancellationToken).ConfigureAwait(false);
            if (!urls.IsOk)
            {
                _log.Write(LauncherLogLevel.Warning, $"install: download URLs {urls}");
                return new InstallResult(FromApi(urls.Outcome, urls.Problem), urls.Problem, null);
            }

            // Each item below is looked up by its key, so the answer must name every object of the
            // batch exactly once.
            Dictionary<string, DownloadUrl> byObject = urls.Value!.ToDictionary(u => u.Object, StringComparer.Ordinal);

            InstallResult? failure = null;
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                await Parallel.ForEachAsync(batch, new ParallelOptions { MaxDegreeOfParallelism = _settings.Parallelism, CancellationToken = stop.Token }, async (item, token) =>
                {
                    InstallResult? result = await FetchAsync(source, item, byObject[item.ObjectKey], tracker, token).ConfigureAwait(false);
                    if (result == null)
                    {
                        return;
                    }

                    // The tracker doubles as the lock for failure, so of several concurrent
                    // refusals only the first is kept.
                    lock (tracker)
                    {
                        failure ??= result;
                    }

                    // Cancelling the linked source stops the rest of this batch, and ForEachAsync
                    // then throws OperationCanceledException. The filter below absorbs it only
                    // when a failure was recorded and the caller did not cancel. A caller's
                    // cancellation still reaches the outer handler as Cancelled.
                    await stop.CancelAsync().ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (failure != null && !cancellationToken.IsCancellationRequested)
            {
                // The linked source only ever cancels because a fetch concluded; the
                // refusal it concluded is returned below, not mislabelled here.
            }

            if (failure != null)
            {
                return failure;
            }
        }

        tracker.Report(force: true);
        return null;
    }

    /// <summary>
    /// One object: a complete cached copy is used as is, otherwise it is downloaded
    /// into its partial copy and renamed once complete (installer.md §10.2). A
    /// refused URL is renewed once, and an oversized copy is fetched once more.
    /// </summary>
    private async Task<InstallResult?> FetchAsync(IObjectUrlSource source, FetchItem item, DownloadUrl url, Tracker tracker, CancellationToken cancellationToken)
    {
        string complete = _cache.ObjectPath(item.Sha256);
        // Only the length is checked here. The hash is checked when the object is decoded.
        if (File.Exists(complete) && new FileInfo(complete).Length == item.ObjectSize)
        {
            tracker.Add(item.ObjectSize);
            tracker.FileDone();
            return null;
        }

        // One fresh URL may replace one refused; an unauthorised URL may not be
        // re-asked indefinitely (installer.md §10.4, §10.5), and neither may a
        // corrupt object be fetched over and over (installer.md §3.3).
        bool renewedUrl = false;
        bool refetched = false;

        // What an interrupted attempt left is kept and continued (installer.md §10.2).
        tracker.Add(Length(_cache.PartPath(item.Sha256)));

        while (true)
        {
            FetchResult result = await _downloader.FetchAsync(url, _cache.PartPath(item.Sha256), item.ObjectSize, tracker.Add, cancellationToken).ConfigureAwait(false);
            switch (result.Status)
            {
                case FetchStatus.Complete:
                    // Overwriting replaces a complete copy whose length failed the check above.
                    File.Move(_cache.PartPath(item.Sha256), complete, overwrite: true);
                    tracker.FileDone();
                    return null;

                // The guarded cases must stay above the unguarded UrlRefused and Oversized cases.
                // A first occurrence retries, and a second falls through to the refusal.
                case FetchStatus.UrlRefused when !renewedUrl:
                    renewedUrl = true;
                    (DownloadUrl? fresh, InstallResult? failure) = await FreshUrlAsync(source, item, cancellationToken).ConfigureAwait(false);
                    if (fresh == null)
                    {
                        return failure;
                    }

                    url = fresh;
                    continue;

                case FetchStatus.Oversized when !refetched:
                    // Take it once more under the same URL.
                    refetched = true;
                    continue;

                case FetchStatus.Refused:
                case FetchStatus.UrlRefused:
                    return new InstallResult(InstallOutcome.DownloadRefused, null, null, null, result.HttpStatus);

                case FetchStatus.Oversized:
                    _cache.DiscardObject(item.Sha256);
                    return new InstallResult(InstallOutcome.DownloadDamaged, null, null);

                case FetchStatus.DiskFull:
                    return new InstallResult(InstallOutcome.DiskFull, null, null);

                case FetchStatus.WriteFailed:
                    return new InstallResult(InstallOutcome.CacheNotWritable, null, null);

                default:
                    return new InstallResult(InstallOutcome.NoConnection, null, null, null, result.HttpStatus);
            }
        }
    }

    private static async Task<(DownloadUrl? Url, InstallResult? Failure)> FreshUrlAsync(IObjectUrlSource source, FetchItem item, CancellationToken cancellationToken)
    {
        ApiResult<IReadOnlyList<DownloadUrl>> fresh = await source.GetAsync([item.ObjectKey], cancellationToken).ConfigureAwait(false);
        // Only one key is asked for, so the first URL is taken as its answer.
        return fresh.IsOk
            ? (fresh.Value![0], null)
            : (null, new InstallResult(FromApi(fresh.Outcome, fresh.Problem), fresh.Problem, null));
    }

    /// <summary>
    /// The strict decode and hash check of everything that was downloaded. A
    /// mismatch is one re-fetch (installer.md §3.3); a second mismatch is a refusal
    /// (launcher.md §10). What passes becomes the helper's own content file, and the
    /// cache's archive entry is dropped.
    /// </summary>
    private async Task<InstallResult?> VerifyAsync(IObjectUrlSource source, List<FetchItem> pending, InstallPlan plan, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        // Objects whose content files were already cached count as verified from the start.
        int done = plan.Fetch.Count - pending.Count;
        progress?.Report(new InstallProgress(InstallStep.Verify, 0, 0, done, plan.Fetch.Count, null));

        foreach (FetchItem item in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!await Task.Run(() => Decode(item), cancellationToken).ConfigureAwait(false))
            {
                // One re-fetch, then a refusal (launcher.md §10).
                _log.Write(LauncherLogLevel.Warning, $"install: object {ReleaseCache.Short(item.Sha256)} damaged, fetching it once more");
                // The damaged archive entry goes first, so FetchAsync cannot take it for a
                // complete cached copy and skip the download.
                _cache.DiscardObject(item.Sha256);
                (DownloadUrl? url, InstallResult? failure) = await FreshUrlAsync(source, item, cancellationToken).ConfigureAwait(false);
                if (url == null)
                {
                    return failure;
                }

                // This tracker has no progress sink, so the one re-fetch counts its bytes
                // silently. The Verify step's file counts stay the only report.
                var tracker = new Tracker(null, _settings.Time, InstallStep.Verify, item.ObjectSize, 1, 0);
                InstallResult? result = await FetchAsync(source, item, url, tracker, cancellationToken).ConfigureAwait(false);
                if (result != null)
                {
                    return result;
                }

                if (!await Task.Run(() => Decode(item), cancellationToken).ConfigureAwait(false))
                {
                    // Refused twice (launcher.md §10).
                    _cache.DiscardObject(item.Sha256);
                    _log.Write(LauncherLogLevel.Error, $"install: object {ReleaseCache.Short(item.Sha256)} damaged twice");
                    return new InstallResult(InstallOutcome.DownloadDamaged, null, null);
                }
            }

            done++;
            progress?.Report(new InstallProgress(InstallStep.Verify, 0, 0, done, plan.Fetch.Count, null));
        }

        return null;
    }

    /// <summary>
    /// One object's strict decode to its content file, and the tidying the
    /// content file's presence permits: the archive entry is dropped (the helper
    /// reads the content file, installer.md §5.2), and the content file is marked
    /// as used.
    /// </summary>
    private bool Decode(FetchItem item)
    {
        DecodeResult decoded = ContentStore.DecompressFile(
            _cache.ObjectPath(item.Sha256), item.ObjectSize, item.Size, item.Sha256, _cache.FilePath(item.Sha256));
        if (!decoded.Success)
        {
            _log.Write(LauncherLogLevel.Warning, $"install: object {ReleaseCache.Short(item.Sha256)} refused by the strict decoder ({decoded.Failure})");
            return false;
        }

        // The archive entry is dropped only after its content file decoded. A failed decode leaves
        // it for the discard and re-fetch in VerifyAsync.
        ReleaseCache.TryDelete(_cache.ObjectPath(item.Sha256));
        _cache.MarkUsed(_cache.FilePath(item.Sha256));
        return true;
    }

    /// <summary>
    /// Room on the insert folder's volume for the whole cached package plus the
    /// helper's 64 MiB floor (installer.md §6.3), and on the install folder's
    /// for what the helper writes beside it; one volume, one count of both. A
    /// volume whose room cannot be asked for is not held against the customer
    /// (installer.md §10.5).
    /// </summary>
    private bool HasRoom(InstallPlan plan, string installVolume)
    {
        // The cache holds each downloaded object and its decoded content file at once, since the
        // object is deleted only after its decode succeeds. Example: ObjectBytes 300 MiB,
        // FileBytes 800 MiB and BytesToWrite 800 MiB need 1164 MiB on the cache volume and 864 MiB
        // on the install volume. If both share one volume, they need 1964 MiB there.
        long cache = plan.ObjectBytes + plan.FileBytes;
        long target = plan.BytesToWrite;
        // Path roots are compared without regard to case. When the root is shared, the spare is
        // added once, not twice.
        if (!string.Equals(Path.GetPathRoot(_cache.Folder), Path.GetPathRoot(installVolume), StringComparison.OrdinalIgnoreCase))
        {
            return Enough(_settings.FreeSpace.Invoke(_cache.Folder), cache + SpareBytes)
                && Enough(_settings.FreeSpace.Invoke(installVolume), target + SpareBytes);
        }

        return Enough(_settings.FreeSpace.Invoke(_cache.Folder), cache + target + SpareBytes);
    }

    private bool Enough(long? free, long need)
    {
        // A null answer from FreeSpace counts as enough room. Only a known shortage is logged and
        // refused.
        return free is { } bytes && bytes < need
            ? LogShortage(bytes, need)
            : true;
    }

    private bool LogShortage(long free, long need)
    {
        _log.Write(LauncherLogLevel.Warning, $"install: {free} bytes free on a volume, {need} needed");
        return false;
    }

    private static IProgress<(int Done, int Total)>? Hashing(IProgress<InstallProgress>? progress)
    {
        return progress == null
            ? null
            : new SynchronousProgress<(int, int)>(p => progress.Report(new InstallProgress(InstallStep.Check, 0, 0, p.Item1, p.Item2, null)));
    }

    /// <summary>
    /// Order matters: a LauncherOutdated problem is picked out before the generic Problem arm. A
    /// Problem outcome with no problem body also reaches DownloadRefused, because a null code
    /// differs from Unknown. An Unknown code and every other outcome read as NoConnection.
    /// </summary>
    private static InstallOutcome FromApi(ApiOutcome outcome, ApiProblem? problem)
    {
        return outcome switch
        {
            ApiOutcome.Problem when problem?.Code == ProblemCode.LauncherOutdated => InstallOutcome.LauncherOutdated,
            ApiOutcome.SessionEnded => InstallOutcome.SessionEnded,
            ApiOutcome.Problem when problem?.Code != ProblemCode.Unknown => InstallOutcome.DownloadRefused,
            _ => InstallOutcome.NoConnection,
        };
    }

    private static long Length(string path)
    {
        try
        {
            var file = new FileInfo(path);
            return file.Exists ? file.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial copy that cannot be read counts as zero bytes for progress.
            return 0;
        }
    }

    /// <summary>Runs inline on the reporting thread.</summary>
    private sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;

        public SynchronousProgress(Action<T> report)
        {
            this.report = report;
        }

        public void Report(T value)
        {
            report(value);
        }
    }

    private sealed class Tracker
    {
        /// <summary>
        /// Progress is reported at most once per 256 KiB of counted bytes, unless forced or a file
        /// completes.
        /// </summary>
        private const long ReportEvery = 256 * 1024;

        private readonly IProgress<InstallProgress>? progress;
        private readonly TimeProvider time;
        private readonly InstallStep step;
        private readonly long total;
        private readonly int filesTotal;
        private readonly DateTimeOffset started;

        private long bytes;
        private long reported;
        private long downloaded;
        private int files;

        public Tracker(IProgress<InstallProgress>? progress, TimeProvider time, InstallStep step, long bytesTotal, int filesTotal, int filesDone)
        {
            this.progress = progress;
            this.time = time;
            this.step = step;
            total = bytesTotal;
            this.filesTotal = filesTotal;
            started = time.GetUtcNow();
            files = filesDone;
        }

        public void Add(long bytes)
        {
            long now = Interlocked.Add(ref this.bytes, bytes);
            // A negative amount lowers the shown progress but never the byte count behind the
            // rate.
            if (bytes > 0)
            {
                Interlocked.Add(ref downloaded, bytes);
            }

            // The threshold is checked without a lock, so two threads crossing it together may
            // both report.
            if (now - Interlocked.Read(ref reported) >= ReportEvery)
            {
                Report(false);
            }
        }

        public void FileDone()
        {
            Interlocked.Increment(ref files);
            Report(true);
        }

        public void Report(bool force)
        {
            long now = Interlocked.Read(ref bytes);
            if (!force && now - Interlocked.Read(ref reported) < ReportEvery)
            {
                return;
            }

            Interlocked.Exchange(ref reported, now);

            // The rate counts only what came over the connection here: a resumed
            // file's starting bytes are not to be presented as speed.
            double seconds = (time.GetUtcNow() - started).TotalSeconds;
            // No rate is shown during the first second, when a handful of bytes would give a
            // meaningless figure.
            double? rate = seconds < 1 ? null : Interlocked.Read(ref downloaded) / seconds;
            // The shown value is held within 0..total, whatever the running count has reached.
            progress?.Report(new InstallProgress(step, Math.Clamp(now, 0, total), total, Volatile.Read(ref files), filesTotal, rate));
        }
    }
}
