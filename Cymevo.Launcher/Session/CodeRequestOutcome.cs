/*
 * Public result of asking for a sign-in code, with the same members as DeviceRequestStatus.
 */
namespace Cymevo.Launcher.Session;

public enum CodeRequestOutcome
{
    Ok,
    RateLimited,
    Unreachable,
    Failed,
}
