namespace Cymevo.Launcher.Api;

/// <summary>
/// Výsledek issue — aktivace a licenční soubor.
/// </summary>
public sealed class IssuedLicense
{
    /// <summary>Aktivace, ke které byl licenční soubor vydán.</summary>
    public required ActivationInfo Activation { get; init; }

    /// <summary>
    /// <c>true</c> = existující aktivace byla znovu použita. Pole je nepovinné —
    /// odpověď ho nemusí nést.
    /// </summary>
    public bool? Reused { get; init; }

    /// <summary>Tělo licenčního souboru.</summary>
    public required byte[] LicenseFile { get; init; }

    /// <summary>Identifikátor licenčního souboru.</summary>
    public required string LicenseFileId { get; init; }

    /// <summary>
    /// Datum, do kterého musí PC proběhnout check-in.
    /// </summary>
    public required DateTimeOffset CheckInBy { get; init; }

    /// <summary>Stav vrácený v odpovědi issue.</summary>
    public required int Status { get; init; }

    /// <summary>Textový výpis: id aktivace, id souboru a stav.</summary>
    public override string ToString()
        => $"activation={Activation.ActivationId} file={LicenseFileId} status={Status}";
}
