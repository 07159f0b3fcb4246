/*
 * Removes the Launcher installation in stages. First it refuses while the launcher runs, lets
 * recovery finish any interrupted earlier work, and inspects the folder. Then it stages and
 * verifies the installed manifest and signature again, builds a removal plan and journals it.
 * Files are moved aside and checked, after which a commit is journaled and recovery rolls forward.
 * A failure before the plan is journaled only discards the staging folder, while a failure after
 * it rolls the journaled changes back. Every path ends in an UpdateResult from Result, with the
 * registration step reported through Registration.
 */
using System.Runtime.Versioning;

namespace Cymevo.Updater;

/// <summary>
///   Removes the Launcher. The files its verified manifest lists are removed under a journal,
///   and its registration goes.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class LauncherUninstallTransaction {
  private readonly UpdaterOptions _options;
  private readonly UpdaterSeams _seams;
  private readonly RecoveryEngine _recovery;
  private readonly ReleaseStaging _staging;

  /// <param name="options">The command line.</param>
  /// <param name="seams">The seams.</param>
  public LauncherUninstallTransaction(UpdaterOptions options, UpdaterSeams seams) {
    _options = options;
    _seams = seams;
    // One recovery engine, built from the seams for these options, serves the startup recovery,
    // the rollback, the roll-forward and every staging-folder deletion below.
    _recovery = _seams.Recovery(_options);
    _staging = new ReleaseStaging(_options, _seams.Hook);
  } // Constructor: LauncherUninstallTransaction

  /// <summary>
  ///   Removes the Launcher.
  /// </summary>
  /// <returns>What happened.</returns>
  internal UpdateResult Run() {
    Hook(UpdateStep.ApplyStarted);
    var installDirectory = _options.InstallLocations.LauncherDirectory;

    try {
      ReleaseStaging.RefuseRunningLauncher(_seams.RunningCheck, installDirectory);
    } catch (UpdateAbortException abort) {
      // Recovery has not run at this point, so no recovery report is passed.
      return Result(abort.Outcome, abort.Message + "; nothing was changed", null!);
    }

    // Interrupted earlier transactions are settled before this folder is looked at. If that is
    // incomplete, its outcome and rollback state are returned and nothing here is touched.
    var recovery = _recovery.RecoverAll();
    if (!recovery.IsComplete)
      return Result(recovery.Outcome, recovery.Message, recovery, rollback: recovery.Rollback);

    var present = InstallFolderInspector.InspectLauncher(
      installDirectory, _options.ReleaseKeys, _options.AllowTestKeys, _options.InstallLocations);
    // An absent folder still has its registration removed and counts as Ok. A refused folder, or
    // any kind other than Installed, leaves everything as it was.
    switch (present.Kind) {
      case LauncherFolderKind.Absent:
        return Registration(_recovery.RemoveLauncherRegistration(installDirectory),
          "the launcher folder does not exist, which counts as removed", HelperOutcome.Ok, recovery);
      case LauncherFolderKind.Refused:
        return Result(HelperOutcome.FolderRefused, present.Problem + "; nothing was changed",
          recovery, rollback: RollbackState.NotNeeded);
      case LauncherFolderKind.Installed:
        break;
      default:
        return Result(HelperOutcome.FolderRefused,
          "the launcher folder holds no launcher installation whose install.manifest.json verifies; " +
          "nothing was changed", recovery, rollback: RollbackState.NotNeeded);
    }

    var installed = present.Installed!;
    // The staging folder is named by the installed release id, so a staging root "C:\S" and
    // release id "r1" give "C:\S\r1".
    var staging = Path.Combine(_options.StagingRoot, installed.Manifest.ReleaseId);

    VerifiedRelease? release = null;
    UpdatePlan plan;
    try {
      // The copies of the installed manifest and signature are verified again as a launcher
      // release, so the removal plan is built only from a verified manifest.
      var verified = _staging.StageAndVerify(
        installed.ManifestBytesCopy, installed.SignatureBytesCopy,
        ReleaseRequest.ForLauncher(installed.Manifest.ReleaseId), staging);
      release = verified;
      // The check is repeated because the launcher could have been started while staging ran.
      ReleaseStaging.RefuseRunningLauncher(_seams.RunningCheck, installDirectory);
      plan = UpdatePlanner.CreateRemoval(verified, _options.HashParallelism);
      Hook(UpdateStep.PlanCreated);
    } catch (UpdateAbortException abort) {
      // No journal exists yet, so deleting the staging folder is enough. The release is still null
      // when StageAndVerify itself threw.
      return Discard(staging, abort.Outcome, abort.Message, recovery, release);
    }

    return Execute(release, plan, staging, recovery);
  } // Method: Run

  /// <summary>
  ///   Journals the plan, removes the files, and finishes the removal.
  /// </summary>
  private UpdateResult Execute(VerifiedRelease release, UpdatePlan plan, string staging,
    RecoveryReport recovery) {
    var installDirectory = release.InstallDirectory;

    JournalWriter? journal = null;
    try {
      // The journal lives inside the staging folder, so deleting that folder later removes it too.
      journal = JournalWriter.Create(Path.Combine(staging, "journal.log"));
      ReleaseStaging.RefuseRunningLauncher(_seams.RunningCheck, installDirectory);
      // The plan is journaled before any file is moved, which lets a later run roll back whatever
      // the swap did. A failure up to here changes nothing on disk.
      journal.Append(JournalCodec.PlanJson(plan));
    } catch (UpdateAbortException abort) {
      journal?.Dispose();
      return Discard(staging, abort.Outcome, abort.Message + "; nothing was changed", recovery, release);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      journal?.Dispose();
      return Discard(staging, HelperOutcome.IoError, "the plan cannot be journaled: " + ex.Message,
        recovery, release);
    }

    Hook(UpdateStep.PlanJournaled);
    using (journal) {
      try {
        // The link checks before and after the swap and the check of the parked files all run
        // before the commit. Any failure in them therefore goes to Abort and is rolled back.
        RemovalTransaction.RequireNoLinks(installDirectory);
        UpdateTransaction.Swap(plan, installDirectory, _seams.Hook);
        RemovalTransaction.RequireNoLinks(installDirectory);
        RemovalTransaction.VerifyParkedFiles(plan, installDirectory, _options.HashParallelism,
          _seams.Hook);
      } catch (Exception ex) when (ex is UpdateAbortException or IOException or
                                  UnauthorizedAccessException) {
        journal.Dispose();
        // IO errors are wrapped as an abort with IoError, so Abort receives one exception type.
        return Abort(plan, release, staging,
          ex as UpdateAbortException ?? new UpdateAbortException(HelperOutcome.IoError, ex.Message),
          recovery);
      }

      try {
        // The commit record is the point after which recovery finishes the removal instead of
        // undoing it.
        journal.Append(JournalCodec.CommitJson(plan.ReleaseId));
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        journal.Dispose();
        // When writing the commit fails, the journal on disk decides the result. If recovery
        // rolled it forward the removal counts as done, and otherwise IoError is reported with
        // recovery's rollback state.
        var located = _recovery.RecoverFolder(staging, plan.ReleaseId);
        return located.Action == RecoveryAction.RolledForward
          ? Result(HelperOutcome.Ok, "removed; recovery found the commit on disk; " + located.Detail,
              recovery, release, plan, rollback: RollbackState.NotNeeded)
          : Result(HelperOutcome.IoError, $"the commit cannot be written ({ex.Message}); recovery: " +
              located.Action, recovery, release, rollback: located.Rollback);
      }

      Hook(UpdateStep.CommitJournaled);
    }

    // The staging folder is deleted only when RollForward finished, because of the short-circuit.
    // A false from either step turns the outcome into CleanupPending.
    var finished = _recovery.RollForward(plan, release, out var registered) && _recovery.DeleteStagingFolder(staging);
    // For version "2.1" with the folder still present and cleanup finished, this gives "launcher
    // 2.1 removed; what no manifest lists stays in its folder".
    var message = "launcher " + release.Manifest.Version + " removed" +
                  (Directory.Exists(installDirectory)
                    ? "; what no manifest lists stays in its folder"
                    : string.Empty) +
                  (finished ? string.Empty : "; some leftovers are still in use, the next run removes them");
    return Registration(registered, message, finished ? HelperOutcome.Ok : HelperOutcome.CleanupPending,
      recovery, release, plan);
  } // Method: Execute

  /// <summary>
  ///   Says what the registration step did, whatever the files did.
  /// </summary>
  /// <param name="registered">The registration step.</param>
  /// <param name="message">The plain statement of the rest.</param>
  /// <param name="outcome">What the files did.</param>
  /// <param name="recovery">What recovery did at startup.</param>
  /// <param name="release">The verified release, if it was decided.</param>
  /// <param name="plan">The plan, if any.</param>
  private static UpdateResult Registration(RegistrationStep registered, string message,
    HelperOutcome outcome, RecoveryReport recovery, VerifiedRelease? release = null,
    UpdatePlan? plan = null) {
    // A failed registration step turns any file outcome into IoError. Rollback stays NotNeeded
    // because the files are already settled either way.
    if (!registered.Failed)
      return Result(outcome, message + "; launcher " + registered.Summary, recovery, release, plan,
        rollback: RollbackState.NotNeeded);
    return Result(HelperOutcome.IoError, message + "; launcher " + registered.Summary +
      "; uninstalling again repeats it", recovery, release, plan, rollback: RollbackState.NotNeeded);
  } // Method: Registration

  /// <summary>
  ///   Removes the staging folder of an update that stops before the plan is journaled.
  /// </summary>
  private UpdateResult Discard(string staging, HelperOutcome outcome, string message, RecoveryReport recovery,
    VerifiedRelease? release) {
    // A staging folder that cannot be deleted leaves the outcome unchanged and only extends the
    // message.
    if (!_recovery.DeleteStagingFolder(staging))
      message += "; the staging folder is removed on the next run";
    return Result(outcome, message, recovery, release, rollback: RollbackState.NotNeeded);
  } // Method: Discard

  /// <summary>
  ///   Puts the journaled changes back.
  /// </summary>
  private UpdateResult Abort(UpdatePlan plan, VerifiedRelease release, string staging,
    UpdateAbortException abort, RecoveryReport recovery) {
    // A rollback that ran but could not delete the staging folder falls to the later message
    // branches. The problem text wins over the plain restored note.
    var rolledBack = _recovery.RollBackIfAllowed(plan, release, 0, out var problem);
    var deleted = rolledBack && _recovery.DeleteStagingFolder(staging);
    var message = abort.Message +
      (deleted ? "; the launcher installation was restored"
               : problem != null ? "; " + problem
               : rolledBack ? "; the launcher installation was restored; the staging folder is removed on the next run"
               : "; the rollback finishes on the next run");
    // When the rollback did not run, Waiting tells the caller that the next run's recovery
    // finishes it.
    return Result(abort.Outcome, message, recovery, release,
      rollback: rolledBack ? RollbackState.Done : RollbackState.Waiting);
  } // Method: Abort

  /// <summary>
  ///   Composes the result of this update's own work.
  /// </summary>
  private static UpdateResult Result(HelperOutcome outcome, string message, RecoveryReport recovery,
    VerifiedRelease? release = null, UpdatePlan? plan = null,
    RollbackState rollback = RollbackState.NotNeeded) {
    // The install directory, version and delete count come from the release and plan when given,
    // or else null and 0.
    return new UpdateResult(outcome, message, recovery, release?.InstallDirectory, 0,
      plan?.DeleteCount ?? 0, release?.Manifest.Version, rollback);
  } // Method: Result

  /// <summary>
  ///   Reports a step to the hook, if there is one.
  /// </summary>
  private void Hook(UpdateStep step) => _seams.Hook?.Invoke(step);
} // Class: LauncherUninstallTransaction
