using Cymevo.Licensing;

namespace Cymevo.Launcher.Api;

/// <summary>
/// A licence's state (GET selfservice/license/{token}).
/// </summary>
public sealed record LicenseInfo(
    string LicenseId,
    string CustomerId,
    string CustomerName,
    string Edition,
    LicenseStatus Status,
    int PcLimit,
    CalendarDate MaintenanceEnd,
    // returned only for a temporary licence ("valid until" in the product's terms)
    DateTimeOffset? ValidUntil,
    IReadOnlyList<ActivationInfo> Activations,
    ReleaseAllowance SelfServiceReleases)
{
    /// <summary>The licence model.</summary>
    public LicenseModel? Model { get; init; }

    /// <summary>The edition year (<c>model = edition_year</c>).</summary>
    public int? Year { get; init; }

    /// <summary>
    /// The licence's effective model, derived for answers without <c>model</c> (see
    /// <see cref="LicenseModels.FromValidUntil"/>).
    /// </summary>
    public LicenseModel EffectiveModel => Model ?? LicenseModels.FromValidUntil(ValidUntil);
}
