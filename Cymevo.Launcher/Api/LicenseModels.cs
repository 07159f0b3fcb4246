namespace Cymevo.Launcher.Api;

/// <summary>
/// Pomocné odvození modelu licence pro odpovědi, které pole <c>model</c> nenesou.
/// </summary>
public static class LicenseModels
{
    /// <summary>
    /// Odvodí chybějící model licence z <c>validUntil</c>.
    /// <c>validUntil</c> nastavené = předplatné; nenastavené = licence k edici roku.
    /// </summary>
    public static LicenseModel FromValidUntil(DateTimeOffset? validUntil)
        => validUntil is not null ? LicenseModel.Subscription : LicenseModel.EditionYear;
}
