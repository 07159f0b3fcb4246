namespace Cymevo.Launcher.Startup;

/// <summary>Where the launcher's start-up left the account.</summary>
public enum StartupKind
{
    /// <summary>
    /// SignedOut is zero, the state a default StartupKind takes.
    /// </summary>
    SignedOut,
    SessionEnded,
    LauncherOutdated,
    AccountNotActive,
    Ready
}
