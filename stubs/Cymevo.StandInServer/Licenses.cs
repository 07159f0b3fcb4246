// Part of the stand-in server (see Program.cs). Stands in for the licence part of the maker's
// launcher API (Cymevo.Launcher/Api/LauncherApiClient.cs): the account's licences with their PCs and
// self-service allowance, and releasing a PC, which removes it and counts against the allowance.
// It is a licence server that always refuses: no activation or activation refresh is ever granted
// (pc_limit_reached while the licence's PCs fill its limit, else signing_unavailable), so it
// issues no licence file and holds no key to sign one.
namespace Cymevo.StandInServer;

internal static class Licenses
{
    public static void Map(RouteGroupBuilder api, AccountData data, TimeProvider time)
    {
        api.MapGet("licenses", (HttpContext context) =>
        {
            lock (data)
            {
                return Wire.Json(new { Licenses = Wire.AccountOf(context).Licenses });
            }
        });

        api.MapPost("licenses/{licenseId}/activations", async (HttpContext context, string licenseId) =>
        {
            if (!await IsActivationBodyAsync(context.Request))
            {
                return Wire.Problem(400, "invalid_request");
            }

            lock (data)
            {
                var license = Wire.AccountOf(context).Licenses.FirstOrDefault(l => l.LicenseId == licenseId);
                return license is null ? Wire.Problem(404, "license_not_found") : Refuse(license);
            }
        });

        api.MapPost("activations/{activationId}/refresh", async (HttpContext context, string activationId) =>
        {
            if (!await IsActivationBodyAsync(context.Request))
            {
                return Wire.Problem(400, "invalid_request");
            }

            lock (data)
            {
                var license = Holding(context, activationId);
                return license is null ? Wire.Problem(404, "activation_not_found") : Refuse(license);
            }
        });

        api.MapPost("activations/{activationId}/release", (HttpContext context, string activationId) =>
        {
            lock (data)
            {
                var license = Holding(context, activationId);
                if (license is null)
                {
                    return Wire.Problem(404, "activation_not_found");
                }

                var allowance = license.SelfServiceReleases;
                if (allowance.Used >= allowance.Limit)
                {
                    return Wire.Problem(409, "release_limit_reached", ("limit", allowance.Limit), ("used", allowance.Used));
                }

                license.Activations.RemoveAll(a => a.ActivationId == activationId);
                allowance.Used++;
                return Wire.Json(new
                {
                    ActivationId = activationId,
                    ReleasedAt = Wire.Stamp(time.GetUtcNow()),
                    SelfServiceReleases = allowance,
                });
            }
        });
    }

    /// <summary>Every activation and refresh ends here, granted never.</summary>
    private static IResult Refuse(License license)
    {
        if (license.Inactive() is { } refusal)
        {
            return refusal;
        }

        return license.Activations.Count >= license.PcLimit
            ? Wire.Problem(409, "pc_limit_reached", ("pc_limit", license.PcLimit),
                ("activations", license.Activations.Select(a => new { a.ActivationId, a.PcName, a.LastCheckInAt }).ToList()))
            : Wire.Problem(503, "signing_unavailable");
    }

    /// <summary>The licence of the signed-in account that holds the activation, or null.</summary>
    private static License? Holding(HttpContext context, string activationId) =>
        Wire.AccountOf(context).Licenses.FirstOrDefault(l => l.Activations.Any(a => a.ActivationId == activationId));

    /// <summary>The body the launcher core's ActivationBody writes: a fingerprint object and the PC's name.</summary>
    private static async Task<bool> IsActivationBodyAsync(HttpRequest request) =>
        await Wire.ReadObjectAsync(request) is { } body
        && body.TryGetProperty("fingerprint", out var fingerprint) && fingerprint.ValueKind == System.Text.Json.JsonValueKind.Object
        && body.TryGetProperty("pc_name", out var name) && name.ValueKind == System.Text.Json.JsonValueKind.String;
}
