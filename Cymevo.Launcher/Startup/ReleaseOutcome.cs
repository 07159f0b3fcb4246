/*
 * How releasing an activation ended, where Released is value 0 and the default.
 */
namespace Cymevo.Launcher.Startup;

public enum ReleaseOutcome
{
    Released,
    ReleaseLimitReached,
    Problem,
    Unreachable,
    SessionEnded,
}
