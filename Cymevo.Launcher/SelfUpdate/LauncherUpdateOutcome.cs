/*
 * Ends of a launcher self-update attempt. HandedOver is value 0 and so
 * default(LauncherUpdateOutcome) too.
 */
namespace Cymevo.Launcher.SelfUpdate;

public enum LauncherUpdateOutcome
{
    HandedOver,
    NothingToUpdate,
    NothingToFinish,
    CannotUpdateItself,
    InBackground,
    WaitForCymeVo,
    UpdateRunning,
    UnfinishedUpdate,
    LauncherRunning,
    Declined,
    HelperMissing,
    HelperFailed,
    DownloadFailed,
}
