namespace Cymevo.Launcher.Releases;

/// <summary>How an install of a chosen release on a licensed PC may go (install_update.md section 7, Choices 4 and 7).</summary>
public enum InstallMode
{
    /// <summary>
    /// Install is zero, the mode a default InstallMode takes.
    /// </summary>
    Install,
    Update,
    Repair,
}
