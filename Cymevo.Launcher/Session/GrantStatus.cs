/*
 * Device grant answers, including the OAuth device-flow authorization_pending and slow_down
 * errors.
 */
namespace Cymevo.Launcher.Session;

internal enum GrantStatus
{
    Ok,
    AuthorizationPending,
    SlowDown,
    AccessDenied,
    ExpiredToken,
    InvalidGrant,
    Failed,
    RateLimited,
    Unreachable,
    ServerError,
}
