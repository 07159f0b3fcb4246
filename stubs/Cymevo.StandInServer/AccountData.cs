// Part of the stand-in server (see Program.cs). Stands in for the maker's account database: the
// accounts and their licences, read once from the data file (accounts.json beside the program, or
// --data <file>) and then kept in memory only. A licence is written out in the same form the
// launcher's licence list reads (Cymevo.Launcher/Api/ApiAnswers.cs), so the data file uses those names too.
using System.Text.Json;

namespace Cymevo.StandInServer;

internal sealed record AccountData(List<Account> Accounts)
{
    public static AccountData Load(string path) =>
        JsonSerializer.Deserialize<AccountData>(File.ReadAllBytes(path), Wire.Options)
            ?? throw new InvalidDataException(path + " holds no accounts");
}

/// <summary>One sign-in account: <c>sub</c> and <c>email</c> go into its id token.</summary>
internal sealed record Account(string Sub, string Email, List<License> Licenses);

internal sealed record Customer(string CustomerId, string Name);

/// <summary>How many PCs the licensee may release by themselves, and how many they did.</summary>
internal sealed class Allowance
{
    public int Limit { get; set; }

    public int Used { get; set; }
}

internal sealed record Activation(string ActivationId, string PcName, string FirstCheckInAt, string LastCheckInAt);

internal sealed record License(
    string LicenseId,
    Customer Customer,
    string Edition,
    string Status,
    string? Model,
    int? Year,
    int PcLimit,
    string? MaintenanceEnd,
    string? ValidUntil,
    Allowance SelfServiceReleases,
    List<Activation> Activations)
{
    /// <summary>The refusal a licence that is not active gets, or null for an active one.</summary>
    public IResult? Inactive() => Status switch
    {
        "active" => null,
        "revoked" => Wire.Problem(403, "license_revoked"),
        _ => Wire.Problem(403, "license_expired", ("valid_until", ValidUntil)),
    };
}
