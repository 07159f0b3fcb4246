namespace Cymevo.Updater;

/// <summary>
/// How recovery ended for one staging folder.
/// </summary>
public enum RecoveryAction
{
    /// <summary>Nothing had been changed; the staging folder was discarded.</summary>
    Discarded,

    /// <summary>The previous state was restored from the journal.</summary>
    RolledBack,

    /// <summary>A committed journal was completed; then cleanup.</summary>
    RolledForward,

    /// <summary>Obstructed or in use — the next run tries again.</summary>
    Pending,

    /// <summary>No decision can be made.</summary>
    Unrecoverable,
}
