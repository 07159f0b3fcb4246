using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.SelfUpdate;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// The Start button's full path: re-check, quick-check the install, launch it, and keep
/// watching until it ends.
/// </summary>
public sealed partial class LauncherEngine
{
    /// <returns>Starts CymeVo.</returns>
    public async Task<StartResult> StartCymeVoAsync(string licenseId, CancellationToken cancellationToken)
    {
        var card = _snapshot?.Licenses.FirstOrDefault(c => c.LicenseId == licenseId);
        // Checked against the snapshot's card state; the file itself is read afresh in Decide.
        if (card == null || !LicenseView.RunsOnStoredFile(card.ThisPc))
        {
            return new StartResult(StartOutcome.NotAllowed, StartVerdict.NoLicenseFile, null);
        }

        if (_launcherUpdate.LookForUnfinishedUpdate())
        {
            // An unfinished launcher update is handled before anything starts.
            return new StartResult(StartOutcome.LauncherUpdateUnfinished, StartVerdict.RecoverFirst, null);
        }

        // First pass asks the helper for a journal; after a successful recovery the second pass
        // skips that check.
        var decision = Decide(licenseId, card.Edition, journalKnownClear: false);
        bool recovered = false;
        if (decision.Verdict == StartVerdict.RecoverFirst)
        {
            _log.Write(LauncherLogLevel.Warning, "start: a journal lies under the staging root; running the helper's recovery first");
            var recovery = await _env.HelperRunner.RecoverAsync(cancellationToken).ConfigureAwait(false);
            _log.Write(LauncherLogLevel.Information,
                "start: recovery " + recovery.Outcome + " exit=" + (recovery.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"));
            // Any outcome not listed here means recovery succeeded, and the start goes on.
            switch (recovery.Outcome)
            {
                case RecoveryRunOutcome.Declined:
                    return new StartResult(StartOutcome.RecoveryDeclined, decision.Verdict, decision.Install);
                case RecoveryRunOutcome.HelperMissing:
                    // A publish that ships no helper: the journal stays until something can clear it.
                    return new StartResult(StartOutcome.HelperMissing, decision.Verdict, decision.Install);
                case RecoveryRunOutcome.Failed:
                    return new StartResult(StartOutcome.RecoveryFailed, decision.Verdict, decision.Install,
                        recovery.ExitCode);
            }

            recovered = true;
            decision = Decide(licenseId, card.Edition, journalKnownClear: true);
        }

        if (!decision.CanStart)
        {
            _log.Write(LauncherLogLevel.Information, "start: not startable, " + decision.Verdict);
            return new StartResult(StartOutcome.NotStartable, decision.Verdict, decision.Install, null, recovered);
        }

        // Early answer without launching. The same check is repeated under the lock just before
        // launch.
        if (StartStateOf(decision.Install!.Directory) != RunningStartState.None)
        {
            // This install was already started by this launcher and is still running.
            _log.Write(LauncherLogLevel.Information, "start: CymeVo " + decision.Install.Version + " is already running");
            return new StartResult(StartOutcome.AlreadyRunning, decision.Verdict, decision.Install, null, recovered);
        }

        var install = decision.Install;
        // Runs before the lock, so a failed check never registers a record.
        var quickCheck = QuickCheck.Run(install);
        if (!quickCheck.Passed)
        {
            _log.Write(LauncherLogLevel.Warning,
                $"start: quick check failed, {quickCheck.Missing} missing and {quickCheck.WrongSize} of the wrong size; Repair is offered");
            return new StartResult(StartOutcome.NeedsRepair, decision.Verdict, install, null, recovered) { QuickCheck = quickCheck };
        }

        // Taken before launch and handed to the status file read after an exit with code 3.
        var startedAt = _time.GetUtcNow();
        IRunningCymeVo? running = null;
        RunningRecord? record = null;
        var alreadyRunning = false;
        lock (_runGate)
        {
            // The launch and the registration are one step with the next start's duplicate check, so a
            // second press while this one is in flight sees it, and a failed launch is never registered.
            if (_runningProCaps.ContainsKey(install.Directory))
            {
                alreadyRunning = true;
            }
            else
            {
                // Start runs inside the lock, so a second press blocks until this launch is
                // registered or has failed.
                running = _env.Starter.Start(install, licenseId);
                if (running != null)
                {
                    record = new RunningRecord();
                    _runningProCaps[install.Directory] = record;
                }
            }
        }

        if (alreadyRunning)
        {
            _log.Write(LauncherLogLevel.Information, "start: CymeVo " + install.Version + " is already running");
            return new StartResult(StartOutcome.AlreadyRunning, decision.Verdict, install, null, recovered);
        }

        _log.Write(running == null ? LauncherLogLevel.Warning : LauncherLogLevel.Information,
            "start: CymeVo " + install.Version + (running == null ? " could not be started" : " started"));
        if (running == null)
        {
            return new StartResult(StartOutcome.ProcessFailed, decision.Verdict, install, null, recovered) { QuickCheck = quickCheck };
        }

        // The launcher stays running while CymeVo does: watched until the process actually ends.
        LauncherUpdate.CymeVoStarted();
        StartStatesChanged?.Invoke();
        // Not awaited: the start returns at once while the watch runs until the process exits.
        WatchAsync(running, record!, licenseId, install, startedAt);
        return new StartResult(StartOutcome.Started, decision.Verdict, install, null, recovered)
        { QuickCheck = quickCheck };
    }

    /// <summary>
    /// Until the CymeVo ends: the window wait, the exit, and the record the idle control reads.
    /// </summary>
    private async Task WatchAsync(IRunningCymeVo running, RunningRecord record, string licenseId,
        InstalledCymeVo install, DateTimeOffset startedAt)
    {
        int? exitCode = null;
        var beforeWindow = false;
        try
        {
            // Taken before the race, so an exit during the window wait is not missed.
            var exited = running.WaitForExitAsync();
            // Cancelled once the race ends, so the delay's timer does not outlive it.
            using var cancel = new CancellationTokenSource();
            // The window showing ends the wait, and so does the wait running out or the exit.
            await Task.WhenAny(
                _env.CymeVoWindowWait == System.Threading.Timeout.InfiniteTimeSpan
                    ? running.WindowShown
                    : Task.WhenAny(running.WindowShown, Task.Delay(_env.CymeVoWindowWait, _time, cancel.Token)),
                exited).ConfigureAwait(false);
            cancel.Cancel();
            // State stays Starting only when the exit won the race.
            if (!exited.IsCompleted)
            {
                // Past the wait while still running: the idle control now shows it running.
                lock (_runGate)
                {
                    record.State = RunningStartState.Running;
                }

                StartStatesChanged?.Invoke();
            }

            exitCode = await exited.ConfigureAwait(false);
            lock (_runGate)
            {
                // True when the process ended before its window showed and before the wait ran
                // out.
                beforeWindow = record.State == RunningStartState.Starting;
            }
        }
        finally
        {
            lock (_runGate)
            {
                // In the finally block, so the record is removed even if the wait throws. The same
                // install can then be started again.
                _runningProCaps.Remove(install.Directory);
            }

            LauncherUpdate.CymeVoEnded();
            StartStatesChanged?.Invoke();
        }

        _log.Write(LauncherLogLevel.Information, "CymeVo ended, exit=" + (exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"));
        // Exit codes 0 and 3 are not early ends: 0 is a normal exit, and 3 gets its own event
        // below.
        if (beforeWindow && exitCode is { } code && code is not (0 or 3))
        {
            EndedBeforeWindow?.Invoke(new CymeVoEndedEarly(licenseId, install, code));
        }

        if (exitCode != 3)
        {
            return;
        }

        // Read once here and handed on with the event.
        var report = LicenseStatusFile.Read(_env.LicenseStatusPath, startedAt);
        _log.Write(LauncherLogLevel.Notice, "CymeVo stopped at its license check: " + report);
        CymeVoStopped?.Invoke(new CymeVoStop(licenseId, install, report));
    }
}
