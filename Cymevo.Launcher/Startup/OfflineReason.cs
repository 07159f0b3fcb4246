/*
 * Why the launcher works offline, where None is value 0 and the default.
 */
namespace Cymevo.Launcher.Startup;

public enum OfflineReason
{
    None,
    ServerUnavailable,
    RateLimited,
    Problem,
}
