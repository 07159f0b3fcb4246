namespace Cymevo.Launcher.Startup;

/// <summary>
/// What one license says about this PC (api.md section 5.1). Grounded in the PC's own check-in
/// file and the server's answer — never inferred from a release.
/// </summary>
public enum ThisPcStatus
{
    /// <summary>
    /// NotActivated is zero, so a default status never claims this PC is active.
    /// </summary>
    NotActivated,
    Active,
    ActiveOffline,
    CheckInPassed,
    Released,
    Revoked,
    Expired,
    FingerprintMismatch,
    ActivationUnknown,
    NoReleaseCovered,
    RateLimited,
    Refused,
}
