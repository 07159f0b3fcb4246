namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// Normal is zero, the default. Only AfterSelfUpdate hands over the lock without asking whether a
/// launcher is running. Probe still takes the lock but shows nothing, makes no network request and
/// touches no license or session file.
/// </summary>
public enum LauncherStartMode
{
    /// <summary>Started by hand or from the tray.</summary>
    Normal,
    /// <summary>Started at login; asks nothing at the keyboard and shows nothing until a license matters.</summary>
    Background,
    /// <summary>
    /// Started as the helper of an update the launcher itself offered (launcher_update.md 2.4).
    /// Everything a normal start does runs, and the window comes to the front straight away; the only
    /// difference is that the single-instance lock is handed over without asking whether a launcher
    /// is still running, because the one that was is the one that started this helper and is going.
    /// Never used for the background start or the recovery start.
    /// </summary>
    AfterSelfUpdate,
    /// <summary>
    /// Started by the platform updater to find out whether a freshly downloaded launcher still
    /// contains the protocol it was built with and still starts (platform_update.md sections 5.3,
    /// 5.4). The single-instance lock is still required — the updater first shuts every other
    /// launcher down with --quit — but the launcher shows nothing, makes no network request and
    /// touches no license or session file: a probe copy must not disturb the one that is running.
    /// </summary>
    Probe,
}
