namespace Cymevo.Launcher.Api;

/// <summary>
/// Derives the licence model for answers that carry no <c>model</c> field.
/// </summary>
public static class LicenseModels
{
    /// <summary>
    /// Derives a missing licence model from <c>validUntil</c>.
    /// <c>validUntil</c> set = subscription; not set = a licence for an edition year.
    /// </summary>
    public static LicenseModel FromValidUntil(DateTimeOffset? validUntil)
        => validUntil is not null ? LicenseModel.Subscription : LicenseModel.EditionYear;
}
