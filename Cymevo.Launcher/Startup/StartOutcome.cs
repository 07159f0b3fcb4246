/*
 * How a start of ProCapture ended. Started is value 0, so default(StartOutcome) reads as Started.
 */
namespace Cymevo.Launcher.Startup;

public enum StartOutcome
{
    Started,
    NotStartable,
    NotAllowed,
    RecoveryDeclined,
    RecoveryFailed,
    HelperMissing,
    ProcessFailed,      // ProCapture would not start
    NeedsRepair,
    LauncherUpdateUnfinished,
    AlreadyRunning,
}
