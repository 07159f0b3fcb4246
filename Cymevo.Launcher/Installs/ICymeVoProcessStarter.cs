namespace Cymevo.Launcher.Installs;

/// <summary>Starts ProCapture under this process (install_update.md section 4.1).</summary>
public interface ICymeVoProcessStarter
{
    /// <summary>
    /// The returned handle is how the caller waits for exit and for the window.
    /// </summary>
    IRunningCymeVo Start(InstalledCymeVo install, string licenseId);
}
