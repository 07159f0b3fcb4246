/*
 * Start progress of ProCapture, numbered 0 to 2 in the order None, Starting, Running.
 */
namespace Cymevo.Launcher.Startup;

public enum RunningStartState
{
    None,
    Starting,
    Running,
}
