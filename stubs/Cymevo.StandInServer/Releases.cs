// Part of the stand-in server (see Program.cs). Stands in for the release part of the maker's
// launcher API, its launcher update API and its object storage (Cymevo.Launcher/Api/LauncherApiClient.cs,
// SelfUpdate/SelfUpdateClient.cs, Releases/ReleaseInstaller.cs). Releases come from the folder
// given with --releases: every folder under it holding install.manifest.json and
// install.manifest.sig.json is one release, and its objects lie beside them under the name the
// manifest gives (or as <sha256>.br). Download URLs point at this server and expire.
using System.Collections.Concurrent;
using System.Text.Json;
using Cymevo.Licensing;

namespace Cymevo.StandInServer;

internal sealed record Release(
    string ReleaseId, string Product, string Version, string? Edition, int Year, string ReleaseDate, string RuleDate,
    byte[] Manifest, object Signature, Dictionary<string, string> Objects)
{
    /// <summary>What the licence entitles to: its edition, with a rule date its maintenance covers and no later year.</summary>
    public bool AllowedBy(License license) =>
        Product == "cymevo" && Edition == license.Edition
        && (license.MaintenanceEnd is null || string.CompareOrdinal(RuleDate, license.MaintenanceEnd) <= 0)
        && (license.Model != "edition_year" || license.Year is null || Year <= license.Year);
}

internal static class ReleaseFolder
{
    public static List<Release> Load(string? root) =>
        root is null ? [] : [.. Directory.EnumerateFiles(root, "install.manifest.json", SearchOption.AllDirectories)
            .Select(path => Read(Path.GetDirectoryName(path)!))];

    /// <summary>The release in the folder, read as the licensing library reads the two files (ReleaseManifestParser, ManifestSignatureEnvelope).</summary>
    private static Release Read(string folder)
    {
        var bytes = File.ReadAllBytes(Path.Combine(folder, "install.manifest.json"));
        if (!ReleaseManifestParser.TryParse(bytes, out var m, out var error)
            || !ManifestSignatureEnvelope.TryParse(File.ReadAllBytes(Path.Combine(folder, "install.manifest.sig.json")), out var s, out error))
        {
            throw new InvalidDataException(folder + ": " + error);
        }

        var objects = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in m.Files)
        {
            var path = Path.Combine(folder, file.Object);
            objects[file.Object] = File.Exists(path) ? path : Path.Combine(folder, file.Sha256 + ".br");
        }

        var releaseDate = m.ReleaseDate ?? "";
        return new Release(m.ReleaseId, m.Product, m.Version, m.Edition, m.Year ?? 0, releaseDate, m.RuleDate ?? releaseDate, bytes,
            new { KeyId = s.KeyId, Alg = s.Algorithm, Value = Convert.ToBase64String(s.Signature) }, objects);
    }
}

/// <summary>Short-lived single-object download URLs on this server's own address.</summary>
internal sealed class ObjectUrls(TimeProvider time)
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    private readonly ConcurrentDictionary<string, (string Path, DateTimeOffset ExpiresAt)> _issued = new(StringComparer.Ordinal);

    public object Issue(HttpRequest request, string key, string path)
    {
        var token = Wire.Token();
        var expiresAt = time.GetUtcNow() + Lifetime;
        _issued[token] = (path, expiresAt);
        return new { Object = key, Url = $"{request.Scheme}://{request.Host}/objects/{token}", ExpiresAt = Wire.Stamp(expiresAt) };
    }

    public string? PathOf(string token) =>
        _issued.TryGetValue(token, out var issued) && issued.ExpiresAt > time.GetUtcNow() ? issued.Path : null;
}

