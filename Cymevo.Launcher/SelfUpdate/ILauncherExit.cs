namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// How the launcher takes itself out of the way, behind an interface so the rules that use it stay
/// testable without a window.
/// </summary>
public interface ILauncherExit
{
    /// <summary>Close the main window wherever it is; harmless when it is already closed.</summary>
    void CloseWindow();

    /// <summary>Remove the tray icon before anything is replaced, so no stale icon remains.</summary>
    void RemoveIcon();

    /// <summary>Lets a second launcher owned by this OS user be told this one is still in charge.</summary>
    void ReleaseSingleInstance();

    /// <summary>Ends the process with <paramref name="exitCode"/>.</summary>
    void Exit(int exitCode);
}
