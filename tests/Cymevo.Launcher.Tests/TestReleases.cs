/*
 * Builds signed releases for tests and lays them out where the code under test looks for them.
 * Build writes the manifest JSON, with a head supplied by CymeVo or Launcher, and lists each file
 * with its size, SHA-256 and the key of its Brotli-compressed object. It then signs the exact
 * manifest bytes with an RSA key owned by the instance, and Trust trusts just that public key.
 * Install writes a release's files and signed manifest into a folder. ServeObjects answers
 * download-URL requests and object fetches on a fake API.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cymevo.Launcher.Licenses;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.Tests;

/// <summary>A release signed with the test's own <c>test-</c> key, trusted only with test keys allowed.</summary>
internal sealed record TestRelease(string KeyId, string ReleaseId, string Version, byte[] Manifest, byte[] Signature,
    IReadOnlyDictionary<string, byte[]> Files, IReadOnlyDictionary<string, byte[]> Objects);

/// <summary>
/// Each instance creates a fresh 2048-bit key, so releases built by one instance do not verify
/// under another instance's Trust.
/// </summary>
internal sealed class TestReleases : IDisposable
{
    public const string Edition = LicenseEditions.Professional;
    private readonly RSA _rsa = RSA.Create(2048);

    public TestReleases(string keyId = "test-release-1")
    {
        KeyId = keyId;
        var key = _rsa.ExportParameters(false);
        // Only the public modulus and exponent go into the trusted set, under KeyId.
        Trust = new KeyTrust(new TrustedKeySet([new TrustedKey(KeyId, key.Modulus!, key.Exponent!)]), true);
    }

    public string KeyId { get; }

    public KeyTrust Trust { get; }

    public void Dispose() => _rsa.Dispose();

    public static byte[] Brotli(byte[] bytes)
    {
        using var output = new MemoryStream();
        // The inner using closes the Brotli stream before ToArray, so its final block is flushed
        // into output.
        using (var brotli = new BrotliStream(output, CompressionLevel.Fastest)) brotli.Write(bytes);
        return output.ToArray();
    }

    public TestRelease CymeVo(string releaseId, string version, int year, IReadOnlyDictionary<string, byte[]> files,
        string? minLauncher = null, string ruleDate = "2026-01-15") =>
        Build(releaseId, version, files, writer =>
        {
            writer.WriteString("product", "cymevo");
            writer.WriteString("edition", Edition);
            writer.WriteNumber("year", year);
            writer.WriteString("install_subdir", year + "/" + InstallFolders.EditionFolder(Edition));
            writer.WriteString("release_date", ruleDate);
            writer.WriteString("rule_date", ruleDate);
            writer.WriteString("entry", "CymeVo.exe");
            if (minLauncher is not null) writer.WriteString("min_launcher_version", minLauncher);
        });

    /// <summary>
    /// A launcher release's head carries only the product and a fixed release date.
    /// </summary>
    public TestRelease Launcher(string releaseId, string version, IReadOnlyDictionary<string, byte[]> files) =>
        Build(releaseId, version, files, writer =>
        {
            writer.WriteString("product", "launcher");
            writer.WriteString("release_date", "2026-01-15");
        });

    private TestRelease Build(string releaseId, string version, IReadOnlyDictionary<string, byte[]> files, Action<Utf8JsonWriter> head)
    {
        var objects = new Dictionary<string, byte[]>();
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, so every byte reaches the manifest.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("release_id", releaseId);
            writer.WriteString("version", version);
            head(writer);
            writer.WriteStartArray("files");
            foreach (var (path, bytes) in files)
            {
                // The object key is the lowercase SHA-256 hex of the plain bytes plus .br. Files
                // with identical contents map to the same key and share one entry in objects.
                var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
                var packed = Brotli(bytes);
                objects["objects/" + sha + ".br"] = packed;
                writer.WriteStartObject();
                writer.WriteString("path", path);
                writer.WriteNumber("size", bytes.Length);
                writer.WriteString("sha256", sha);
                writer.WriteString("object", "objects/" + sha + ".br");
                // size is the plain length and object_size is the compressed length.
                writer.WriteNumber("object_size", packed.Length);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        var manifest = stream.ToArray();
        // The signature covers the exact manifest bytes with RSA PKCS#1 v1.5 over SHA-256,
        // matching the RS256 that ManifestMembers declares.
        var signature = _rsa.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new TestRelease(KeyId, releaseId, version, manifest, signature, files, objects);
    }

    /// <summary>The manifest answer's members: the manifest and its signature object.</summary>
    public static string ManifestMembers(TestRelease release) =>
        "\"manifest\":\"" + Convert.ToBase64String(release.Manifest) + "\",\"signature\":{\"key_id\":\"" + release.KeyId
        + "\",\"alg\":\"RS256\",\"value\":\"" + Convert.ToBase64String(release.Signature) + "\"}";

    /// <summary>Lays the release down as installed: its files and its signed manifest.</summary>
    public static void Install(TestRelease release, string directory)
    {
        foreach (var (path, bytes) in release.Files)
        {
            // Manifest paths use forward slashes; they are converted to the platform separator,
            // and parent folders are created before writing.
            var full = Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
        }
        File.WriteAllBytes(Path.Combine(directory, UpdaterFileNames.InstalledManifest), release.Manifest);
        File.WriteAllBytes(Path.Combine(directory, UpdaterFileNames.InstalledSignature), ManifestSignatureEnvelope.Build(release.KeyId, release.Signature));
    }

    /// <summary>Serves download URLs for the objects asked for, and the objects on their own host.</summary>
    public static void ServeObjects(FakeApi api, string urlPath, TestRelease release, Func<string, byte[], byte[]>? tamper = null)
    {
        // The download-URL handler answers each requested object key with a URL on a fixed fake
        // host and a fixed expiry, in request order.
        api.On("POST", urlPath, (_, body) =>
        {
            using var asked = JsonDocument.Parse(body);
            var urls = asked.RootElement.GetProperty("objects").EnumerateArray().Select(o => o.GetString()!)
                .Select(o => "{\"object\":\"" + o + "\",\"url\":\"https://objects.test/" + o + "\",\"expires_at\":\"2030-01-01T00:00:00Z\"}");
            return FakeApi.Json(200, "{\"urls\":[" + string.Join(",", urls) + "]}");
        });
        // Each object is also registered for GET at that URL. When tamper is given, it can replace
        // the bytes served for a key, so a test can feed corrupted objects.
        foreach (var (key, bytes) in release.Objects)
        {
            api.On("GET", "https://objects.test/" + key, (_, _) => new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(tamper?.Invoke(key, bytes) ?? bytes),
            });
        }
    }

    /// <summary>
    /// Each file's content includes a new GUID, so every call produces distinct contents and
    /// hashes, even for the same names.
    /// </summary>
    public static Dictionary<string, byte[]> Files(params string[] names) =>
        names.ToDictionary(n => n, n => Encoding.UTF8.GetBytes("content of " + n + " " + Guid.NewGuid()));
}