internal sealed class Releases(List<Release> releases, ObjectUrls urls)
{
    public void Map(WebApplication app, RouteGroupBuilder api)
    {
        api.MapGet("licenses/{licenseId}/releases", (HttpContext context, string licenseId) =>
        {
            var license = Wire.AccountOf(context).Licenses.FirstOrDefault(l => l.LicenseId == licenseId);
            if (license?.Inactive() is { } inactive)
            {
                return inactive;
            }

            if (license is null)
            {
                return Wire.Problem(404, "license_not_found");
            }

            var ofEdition = releases.Where(r => r.Product == "cymevo" && r.Edition == license.Edition).ToList();
            return Wire.Json(new
            {
                Allowed = ofEdition.Where(r => r.AllowedBy(license)).Select(r => new
                {
                    r.ReleaseId, r.Version, r.Year, r.Edition, r.ReleaseDate, r.RuleDate,
                    LatestOfYear = !ofEdition.Any(o => o.Year == r.Year && CompareVersions(o.Version, r.Version) > 0),
                }),
                BlockedNewer = ofEdition.Where(r => !r.AllowedBy(license)).Select(r => new { r.Version, r.Year, r.RuleDate }),
            });
        });

        api.MapGet("releases/{releaseId}/manifest", (HttpContext context, string releaseId, string? license_id) =>
        {
            var (release, refusal) = Entitled(context, releaseId, license_id);
            return refusal ?? Signed(release!);
        });

        api.MapPost("releases/{releaseId}/download-urls", async (HttpContext context, string releaseId, string? license_id) =>
        {
            var (release, refusal) = Entitled(context, releaseId, license_id);
            return refusal ?? await UrlsAsync(context.Request, release!);
        });

        // The launcher's own update API: the newest launcher release, and its objects.
        app.MapGet("launcher/v1/launcher/latest", () =>
            releases.Where(r => r.Product == "launcher").OrderByDescending(r => r.Version, Comparer<string>.Create(CompareVersions))
                .FirstOrDefault() is { } latest
                ? Signed(latest)
                : Wire.Problem(404, "release_not_found"));

        app.MapPost("launcher/v1/launcher/{releaseId}/download-urls", async (HttpRequest request, string releaseId) =>
            releases.FirstOrDefault(r => r.ReleaseId == releaseId && r.Product == "launcher") is { } release
                ? await UrlsAsync(request, release)
                : Wire.Problem(404, "release_not_found"));

        // The object storage behind the download URLs; a Range request continues a partial download.
        app.MapGet("objects/{token}", (string token) =>
            urls.PathOf(token) is { } path && File.Exists(path)
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                : Results.StatusCode(403));
    }

    /// <summary>The release when the signed-in account's licence entitles to it, else the refusal.</summary>
    private (Release? Release, IResult? Refusal) Entitled(HttpContext context, string releaseId, string? licenseId)
    {
        var license = Wire.AccountOf(context).Licenses.FirstOrDefault(l => l.LicenseId == licenseId);
        var release = releases.FirstOrDefault(r => r.ReleaseId == releaseId && r.Product == "cymevo");
        if (license is null || license.Inactive() is not null)
        {
            return (null, license?.Inactive() ?? Wire.Problem(404, "license_not_found"));
        }

        if (release is null)
        {
            return (null, Wire.Problem(404, "release_not_found"));
        }

        return release.AllowedBy(license)
            ? (release, null)
            : (null, Wire.Problem(403, "release_not_allowed", ("rule_date", release.RuleDate), ("maintenance_end", license.MaintenanceEnd),
                ("model", license.Model), ("license_year", license.Year), ("release_year", release.Year),
                ("released_at", release.ReleaseDate + "T00:00:00Z")));
    }

    /// <summary>The manifest's exact bytes with its signature file's key id, algorithm and value.</summary>
    private static IResult Signed(Release release) => Wire.Json(new
    {
        release.ReleaseId,
        release.Version,
        Manifest = Convert.ToBase64String(release.Manifest),
        release.Signature,
    });

    /// <summary>One URL per asked object, in the asked order.</summary>
    private async Task<IResult> UrlsAsync(HttpRequest request, Release release)
    {
        if (await Wire.ReadObjectAsync(request) is not { } body
            || !body.TryGetProperty("objects", out var list) || list.ValueKind != JsonValueKind.Array
            || list.EnumerateArray().Any(o => o.ValueKind != JsonValueKind.String) || list.GetArrayLength() == 0)
        {
            return Wire.Problem(400, "invalid_request");
        }

        if (list.GetArrayLength() > 500)
        {
            return Wire.Problem(413, "payload_too_large", ("limit", 500));
        }

        var asked = list.EnumerateArray().Select(o => o.GetString()!).ToList();
        var missing = asked.Where(o => !release.Objects.ContainsKey(o)).Distinct().ToList();
        return missing.Count > 0
            ? Wire.Problem(422, "object_not_in_release", ("objects", missing))
            : Wire.Json(new { Urls = asked.Select(o => urls.Issue(request, o, release.Objects[o])).ToList() });
    }

    /// <summary>Dotted numbers compare part by part, so 2025.10 is newer than 2025.9.</summary>
    private static int CompareVersions(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length && int.TryParse(x[i], out var n) ? n : 0;
            var q = i < y.Length && int.TryParse(y[i], out var m) ? m : 0;
            if (p != q)
            {
                return p.CompareTo(q);
            }
        }

        return 0;
    }
}
