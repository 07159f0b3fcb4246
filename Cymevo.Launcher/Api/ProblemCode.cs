/*
 * Lists the problem kinds the launcher can tell apart in a server failure answer, one member for
 * each stable code.
 */
namespace Cymevo.Launcher.Api;

/// <summary>The closed list of stable problem codes this launcher handles (api-freeze.md).</summary>
public enum ProblemCode
{
    /// <summary>
    /// Unknown is value 0 and therefore default(ProblemCode), which is what an unset field holds.
    /// </summary>
    Unknown,
    InvalidRequest,
    InvalidToken,
    InsufficientScope,
    Forbidden,
    LicenseRevoked,
    LicenseExpired,
    ReleaseNotAllowed,
    LicenseNotFound,
    ActivationNotFound,
    ReleaseNotFound,
    PcLimitReached,
    FingerprintMismatch,
    ReleaseLimitReached,
    IdempotencyKeyReused,
    NoReleaseCovered,
    ActivationReleased,
    FingerprintInvalid,
    FingerprintIncomplete,
    ObjectNotInRelease,
    LauncherOutdated,
    RateLimited,
    SigningUnavailable,
    StorageUnavailable,
    PayloadTooLarge,
    InternalError,
}
