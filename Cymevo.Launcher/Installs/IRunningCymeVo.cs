namespace Cymevo.Launcher.Installs;

/// <summary>
/// A ProCapture process started by this launcher, seen from the launcher. Behind an interface so
/// the starting rules can be tested without starting a real process.
/// </summary>
public interface IRunningCymeVo
{
    /// <summary>Null until the process has exited.</summary>
    Task<int?> WaitForExitAsync();
    /// <summary>The process's main window has appeared (platform_update.md 3.1); never completes if it never does.</summary>
    Task WindowShown { get; }
}
