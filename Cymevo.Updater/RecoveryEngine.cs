using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>Brings back the releases a previous run left behind: nothing, or finished, or put back the way they were.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RecoveryEngine(UpdaterOptions options, Action<UpdateStep>? hook, IClassicRegistration classicRegistration, IRunningInstallationCheck runningCheck, ILauncherRegistration launcherRegistration)
{
    internal const string LauncherRollbackWaits = "a launcher update must be rolled back once every CymeVo Launcher is closed";

    internal RecoveryReport RecoverAll()
    {
        hook?.Invoke(UpdateStep.RecoveryStarted);
        // No staging root means nothing was ever staged, which is reported as complete.
        if (!Directory.Exists(options.StagingRoot)) return RecoveryReport.From([]);
        if (InstallFolderInspector.IsLink(options.StagingRoot))
            return RecoveryReport.Failed(HelperOutcome.IoError, "the staging root is a junction, symbolic link or other reparse point; nothing below it was looked at");
        var results = new List<StagingRecovery>();
        // Ordinal order keeps the report stable between runs; the message of a failed pass names
        // the first folder in this order.
        foreach (var dir in Directory.GetDirectories(options.StagingRoot).OrderBy(f => f, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(dir);
            if (!PayloadGrammar.IsUuid(name)) continue; // unknown folders below the staging root are not ours to touch
            if (InstallFolderInspector.IsLink(dir))
                // A folder's name says where to work, so a junction sitting in its place must not
                // be entered; the name is set aside and the listing continues.
                results.Add(NativeFile.RemoveEmptyDirectory(dir, false)
                    ? new StagingRecovery(name, RecoveryAction.Discarded, "a link in the staging root was removed as a name; nothing behind it was looked at")
                    : new StagingRecovery(name, RecoveryAction.Unrecoverable, "a link in the staging root cannot be removed"));
            else
                results.Add(RecoverFolder(dir, name));
        }
        return RecoveryReport.From(results);
    }

    /// <returns>A journal that cannot be read is reported as pending rather than recovered in either direction.</returns>
    internal StagingRecovery RecoverFolder(string folder, string releaseId)
    {
        JournalContent? content;
        // A journal that cannot be opened yet, for example one still held by another process,
        // leaves the folder for a later run.
        try { content = JournalCodec.ReadFile(Path.Combine(folder, "journal.log")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new StagingRecovery(releaseId, RecoveryAction.Pending, "the journal cannot be read yet: " + ex.Message); }
        hook?.Invoke(UpdateStep.JournalRead);
        // A corrupt journal keeps the folder as it is; neither direction is safe without a
        // readable plan.
        if (content?.Corruption is { } corruption)
            return new StagingRecovery(releaseId, RecoveryAction.Unrecoverable, corruption);

        var plan = content?.Plan;
        if (plan is null)
        {
            // The journal is the only documented writer of the staging root, so anything in a
            // UUID-named folder without a plan was left by a crash before it was written.
            if (!DeleteStagingFolder(folder)) return new StagingRecovery(releaseId, RecoveryAction.Pending, "the staging folder cannot be deleted yet");
            return new StagingRecovery(releaseId, RecoveryAction.Discarded, content is null ? "no journal; D untouched" : "no valid plan record; D untouched");
        }
        // The plan must name the release its folder is named after; otherwise the folder is left
        // untouched.
        if (!string.Equals(plan.ReleaseId, releaseId, StringComparison.Ordinal))
            return new StagingRecovery(releaseId, RecoveryAction.Unrecoverable, "the plan belongs to another release");
        var release = ReleaseVerification.TryLoadFiles(Path.Combine(folder, "manifest.json"), Path.Combine(folder, "manifest.sig.json"), options.ReleaseKeys, options.AllowTestKeys, options.InstallLocations, out var problem);
        // The manifest copy is verified again here, and it too must be for this folder's release.
        if (release is null || !string.Equals(release.Manifest.ReleaseId, releaseId, StringComparison.Ordinal))
            return new StagingRecovery(releaseId, RecoveryAction.Unrecoverable, "the manifest copy in the staging folder cannot be used: " + (release is null ? problem! : "it is another release")); // one manifest per job; a plan naming another is unusable
        // A launcher plan that claims to replace the classic install or more levels than its
        // manifest allows is refused outright rather than clamped.
        if (IsLauncher(release) && (plan.ReplacesClassic || plan.InstallLevelsCreated > InstallLocations.CreatableLevels(release.Manifest)))
            return new StagingRecovery(releaseId, RecoveryAction.Unrecoverable, "the plan for the launcher folder is not one a launcher job writes");
        // Content is not null here, since a plan was read from it.
        if (content!.Committed)
        {
            // A failed roll-forward keeps the staging folder and its committed journal, so the
            // next run rolls forward again, including the registration step.
            if (!RollForward(plan, release, out var registration))
                return new StagingRecovery(releaseId, RecoveryAction.Pending, "committed; a backup is still in use" + RegistrationNote(release, registration));
            if (!DeleteStagingFolder(folder)) return new StagingRecovery(releaseId, RecoveryAction.Pending, "committed; the staging folder cannot be deleted yet");
            return new StagingRecovery(releaseId, RecoveryAction.RolledForward, $"commit found; {plan.Entries.Count} entries finished" + RegistrationNote(release, registration));
        }

        // The journal's level count is capped by what the manifest allows, so a plan claiming 5
        // levels where the manifest allows 2 removes at most 2.
        var installLevels = Math.Min(plan.InstallLevelsCreated, InstallLocations.CreatableLevels(release.Manifest));
        // When the launcher check passed, a refused rollback can only come from a file still in
        // use.
        if (!RollBackIfAllowed(plan, release, installLevels, out var waiting))
            return new StagingRecovery(releaseId, RecoveryAction.Pending, waiting ?? "rollback: a file is still in use", RollbackState.Waiting);

        // The files are already restored, so the release counts as rolled back even though its
        // folder stays for now.
        if (!DeleteStagingFolder(folder))
            return new StagingRecovery(releaseId, RecoveryAction.Pending, "rolled back; the staging folder cannot be deleted yet", RollbackState.Done);

        return new StagingRecovery(releaseId, RecoveryAction.RolledBack, $"no commit; {plan.Entries.Count} entries restored", RollbackState.Done);
    }

    /// <summary>The note recovery adds for a finished registration step; empty when there was none.</summary>
    private static string RegistrationNote(VerifiedRelease release, RegistrationStep? registered)
        => registered is null ? string.Empty : IsLauncher(release) ? "; launcher " + registered.Summary : "; classic installation replaced (" + registered.Summary + ")";

    private static bool IsLauncher(VerifiedRelease release)
        => release.Manifest.Product == "launcher";

    /// <summary>Rolls one release back, unless it is a launcher release whose folder is still in use.</summary>
    /// <param name="waiting">Why the rollback was refused, when it was, so the caller can say so.</param>
    internal bool RollBackIfAllowed(UpdatePlan plan, VerifiedRelease release, int installLevels, out string? waiting)
    {
        // Only a launcher release can be refused; any other goes straight to the rollback.
        waiting = IsLauncher(release) ? LauncherRollbackRefusal(release.InstallDirectory) : null;
        return waiting is null && Rollback(plan, release.InstallDirectory, installLevels);
    }

    /// <summary>Why a launcher update still cannot be rolled back, naming what is in the way.</summary>
    /// <returns><c>null</c> when the rollback may go ahead.</returns>
    private string? LauncherRollbackRefusal(string launcherDirectory)
    {
        // A helper that runs from the launcher folder, or does not say where it runs, may be the one holding it.
        if (!RunsOutside(options.HelperImagePath, launcherDirectory))
            return LauncherRollbackWaits + "; this helper runs from the launcher folder or does not say where it runs";
        var runners = ReleaseStaging.RunningFromLauncherFolder(runningCheck, launcherDirectory);
        return runners.Count is 0 ? null : LauncherRollbackWaits + "; running from it: " + ReleaseStaging.Who(runners);
    }

    /// <summary>Whether the image lies outside the folder; an image with no full path never does.</summary>
    private static bool RunsOutside(string? image, string folder)
    {
        // Without a full path the helper's location is unknown, so it is counted as inside the
        // folder.
        if (string.IsNullOrEmpty(image) || !Path.IsPathFullyQualified(image)) return false;
        try
        {
            // A separator is appended before the prefix test so that a sibling is not mistaken for
            // the folder: for C:\Apps\Launcher the prefix is C:\Apps\Launcher\, which
            // C:\Apps\Launcher2\helper.exe does not start with.
            var prefix = Path.TrimEndingDirectorySeparator(NativeFile.LongPath(folder)) + Path.DirectorySeparatorChar;
            return !NativeFile.LongPath(image).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException) { return false; }
    }

    /// <summary>Puts every backup back, deletes the files the plan created and removes the folders it created once they are empty.</summary>
    internal bool Rollback(UpdatePlan plan, string installDirectory, int installLevels)
    {
        var kept = true;
        foreach (var entry in plan.Entries)
        {
            var target = PlanPaths.Full(installDirectory, entry.Path);
            try
            {
                // With a backup present, the current file is deleted before the backup takes its
                // name; if the move throws, the backup is still there and the next run repeats
                // both steps.
                if (File.Exists(target + ".pcupd-bak"))
                {
                    if (NativeFile.DeleteFile(target)) hook?.Invoke(UpdateStep.RollbackFileDeleted);
                    NativeFile.Move(target + ".pcupd-bak", target); hook?.Invoke(UpdateStep.BackupRestored);
                }
                else if (entry.Old is null && NativeFile.DeleteFile(target)) hook?.Invoke(UpdateStep.RollbackFileDeleted);
                if (NativeFile.DeleteFile(target + ".pcupd-new")) hook?.Invoke(UpdateStep.SidecarDeleted);
            }
            catch (NativeFileException) { kept = false; }
        }
        foreach (var dir in Enumerable.Reverse(plan.CreateDirectories)) // children first
            RemoveIfEmpty(PlanPaths.Full(installDirectory, dir));
        // Only what the plan creates is removed, and never climbs past the levels it created.
        var level = installDirectory;
        // Only the first level, the install folder itself, may have its read-only flag cleared;
        // with two levels on C:\Games\Cymevo\App, App and then Cymevo are removed if empty,
        // never C:\Games.
        for (var i = 0; i < installLevels && level is not null; i++, level = Path.GetDirectoryName(level))
            RemoveIfEmpty(level, i is 0);
        return kept;
    }

    internal bool IsCommitted(string folder)
    {
        // A linked folder is never reported as committed, and a read error only means "not yet".
        try { return !InstallFolderInspector.IsLink(folder) && JournalCodec.ReadFile(Path.Combine(folder, "journal.log")) is { Committed: true }; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; /* transient */ }
    }

    /// <summary>A commit record is on disk: finishes the switch; nothing is undone.</summary>
    /// <returns><c>false</c> when a file is still in use and its backup stays for the next run.</returns>
    internal bool RollForward(UpdatePlan plan, VerifiedRelease release, out RegistrationStep? registration)
    {
        var folder = release.InstallDirectory;
        var kept = true;
        foreach (var entry in plan.Entries)
        {
            var target = PlanPaths.Full(folder, entry.Path);
            // The target already holds the new file; only the backup and the sidecar are left to
            // remove.
            try { if (NativeFile.DeleteFile(target + ".pcupd-bak")) hook?.Invoke(UpdateStep.BackupDeleted); }
            catch (NativeFileException) { kept = false; }
            try { if (NativeFile.DeleteFile(target + ".pcupd-new")) hook?.Invoke(UpdateStep.SidecarDeleted); }
            catch (NativeFileException) { kept = false; }
        }
        foreach (var dir in plan.RemoveDirectories) RemoveIfEmpty(PlanPaths.Full(folder, dir));
        if (plan.RemovesInstallation)
        {
            var level = folder;
            // Roll-forward uses the manifest's level count, not the plan's, because a removal
            // takes out the whole installation.
            for (var i = 0; i < InstallLocations.CreatableLevels(release.Manifest) && level is not null; i++, level = Path.GetDirectoryName(level))
                RemoveIfEmpty(level, i is 0);
        }
        // Registration runs even when a backup could not be deleted, so a retried roll-forward
        // writes or removes it once more.
        if (IsLauncher(release)) registration = plan.RemovesInstallation ? RemoveLauncherRegistration(folder) : WriteLauncherRegistration(release);
        else registration = plan.ReplacesClassic && release.Manifest.Product == "cymevo" ? RemoveClassicRegistration(release) : null;
        return kept;
    }

    /// <summary>Removes what is left of the classic installation's registration.</summary>
    private RegistrationStep RemoveClassicRegistration(VerifiedRelease release)
    {
        RegistrationStep step;
        try { step = new RegistrationStep(classicRegistration.RemoveLeftovers(ClassicProduct.For(release.Manifest), release.InstallDirectory), false); }
        catch (Exception ex) { step = new RegistrationStep("the classic registration was not removed (" + ex.GetType().Name + ")", true); }
        hook?.Invoke(UpdateStep.ClassicRegistrationRemoved);
        return step;
    }

    internal RegistrationStep WriteLauncherRegistration(VerifiedRelease release)
        => LauncherRegistrationStep(() => "registration written (" + launcherRegistration.Write(release) + ")", "registration not written");

    internal RegistrationStep RemoveLauncherRegistration(string launcherDirectory)
        => LauncherRegistrationStep(() => "registration removed (" + launcherRegistration.Remove(launcherDirectory) + ")", "registration not removed");

    /// <summary>
    /// Runs one launcher registration step and reports it whichever way it went; a failure is a
    /// note in the outcome rather than an error.
    /// </summary>
    private RegistrationStep LauncherRegistrationStep(Func<string> action, string failure)
    {
        RegistrationStep step;
        try { step = new RegistrationStep(action(), false); }
        catch (Exception ex) { step = new RegistrationStep(failure + " (" + ex.GetType().Name + ")", true); }
        // The step is reported whether or not the registration succeeded.
        hook?.Invoke(UpdateStep.LauncherRegistered);
        return step;
    }

    /// <returns><c>false</c> when a leftover file still holds the folder.</returns>
    internal bool DeleteStagingFolder(string folder)
    {
        // A folder that is a link is never entered: the name may point anywhere.
        if (InstallFolderInspector.IsLink(folder)) return NativeFile.RemoveEmptyDirectory(folder, false);
        // A folder that is already gone counts as deleted.
        if (!Directory.Exists(folder)) return true;
        try
        {
            // The journal goes first so that, if a later step fails, the next run finds no
            // journal, reads no plan and discards the folder instead of recovering the release a
            // second time.
            if (NativeFile.DeleteFile(Path.Combine(folder, "journal.log"))) hook?.Invoke(UpdateStep.JournalDeleted);
            foreach (var leftover in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
                if (NativeFile.DeleteFile(leftover)) hook?.Invoke(UpdateStep.StagingFileDeleted);
            // Subfolders are removed whole and without a step for each file.
            foreach (var sub in Directory.GetDirectories(folder)) Directory.Delete(sub, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        if (!NativeFile.RemoveEmptyDirectory(folder, true))
        {
            // The folder may already be gone; only a name still there counts as not deleted.
            return !Directory.Exists(folder);
        }
        hook?.Invoke(UpdateStep.StagingFolderDeleted);
        return true;
    }

    private void RemoveIfEmpty(string directory, bool mayClearReadOnly = true)
    {
        if (NativeFile.RemoveEmptyDirectory(directory, mayClearReadOnly)) hook?.Invoke(UpdateStep.DirectoryRemoved);
    }

}

/// <summary>The outcome of one registration step.</summary>
/// <param name="Failed">Reported as a note, never as a failure: the installation is complete
/// without it.</param>
internal sealed record RegistrationStep(string Summary, bool Failed);

/// <summary>What recovery found in the way of one release folder.</summary>
public sealed record StagingRecovery(string ReleaseId, RecoveryAction Action, string Detail, RollbackState Rollback = RollbackState.NotNeeded);

/// <summary>Everything a recovery pass found, as one answer to hand the caller.</summary>
public sealed class RecoveryReport
{
    internal RecoveryReport(IReadOnlyList<StagingRecovery> items, HelperOutcome outcome, string message)
    { Items = items; Outcome = outcome; Message = message; }

    public IReadOnlyList<StagingRecovery> Items { get; }
    public HelperOutcome Outcome { get; }
    public bool IsComplete => Outcome is HelperOutcome.Ok;
    public string Message { get; }
    /// <summary>Waiting when any rollback is still waiting, else Done when any was done.</summary>
    public RollbackState Rollback => Items.Any(i => i.Rollback is RollbackState.Waiting) ? RollbackState.Waiting
        : Items.Any(i => i.Rollback is RollbackState.Done) ? RollbackState.Done : RollbackState.NotNeeded;

    internal static RecoveryReport From(IReadOnlyList<StagingRecovery> items)
    {
        // Unrecoverable outranks pending; only the first such folder's detail reaches the message.
        if (items.Any(i => i.Action is RecoveryAction.Unrecoverable))
            return new RecoveryReport(items, HelperOutcome.IoError, "a staging folder cannot be recovered: " + items.First(i => i.Action is RecoveryAction.Unrecoverable).Detail);
        if (items.Any(i => i.Action is RecoveryAction.Pending))
            return new RecoveryReport(items, HelperOutcome.Busy, "an earlier update is not finished yet: " + items.First(i => i.Action is RecoveryAction.Pending).Detail);
        return new RecoveryReport(items, HelperOutcome.Ok, items.Count is 0 ? "nothing to recover" : string.Join("; ", items.Select(i => $"{i.ReleaseId}: {i.Action}")));
    }

    internal static RecoveryReport Failed(HelperOutcome outcome, string message) => new([], outcome, message);
}

/// <summary>What a release folder is checked for before anything in it is read.</summary>
public sealed class ReleaseCheckResult
{
    internal ReleaseCheckResult(HelperOutcome outcome, string message, ManifestVerifyStatus manifestStatus, VerifiedRelease? release)
    { Outcome = outcome; Message = message; ManifestStatus = manifestStatus; Release = release; }

    public HelperOutcome Outcome { get; }
    public bool IsValid => Outcome is HelperOutcome.Ok;
    public string Message { get; }
    public ManifestVerifyStatus ManifestStatus { get; }
    public VerifiedRelease? Release { get; }
}

/// <summary>One release a caller asks the helper to install.</summary>
public sealed class ReleaseRequest(string product, string releaseId, string? edition)
{
    public string Product { get; } = product;
    public string ReleaseId { get; } = releaseId;
    /// <summary>Null for a request with no edition, which a launcher request must be.</summary>
    public string? Edition { get; } = edition;

    public static ReleaseRequest ForCymeVo(string releaseId, string edition) => new("cymevo", releaseId, edition);
    public static ReleaseRequest ForLauncher(string releaseId) => new("launcher", releaseId, null);

    /// <returns>Why the request cannot be a job, or <c>null</c> when it can.</returns>
    public string? Problem()
    {
        // Checks run in this order and only the first problem is returned.
        if (Product is not ("cymevo" or "launcher")) return "product must be cymevo or launcher";
        if (!PayloadGrammar.IsUuid(ReleaseId)) return "release_id must be a lowercase hyphenated UUIDv7";
        if (Product == "launcher" && Edition is not null) return "a launcher release has no edition";
        if (Edition is not null && !LicenseEditions.IsKnown(Edition)) return "edition must be one of the four edition names";
        return null;
    }
}
