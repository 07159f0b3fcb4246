using Cymevo.Licensing;

namespace Cymevo.Launcher.Api;

/// <summary>
/// Stav licence (GET selfservice/license/{token}).
/// </summary>
public sealed record LicenseInfo(
    string LicenseId,
    string CustomerId,
    string CustomerName,
    string Edition,
    LicenseStatus Status,
    int PcLimit,
    CalendarDate MaintenanceEnd,
    // vrací se jen u dočasné licence ("do" v terminologii produktu)
    DateTimeOffset? ValidUntil,
    IReadOnlyList<ActivationInfo> Activations,
    ReleaseAllowance SelfServiceReleases)
{
    /// <summary>Model licence.</summary>
    public LicenseModel? Model { get; init; }

    /// <summary>Rok edice (<c>model = edition_year</c>).</summary>
    public int? Year { get; init; }

    /// <summary>
    /// Efektivní model licence, včetně odvození pro odpovědi bez <c>model</c> (viz
    /// <see cref="LicenseModels.FromValidUntil"/>).
    /// </summary>
    public LicenseModel EffectiveModel => Model ?? LicenseModels.FromValidUntil(ValidUntil);
}
