namespace Cymevo.Updater;

/// <summary>
/// The kind marker of an update job.
/// </summary>
public enum UpdateJobKind
{
    /// <summary>A PRO_CAP release — update, (re)installation, or a classic replacement.</summary>
    CymeVo = 0,

    /// <summary>Launcher setup (initial install and repair).</summary>
    LauncherSetup = 1,

    /// <summary>
    /// Launcher self-update. Kept distinct from <see cref="LauncherSetup"/> as a marker —
    /// the file work is the same transaction.
    /// </summary>
    LauncherSelfUpdate = 2,
}
