namespace Cymevo.Launcher.Licenses;

/// <summary>Whether a license's check-in has been read, is missing, cannot be read, or is stale.</summary>
public enum LicenseStatusKind
{
    /// <summary>
    /// Read is zero, so an unset kind reads as a check-in that was read.
    /// </summary>
    Read,
    Missing,
    Unreadable,
    Stale,
}
