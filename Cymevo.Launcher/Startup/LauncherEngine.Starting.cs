using Cymevo.Launcher.Installs;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// The start checks' inputs: the one decider, fed the licence file, the clock and this PC's
/// actual year folders and helper state - nothing read from memory.
/// </summary>
public sealed partial class LauncherEngine
{
    /// <summary>
    /// Every input is read at call time, so a recovery or install since the last snapshot is seen.
    /// </summary>
    private StartDecision Decide(string licenseId, string edition, bool journalKnownClear)
    {
        var file = _store.ReadFor(licenseId);
        var installs = _env.Installs.Scan();
        var running = _env.Helper.IsMutexHeld();
        // When journalKnownClear is true the journal is not read and counts as absent.
        var journal = !journalKnownClear && _env.Helper.HasJournal();
        return StartDecider.Decide(file, edition, _time.GetUtcNow(), installs, running, journal);
    }
}
