/*
 * Internal twin of CodeRequestOutcome, matching it member for member and value for value.
 */
namespace Cymevo.Launcher.Session;

internal enum DeviceRequestStatus
{
    Ok,
    RateLimited,
    Unreachable,
    Failed,
}
