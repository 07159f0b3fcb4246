using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Cymevo.Licensing;

/// <summary>
/// The detached signature file <c>install.manifest.sig.json</c>: one JSON object
/// <c>{"alg":"RS256","key_id":"...","value":"..."}</c>, the same three members as the signature
/// object the server's manifest answer carries. <c>value</c> is the raw signature in standard Base64.
/// </summary>
public sealed class ManifestSignatureEnvelope
{
    private ManifestSignatureEnvelope(string algorithm, string keyId, byte[] signature)
    {
        Algorithm = algorithm;
        KeyId = keyId;
        Signature = signature;
    }

    /// <summary><c>alg</c>, as written; the verifier decides whether it is allowed.</summary>
    public string Algorithm { get; }

    /// <summary><c>key_id</c>.</summary>
    public string KeyId { get; }

    /// <summary><c>value</c>, decoded; its length is not checked here.</summary>
    public byte[] Signature { get; }

    /// <summary>The file for an RS256 signature by <paramref name="keyId"/>.</summary>
    public static byte[] Build(string keyId, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(keyId);
        ArgumentNullException.ThrowIfNull(signature);
        using MemoryStream stream = new();
        // The relaxed encoder leaves '+' and '/' of the Base64 text as they are.
        using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteString("alg", ReleaseManifestVerifier.Algorithm);
            writer.WriteString("key_id", keyId);
            writer.WriteString("value", Convert.ToBase64String(signature));
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>False, with the reason, for anything but a JSON object with the three string members.</summary>
    public static bool TryParse(byte[] bytes, [MaybeNullWhen(false)] out ManifestSignatureEnvelope envelope, [NotNullWhen(false)] out string? error)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        envelope = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "the signature file is not a JSON object";
                return false;
            }
            string? algorithm = Text(root, "alg");
            string? keyId = Text(root, "key_id");
            string? value = Text(root, "value");
            if (algorithm is null || keyId is null || value is null)
            {
                error = "the signature file lacks alg, key_id or value as a string";
                return false;
            }
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                error = "the signature value is not Base64";
                return false;
            }
            envelope = new ManifestSignatureEnvelope(algorithm, keyId, signature);
            error = null;
            return true;
        }
        catch (JsonException)
        {
            error = "the signature file is not JSON";
            return false;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
}
