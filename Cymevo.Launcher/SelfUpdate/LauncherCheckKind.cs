namespace Cymevo.Launcher.SelfUpdate;

/// <summary>What came of asking the server whether this is the newest launcher (launcher_update.md section 2.1).</summary>
public enum LauncherCheckKind
{
    /// <summary>
    /// NotChecked is zero, the value before any server answer is read.
    /// </summary>
    NotChecked,
    NoRelease,
    Unavailable,
    Refused,
    NotNewer,
    NeedsNewerLauncher,
    Offered,
}
