/*
 * Removes an older CymeVo installation named by a removal job, with the newly installed release as
 * the reference. RunCore stages and verifies the named release, then refuses unless it is another
 * year's installation folder below the CymeVo root, no program runs from it and it holds exactly
 * the verified manifest files. It then builds a removal plan. Execute journals the plan, swaps the
 * files, verifies what was parked, journals the commit and rolls forward through the shared
 * RecoveryEngine. Failures before the journal discard the staging folder, failures before the
 * commit roll back, and a failed commit write or unexpected exception is settled through the
 * journal.
 */
namespace Cymevo.Updater;

using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Cymevo.Licensing;

// The removal of an older installation as a journaled swap: every refusal before the swap leaves the
// files untouched and discards the staging folder; a cut after it starts restores the parked files.
[SupportedOSPlatform("windows")]
internal sealed class RemovalTransaction
{
    private readonly UpdaterOptions options;
    private readonly IRunningInstallationCheck runningCheck;
    private readonly Action<UpdateStep>? hook;
    /// <summary>
    /// One recovery engine serves every exit path: Discard, Abort, Resolve, Settle and Gone all
    /// delete or recover the staging folder through it. It is built with no launcher registrations.
    /// </summary>
    private readonly RecoveryEngine _recovery;
    /// <summary>
    /// Shares the same options and hook, so staging steps report through the same callback as the
    /// removal steps.
    /// </summary>
    private readonly ReleaseStaging _staging;

    public RemovalTransaction(UpdaterOptions options, IRunningInstallationCheck runningCheck, Action<UpdateStep>? hook,
                              IClassicRegistration registration)
    {
        this.options = options;
        this.runningCheck = runningCheck;
        this.hook = hook;
        this._recovery = new RecoveryEngine(options, hook, registration, runningCheck, LauncherRegistrations.None);
        this._staging = new ReleaseStaging(options, hook);
    }

    /// <summary>
    /// The staging folder is StagingRoot combined with the release id. A later run for the same id
    /// therefore lands in the same folder, and the recovery engine can find its journal there.
    /// </summary>
    internal RemovalResult Run(InstallationRemoval removal, VerifiedRelease installed)
    {
        Hook(UpdateStep.RemovalStarted);
        string release_id = removal.ReleaseId;
        string staging = Path.Combine(this.options.StagingRoot, release_id);
        try
        {
            return this.RunCore(removal, installed, staging);
        }
        catch (StepHookException)
        {
            // A StepHookException from a step hook is rethrown before the general catch. It is
            // never turned into a settled result, so the staging folder stays as that step left
            // it.
            throw;
        }
        catch (Exception exception)
        {
            // Whatever was thrown, the staging folder is resolved before the helper answers.
            return this.Settle(release_id, staging, "unexpected " + exception.GetType().FullName);
        }
    }

