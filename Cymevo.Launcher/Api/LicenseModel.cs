namespace Cymevo.Launcher.Api;

/// <summary>How a license is bought.</summary>
public enum LicenseModel
{
    /// <summary>
    /// EditionYear is zero, the model a default LicenseModel takes.
    /// </summary>
    EditionYear,
    Subscription,
}
