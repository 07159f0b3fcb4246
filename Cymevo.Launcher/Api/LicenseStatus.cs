namespace Cymevo.Launcher.Api;

/// <summary>A license's own status, after its checks.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Unknown is zero, so an unset status never reads as Active.
    /// </summary>
    Unknown,
    Active,
    Expired,
    Revoked,
}