    private RemovalResult RunCore(InstallationRemoval removal, VerifiedRelease installed, string staging)
    {
        string release_id = removal.ReleaseId;
        string? read_problem = removal.ReadProblem;
        if (read_problem != null)
        {
            // Without a readable manifest and signature there is nothing to remove, and nothing was
            // staged yet.
            return Kept(release_id, HelperOutcome.BadJob, read_problem + "; nothing was changed", null);
        }
        // Only an installed CymeVo release with edition and year removes installations.
        if (installed.Manifest.Product != "cymevo"
            || installed.Manifest.Edition is null || installed.Manifest.Year is null)
        {
            return Kept(release_id, HelperOutcome.BadManifest,
                        "only an applied CymeVo release removes installations; nothing was changed", null);
        }
        // Stays null until StageAndVerify returns, so a staging or verification refusal reports no
        // install directory through Discard.
        VerifiedRelease? staged = null;
        VerifiedRelease old;
        UpdatePlan plan;
        try
        {
            // The named release must be CymeVo of the edition of the installed release.
            ReleaseRequest request = ReleaseRequest.ForCymeVo(release_id, installed.Manifest.Edition);
            // Throws UpdateAbortException for oversized input, write failures, a reparse-point
            // staging folder, a failed verification or a different volume. The catch below turns
            // any of them into a discarded staging folder.
            old = this._staging.StageAndVerify(removal.ManifestBytes, removal.SignatureFileBytes, request, staging);
            staged = old;
            RequireAnotherYearBelowTheRoot(old, installed);
            RequireNoLinkAbove(old.InstallDirectory, "; nothing was changed");

            // Checked before the running-process and folder checks: an installation that is
            // already gone returns through Gone without building a plan.
            string? gone = InstallFolderInspector.GoneReason(
                old.InstallDirectory, old.Manifest.Files.Select(static f => f.Path), ClassicProduct.For(old.Manifest), InstallFolderInspector.MaxEntries);
            if (gone != null)
            {
                return this.Gone(release_id, staging, old, gone);
            }
            // No program may run from the installation folder.
            ReleaseStaging.RefuseRunningInstallation(this.runningCheck, old.InstallDirectory);
            RequireExactlyThatInstallation(old);

            plan = UpdatePlanner.CreateRemoval(old, this.options.HashParallelism);
            Hook(UpdateStep.PlanCreated);
        }
        catch (UpdateAbortException abort)
        {
            return this.Discard(release_id, staging, abort.Outcome, abort.Message, staged);
        }
        // Runs outside the try, because Execute handles its own aborts with rollback or journal
        // recovery rather than a plain discard.
        return this.Execute(old, plan, staging);
    }

