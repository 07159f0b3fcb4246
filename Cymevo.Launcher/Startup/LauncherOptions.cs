using System.Text.Json;
using Cymevo.Launcher.Http;
using Cymevo.Updater;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// The launcher's settings, read from <c>launcher.settings.json</c> beside the launcher
/// (<see cref="LauncherReleaseRules.SettingsFile"/>):
/// <c>{"api_base":"https://…/","support_url":"https://…","account_url":"https://…"}</c>.
/// </summary>
public sealed class LauncherOptions
{
    /// <summary>The largest settings file that is read.</summary>
    public const int MaxFileBytes = 64 * 1024;

    /// <summary>The API's base address, ending in '/', without query or fragment.</summary>
    public required Uri NormalisedApiBase { get; init; }

    /// <summary>This launcher's own version, sent with every request.</summary>
    public required string LauncherVersion { get; init; }

    /// <summary>The maker's support page.</summary>
    public required Uri SupportUrl { get; init; }

    /// <summary>The account's page on the maker's site.</summary>
    public required Uri AccountUrl { get; init; }

    /// <summary>
    /// The settings beside the launcher, or null with <paramref name="problem"/> saying what is
    /// wrong: a missing or unreadable file, bad JSON, or an address the launcher may not use
    /// (plain http only to this PC and only where <paramref name="allowLoopbackHttp"/> is set).
    /// </summary>
    public static LauncherOptions? Read(string launcherDirectory, string launcherVersion, bool allowLoopbackHttp,
        out string? problem)
    {
        var path = Path.Combine(launcherDirectory, LauncherReleaseRules.SettingsFile);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxFileBytes)
            {
                problem = info.Exists ? path + " is too large" : path + " is missing";
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var api = Address(root, "api_base", allowLoopbackHttp);
            var support = Address(root, "support_url", allowLoopbackHttp);
            var account = Address(root, "account_url", allowLoopbackHttp);
            if (api is null || api.Query.Length > 0 || api.Fragment.Length > 0 || support is null || account is null)
            {
                problem = path + ": api_base, support_url and account_url must be absolute https addresses";
                return null;
            }

            problem = null;
            return new LauncherOptions
            {
                NormalisedApiBase = api.AbsolutePath.EndsWith('/') ? api : new Uri(api.AbsoluteUri + "/"),
                LauncherVersion = launcherVersion,
                SupportUrl = support,
                AccountUrl = account,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            problem = path + " cannot be read (" + e.GetType().Name + ")";
            return null;
        }
    }

    private static Uri? Address(JsonElement root, string name, bool allowLoopbackHttp) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String && Uri.TryCreate(value.GetString(), UriKind.Absolute, out var uri)
        && AddressRules.IsAllowed(uri, allowLoopbackHttp) ? uri : null;
}
