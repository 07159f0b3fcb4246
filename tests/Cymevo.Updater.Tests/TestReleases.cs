/*
 * Builds signed release manifests for the updater tests and verifies or installs them against the
 * temporary folders each instance creates. Sign serialises a manifest of the given files, with
 * every header field overridable, and signs it with the shared RSA key. Verify checks a signed
 * pair against this instance's key set and locations. Release returns the verified release, and
 * Install also writes its files, manifest and signature file into the install folder. Dispose
 * deletes the whole root.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Cymevo.Licensing;

namespace Cymevo.Updater.Tests;

/// <summary>
/// Signed releases for the tests: a 'test-' release key made here, trusted only with test keys
/// allowed, and a temporary CymeVo root and launcher folder.
/// </summary>
internal sealed class TestReleases : IDisposable
{
    public const string KeyId = "test-release";
    public const string Edition = LicenseEditions.Professional;
    public const string Id = "0190a5b4-7c2e-7d3f-8a1b-123456789abc";
    public const string OtherId = "0190a5b4-7c2e-7d3f-8a1b-000000000001";

    /// <summary>
    /// One 2048-bit key is shared by every instance, and each instance trusts its public half under
    /// KeyId.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    public TestReleases()
    {
        var parameters = Key.ExportParameters(false);
        // Only the modulus and exponent are exported, so the trusted set holds the public key
        // alone.
        Keys = new TrustedKeySet([new TrustedKey(KeyId, parameters.Modulus!, parameters.Exponent!)]);
        Root = Directory.CreateTempSubdirectory("upd-").FullName;
        Locations = new InstallLocations(Path.Combine(Root, "CymeVo"), Path.Combine(Root, "Launcher"));
    }

    public TrustedKeySet Keys { get; }
    public string Root { get; }
    public InstallLocations Locations { get; }
    /// <summary>
    /// Matches the folder a cymevo release verifies into with the default year 2024 and subfolder
    /// "2024/" plus edition.
    /// </summary>
    public string InstallDirectory => Path.Combine(Locations.CymeVoRoot, "2024", Edition);

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }

    /// <summary>A signed manifest of <paramref name="files"/> (path and content) and its signature file.</summary>
    public (byte[] Manifest, byte[] Signature) Sign(IReadOnlyDictionary<string, string> files, string product = "cymevo",
        string releaseId = Id, string? edition = Edition, int? year = 2024, string? subdir = "2024/" + Edition, string version = "1.0.0")
    {
        // Unchanged files get the same entry in every manifest, so comparing two releases can tell
        // kept files from changed ones by their hash.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["product"] = product, ["release_id"] = releaseId, ["version"] = version,
            ["edition"] = edition, ["year"] = year, ["install_subdir"] = subdir,
            ["release_date"] = "2024-03-01", ["rule_date"] = "2024-03-01",
            ["files"] = files.Select(f => new Dictionary<string, object>
            {
                ["path"] = f.Key, ["size"] = f.Value.Length, ["sha256"] = Sha(f.Value), ["object"] = Sha(f.Value), ["object_size"] = 1,
            }),
        });
        // The signature covers the exact serialised bytes with SHA-256 and PKCS#1 v1.5 padding, so
        // changing any manifest byte afterwards invalidates it.
        return (manifest, ManifestSignatureEnvelope.Build(KeyId, Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    public ReleaseCheckResult Verify((byte[] Manifest, byte[] Signature) signed, ReleaseRequest request, bool allowTestKeys = true) =>
        ReleaseVerification.Verify(signed.Manifest, signed.Signature, Keys, allowTestKeys, request, Locations);

    /// <summary>The verified release of <paramref name="files"/>, of this test's cymevo release by default.</summary>
    public VerifiedRelease Release(IReadOnlyDictionary<string, string> files, string releaseId = Id) =>
        Verify(Sign(files, releaseId: releaseId), ReleaseRequest.ForCymeVo(releaseId, Edition)).Release!;

    /// <summary>Writes the release's files, manifest and signature file into its install folder.</summary>
    public VerifiedRelease Install(IReadOnlyDictionary<string, string> files, string releaseId = Id)
    {
        var release = Release(files, releaseId);
        // Write creates parent folders first, so nested paths such as drop/deep/old.txt can be
        // written.
        foreach (var (path, content) in files)
        {
            Write(Path.Combine(release.InstallDirectory, path), content);
        }
        File.WriteAllBytes(Path.Combine(release.InstallDirectory, UpdaterFileNames.InstalledManifest), release.ManifestBytesCopy);
        File.WriteAllBytes(Path.Combine(release.InstallDirectory, UpdaterFileNames.InstalledSignature), release.SignatureBytesCopy);
        return release;
    }

    public static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, the form written into the manifest's sha256 and
    /// object fields.
    /// </summary>
    public static string Sha(string content) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content)));
}
