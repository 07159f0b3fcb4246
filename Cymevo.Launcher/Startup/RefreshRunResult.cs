/*
 * Result of one refresh run, where Done is value 0 and the default.
 */
namespace Cymevo.Launcher.Startup;

public enum RefreshRunResult
{
    Done,
    NotRenewed,
    Deferred,
}
