namespace Cymevo.Updater;

/// <summary>
/// How the replay of a failed job ended: complete or not at all.
/// </summary>
public enum RollbackState
{
    /// <summary>
    /// No rollback ran: nothing was journaled, or the job committed.
    /// </summary>
    NotNeeded,

    /// <summary>The original state is restored.</summary>
    Done,

    /// <summary>Obstructed or damaged — the next run continues.</summary>
    Waiting,
}
