namespace Cymevo.Launcher.SelfUpdate;

public enum LauncherUpdateWait
{
    /// <summary>
    /// None is zero, so a default value means there is no wait.
    /// </summary>
    None,
    Background,
    UnfinishedUpdate,
    CymeVoRunning,
    UpdateRunning,
    /// <summary>Waiting out a transient network problem before trying again.</summary>
    NotAvailableNow,
}
