namespace Cymevo.Launcher.Installs;

/// <summary>
/// How starting ProCapture on a license on this device may go forward, without looking at the
/// license server (install_update.md 4.1, 4.2).
/// </summary>
public enum StartVerdict
{
    /// <summary>
    /// Start is zero, so an unset verdict reads as permission to start.
    /// </summary>
    Start,
    RecoverFirst,
    UpdateRunning,
    NoLicenseFile,
    CheckInPassed,
    NotInstalled,
    NotInstalledByLauncher,
    NotCovered,
}
