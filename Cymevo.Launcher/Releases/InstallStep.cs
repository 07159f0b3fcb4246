namespace Cymevo.Launcher.Releases;

/// <summary>Where an install or an update is, for what the window shows (install_update.md section 5).</summary>
public enum InstallStep
{
    /// <summary>
    /// Check is zero, so a default step shows the first stage.
    /// </summary>
    Check,
    Download,
    Verify,
    Install,
    Done,
}