    // The named installation must be of another year and live below the CymeVo root.
    private void RequireAnotherYearBelowTheRoot(VerifiedRelease old, VerifiedRelease installed)
    {
        if (old.Manifest.Year == installed.Manifest.Year)
        {
            throw new UpdateAbortException(HelperOutcome.BadManifest,
                $"the named installation is of {old.Manifest.Year}, the year just installed; nothing was changed");
        }
        string directory = old.InstallDirectory;
        string? parent = Path.GetDirectoryName(directory);
        // The folder must sit exactly two levels below the root. For root C:\R, the folder
        // C:\R\a\b passes because its parent's parent is C:\R, while C:\R\b fails. The folder also
        // must not be the one just installed. Comparisons ignore case.
        if (parent == null
            || !string.Equals(Path.GetDirectoryName(parent), this.options.InstallLocations.CymeVoRoot, StringComparison.OrdinalIgnoreCase)
            || string.Equals(directory, installed.InstallDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateAbortException(HelperOutcome.BadManifest,
                "the folder of the named installation is not an installation folder below the CymeVo root; nothing was changed");
        }
    }

    // The installation folder must be online and hold exactly the verified manifest and signature files.
    private static void RequireExactlyThatInstallation(VerifiedRelease old)
    {
        string directory = old.InstallDirectory;
        // Anything but Online is refused with the inspector's own problem text.
        InstallFolderState state = InstallFolderInspector.InspectInstallation(directory, InstallFolderInspector.MaxEntries);
        if (state.Kind != InstallFolderKind.Online)
        {
            throw new UpdateAbortException(HelperOutcome.FolderRefused, state.Problem + "; nothing was changed");
        }
        // The caps match the limits applied when staging, 4194304 bytes for the manifest and 16384
        // for the signature file.
        RequireCopy(directory, "install.manifest.json", old.ManifestBytesCopy, 4194304);
        RequireCopy(directory, "install.manifest.sig.json", old.SignatureBytesCopy, 16384);
    }

    // Neither the parent of the installation folder nor the CymeVo root may be a link.
    private void RequireNoLinkAbove(string directory, string after = "")
    {
        // Checks both the installation folder's direct parent and the CymeVo root. The optional
        // suffix lets the pre-swap call add "nothing was changed", which the post-swap call in
        // VerifySwap omits.
        string?[] above = [Path.GetDirectoryName(directory), options.InstallLocations.CymeVoRoot];
        foreach (string? folder in above)
        {
            if (InstallFolderInspector.IsLink(folder))
            {
                throw new UpdateAbortException(HelperOutcome.FolderRefused,
                    $"'{Path.GetFileName(folder)}' above the folder of the named installation is a junction, symbolic link or other reparse point" + after);
            }
        }
    }

    private static void RequireCopy(string directory, string name, byte[] verified, int maxBytes)
    {
        // On failure the Win32 error code decides the outcome.
        byte[]? file = NativeFile.ReadPlainFile(Path.Combine(directory, name), maxBytes, out string problem, out int error);
        if (file == null)
        {
            // A file open elsewhere gives CymevoRunning rather than FolderRefused.
            throw Win32Errors.IsOpenElsewhere(error)
                ? new UpdateAbortException(HelperOutcome.CymevoRunning, $"'{name}' is open in another program ({Win32Errors.Describe(error)})")
                : new UpdateAbortException(HelperOutcome.FolderRefused, $"'{name}' of the named installation {problem}; nothing was changed");
        }
        // A byte-for-byte comparison, so a folder holding another release's manifest, or a
        // re-encoded copy, is refused.
        if (!file.AsSpan().SequenceEqual(verified))
        {
            throw new UpdateAbortException(HelperOutcome.FolderRefused,
                $"'{name}' in the folder is not the named installation's; nothing was changed");
        }
    }

    private RemovalResult Execute(VerifiedRelease old, UpdatePlan plan, string staging)
    {
        string directory = old.InstallDirectory;
        string releaseId = plan.ReleaseId;
        // Declared outside the try so the catch can dispose a writer created before Append failed.
        JournalWriter? journal = null;
        try
        {
            // A fresh journal in the staging folder.
            journal = JournalWriter.Create(Path.Combine(staging, "journal.log"));
            // The plan is written before any file moves, so a cut from here on leaves a journal
            // that recovery can read.
            journal.Append(JournalCodec.PlanJson(plan));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            journal?.Dispose();
            // Nothing has moved yet, so the staging folder is simply discarded.
            return this.Discard(releaseId, staging, HelperOutcome.IoError, "the plan cannot be journaled: " + exception.Message, old);
        }
        Hook(UpdateStep.PlanJournaled);

        using (journal)
        {
            try
            {
                // No links in the folder before the swap; the parked files are verified after it.
                RequireNoLinks(directory);
                // VerifySwap then expects each planned file at its path plus ".pcupd-bak", with
                // the old hash the plan recorded.
                UpdateTransaction.Swap(plan, directory, hook);
                this.VerifySwap(plan, directory);
            }
            catch (Exception exception) when (exception is UpdateAbortException or IOException or UnauthorizedAccessException)
            {
                // The journal is closed before Abort, so rollback and staging-folder deletion do
                // not meet an open journal file.
                journal.Dispose();
                // The commit is not journaled yet, so the swap is rolled back.
                return this.Abort(plan, old, staging, exception as UpdateAbortException
                                                       ?? new UpdateAbortException(HelperOutcome.IoError, exception.Message));
            }

            try
            {
                // Once this record is in the journal, recovery treats the removal as committed and
                // finishes it rather than rolling back.
                journal.Append(JournalCodec.CommitJson(releaseId));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                journal.Dispose();
                // It is unknown whether the commit reached the disk, so the journal itself decides
                // the outcome in Resolve.
                return this.Resolve(releaseId, staging, old, plan,
                                    "the commit cannot be written (" + exception.Message + ")");
            }
            Hook(UpdateStep.CommitJournaled);
        }

        // The && short-circuits: the staging folder is deleted only after a successful
        // roll-forward. Either failure yields CleanupPending instead of Ok.
        bool staging_deleted = _recovery.RollForward(plan, old, out _)
                               && this._recovery.DeleteStagingFolder(staging);
        // What no manifest lists stays in the installation folder.
        string leftovers = Directory.Exists(directory) ? "; what no manifest lists stays in its folder" : string.Empty;
        return staging_deleted
            ? Removed(HelperOutcome.Ok, "installation " + old.Manifest.Version + " removed" + leftovers, old, plan)
            : Removed(HelperOutcome.CleanupPending, "installation " + old.Manifest.Version + " removed; some leftovers are still in use, the next run removes them" + leftovers,
                      old, plan);
    }

    // Links inside the installation folder refuse the removal before any file moves.
    internal static void RequireNoLinks(string directory)
    {
        // Scans at most MaxEntries entries, like the other inspector calls.
        string? problem = InstallFolderInspector.LinkProblem(directory, InstallFolderInspector.MaxEntries);
        if (problem != null)
        {
            throw new UpdateAbortException(HelperOutcome.FolderRefused, problem);
        }
    }

    /// <summary>
    /// After the swap, links above and inside the folder are checked again before the parked files
    /// are hashed. Any failure throws into Execute's rollback path.
    /// </summary>
    private void VerifySwap(UpdatePlan plan, string directory)
    {
        RequireNoLinkAbove(directory);
        RequireNoLinks(directory);
        VerifyParkedFiles(plan, directory, this.options.HashParallelism, this.hook);
    }

    // Each parked file must be the version the plan recorded.
    internal static void VerifyParkedFiles(UpdatePlan plan, string directory, int parallelism, Action<UpdateStep>? hook)
    {
        // Each parallel iteration writes only its own index, so the array needs no locking.
        bool[] mismatched = new bool[plan.Entries.Count];
        try
        {
            // Math.Max turns a parallelism of zero or below into 1.
            Parallel.For(0, plan.Entries.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism) }, i =>
            {
                PlanEntry entry = plan.Entries[i];
                try
                {
                    // A read error counts as a mismatch instead of ending the loop.
                    mismatched[i] = !FileHasher.PlainFileMatches(PlanPaths.Full(directory, entry.Path) + ".pcupd-bak", entry.Old!.Value);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    mismatched[i] = true;
                }
            });
        }
        catch (AggregateException aggregate) { ExceptionDispatchInfo.Throw(UpdateAbortException.Unwrap(aggregate)); }
        // The first mismatch reported is the lowest index. If entries 2 and 5 differ, the message
        // says 2 files, first the path of entry 2.
        int mismatches = mismatched.Count(static m => m);
        if (mismatches > 0)
        {
            string first = plan.Entries[Array.IndexOf(mismatched, true)].Path;
            throw new UpdateAbortException(HelperOutcome.VerifyFailed,
                $"{mismatches} parked file(s) are not the versions the plan recorded, first '{first}'");
        }
        // Reported only after every parked file matched.
        hook?.Invoke(UpdateStep.RemovalVerified);
    }

    private RemovalResult Discard(string releaseId, string staging, HelperOutcome outcome, string message, VerifiedRelease? old)
    {
        // A failed deletion keeps the outcome and only extends the message, leaving the folder for
        // the next run.
        if (!_recovery.DeleteStagingFolder(staging))
        {
            message += "; its staging folder is removed on the next run";
        }
        return Kept(releaseId, outcome, message, old);
    }

    // Undoes the swap of a cut removal.
    private RemovalResult Abort(UpdatePlan plan, VerifiedRelease old, string staging, UpdateAbortException abort)
    {
        bool rolledBack = this._recovery.Rollback(plan, old.InstallDirectory, 0);
        // The staging folder is deleted only after a successful rollback. A rollback that succeeds
        // but cannot delete the folder gives the middle message, and a failed rollback gives the
        // last.
        bool restored = rolledBack && _recovery.DeleteStagingFolder(staging);
        string message = abort.Message + (restored ? "; the installation was restored"
            : rolledBack ? "; the installation was restored; its staging folder is removed on the next run"
            : "; the rollback finishes on the next run");
        return Kept(plan.ReleaseId, abort.Outcome, message, old);
    }

    // Resolves the staging folder through its journal: a rolled-forward removal is done, a committed one
    // is finished on the next run, anything else is kept.
    internal RemovalResult Resolve(string releaseId, string staging, VerifiedRelease? old, UpdatePlan? plan, string what)
    {
        // A roll-forward found here means the commit was on disk after all, so the removal counts
        // as done.
        StagingRecovery restored = this._recovery.RecoverFolder(staging, releaseId);
        if (restored.Action == RecoveryAction.RolledForward)
        {
            return new RemovalResult(releaseId, HelperOutcome.Ok,
                what + "; recovery found the commit and finished the removal", old?.InstallDirectory, plan?.DeleteCount ?? 0);
        }
        // A committed but unfinished journal is CleanupPending, not a failure, because the next
        // run rolls it forward.
        if (this._recovery.IsCommitted(staging))
        {
            return new RemovalResult(releaseId, HelperOutcome.CleanupPending,
                what + "; the removal is committed (" + restored.Detail + "), the next run finishes it",
                old?.InstallDirectory, plan?.DeleteCount ?? 0);
        }
        // Anything else keeps the installation and names the recovery action in the message.
        return Kept(releaseId, HelperOutcome.IoError, what + "; recovery: " + restored.Action.ToString(), old);
    }

    // Settles the staging folder after an unexpected failure: a missing or linked staging folder is only
    // deleted, any other is resolved through its journal.
    private RemovalResult Settle(string releaseId, string staging, string what)
    {
        try
        {
            // A staging folder that is a link or does not exist has no journal to resolve, so it
            // is only deleted.
            if (InstallFolderInspector.IsLink(staging) || !Directory.Exists(staging))
            {
                _recovery.DeleteStagingFolder(staging);
                return Kept(releaseId, HelperOutcome.IoError, what + "; nothing was changed", null);
            }
            return this.Resolve(releaseId, staging, null, null, what);
        }
        catch (StepHookException)
        {
            // Hook exceptions pass through here as they do in Run.
            throw;
        }
        catch (Exception exception)
        {
            // Even a failure of recovery itself yields a result instead of an exception.
            return Kept(releaseId, HelperOutcome.IoError,
                what + "; recovery failed with " + exception.GetType().FullName + ", the next run finishes it", null);
        }
    }

    // The installation is already gone: nothing is removed.
    private RemovalResult Gone(string releaseId, string staging, VerifiedRelease old, string reason)
    {
        // The outcome depends only on deleting the staging folder. The delete count is 0 because
        // no file was planned or moved.
        bool deleted = this._recovery.DeleteStagingFolder(staging);
        string note = $"installation {old.Manifest.Version} is already gone: {reason}; nothing was changed";
        return new RemovalResult(releaseId, deleted ? HelperOutcome.Ok : HelperOutcome.CleanupPending,
                                 deleted ? note : note + "; its staging folder is removed on the next run", old.InstallDirectory, 0);
    }

    /// <summary>
    /// Every kept result reports a delete count of 0, and an install directory only when a verified
    /// release is known.
    /// </summary>
    private static RemovalResult Kept(string releaseId, HelperOutcome outcome, string message, VerifiedRelease? old) =>
        new(releaseId, outcome, message, old?.InstallDirectory, 0);

    /// <summary>
    /// Reports the plan's DeleteCount for both Ok and CleanupPending.
    /// </summary>
    private static RemovalResult Removed(HelperOutcome outcome, string message, VerifiedRelease old, UpdatePlan plan) =>
        new(plan.ReleaseId, outcome, message, old.InstallDirectory, plan.DeleteCount);

    private void Hook(UpdateStep step) => this.hook?.Invoke(step);
}
