using System.Security.Cryptography;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Licenses;

/// <summary>
/// The public keys one kind of signature is checked against, and whether test keys count. This
/// project carries no key of its own: the maker's production keys are not part of it. A debug
/// build that is handed a development folder trusts the <c>test-</c> keys found there, and only
/// those count with <see cref="AllowTestKeys"/>.
/// </summary>
public sealed class KeyTrust
{
    /// <summary>The folder under a development folder with the licence files' test keys.</summary>
    public const string LicenseKeyFolder = "license-keys";

    /// <summary>The folder under a development folder with the release manifests' test keys.</summary>
    public const string ReleaseKeyFolder = "release-keys";

    public KeyTrust(TrustedKeySet keys, bool allowTestKeys)
    {
        Keys = keys;
        AllowTestKeys = allowTestKeys;
    }

    public TrustedKeySet Keys { get; }

    public bool AllowTestKeys { get; }

    /// <summary>The keys licence files are checked against.</summary>
    public static KeyTrust LicenseKeysOfThisBuild(string? developmentFolder, ILauncherLog log) =>
        OfThisBuild(developmentFolder, LicenseKeyFolder, log);

    /// <summary>The keys release manifests are checked against.</summary>
    public static KeyTrust ReleaseKeysOfThisBuild(string? developmentFolder, ILauncherLog log) =>
        OfThisBuild(developmentFolder, ReleaseKeyFolder, log);

    /// <summary>
    /// The test keys in <c>{developmentFolder}\{kind}</c>: one PEM public key per file, named
    /// <c>test-….pem</c> after its key id. Any other file there is ignored.
    /// </summary>
    private static KeyTrust OfThisBuild(string? developmentFolder, string kind, ILauncherLog log)
    {
        if (developmentFolder is null)
        {
            return new KeyTrust(new TrustedKeySet([]), false);
        }

        if (!LauncherBuild.IsDebug)
        {
            log.Write(LauncherLogLevel.Warning, "keys: a release build ignores the development folder");
            return new KeyTrust(new TrustedKeySet([]), false);
        }

        var keys = new List<TrustedKey>();
        var folder = Path.Combine(developmentFolder, kind);
        try
        {
            foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "test-*.pem") : [])
            {
                var id = Path.GetFileNameWithoutExtension(file);
                if (!PayloadGrammar.IsKeyId(id))
                {
                    continue;
                }

                using var rsa = RSA.Create();
                rsa.ImportFromPem(File.ReadAllText(file));
                var parameters = rsa.ExportParameters(false);
                keys.Add(new TrustedKey(id, parameters.Modulus!, parameters.Exponent!));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or CryptographicException)
        {
            log.Write(LauncherLogLevel.Error, "keys: the development keys in " + kind + " cannot be read (" + e.GetType().Name + ")");
            return new KeyTrust(new TrustedKeySet([]), false);
        }

        log.Write(LauncherLogLevel.Warning, "keys: " + keys.Count + " development test keys trusted for " + kind);
        return new KeyTrust(new TrustedKeySet(keys), keys.Count > 0);
    }
}
