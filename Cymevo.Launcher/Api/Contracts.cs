namespace Cymevo.Launcher.Api;

using System.Text.Json;
using Cymevo.Licensing;

/// <summary>A newer release the account is not licensed for — shown, never selectable.</summary>
public sealed record BlockedRelease(string Version, int Year, CalendarDate RuleDate);

/// <summary>
/// Both arrays must be present in the answer, though either may be empty.
/// </summary>
public sealed record ReleaseList(
    IReadOnlyList<AllowedRelease> Allowed,
    IReadOnlyList<BlockedRelease> BlockedNewer);

/// <summary>
/// A signed manifest. The bytes and the key id that make up its signature file are kept together so
/// the two can never mean different manifests.
/// </summary>
public sealed class SignedManifest
{
    /// <summary>The manifest's exact bytes, exactly as signed.</summary>
    public required byte[] ManifestBytes { get; init; }
    public required string KeyId { get; init; }
    public required string Algorithm { get; init; }
    /// <summary>Base64 of the raw signature. The signature file stores these bytes, nothing else.</summary>
    public required string SignatureValue { get; init; }

    /// <summary>
    /// The signature file exactly as it must be written before it can be checked (signing.md).
    /// Null when the answer's algorithm or key id would not make a signature file — the answer is
    /// then not checkable at all, and checking it must refuse it.
    /// </summary>
    public byte[]? SignatureFile()
    {
        // Only RS256 with a key id the grammar accepts yields a file. Any other pair yields null
        // rather than throwing.
        if (!string.Equals(Algorithm, "RS256", StringComparison.Ordinal) ||
            !PayloadGrammar.IsKeyId(KeyId))
        {
            return null;
        }

        // Bad base64 gives null as well, so a malformed answer never escapes as an exception.
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(SignatureValue);
        }
        catch (FormatException)
        {
            return null;
        }

        // The file is rebuilt from the decoded bytes, parsed back, and the signature re-encoded. A
        // value that decodes but re-encodes to different text, such as one containing whitespace,
        // is refused.
        var file = ManifestSignatureEnvelope.Build(KeyId, signature);
        // Round-trips exactly, so the signature the server wrote is the bytes the envelope checks.
        return ManifestSignatureEnvelope.TryParse(file, out _, out _) &&
            Convert.ToBase64String(signature) == SignatureValue
                ? file
                : null;
    }

    /// <summary>Says how big the answer was, never what the signature value is.</summary>
    public override string ToString()
        => $"manifest bytes={ManifestBytes.Length} key={KeyId}";
}

/// <summary>One short-lived, single-object download URL (api.md 4.30). Never logged.</summary>
public sealed class DownloadUrl
{
    public required string Object { get; init; }
    public required Uri Url { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Returns only the object name, so formatting or logging a DownloadUrl never writes the URL.
    /// </summary>
    public override string ToString() => Object;
}

/// <summary>
/// Each parser returns null for any malformed part and never a partial result. Only JsonException
/// is caught.
/// </summary>
internal static class ReleaseAnswers
{
    /// <summary>The largest manifest answer that is read, in bytes.</summary>
    public const int MaxManifestAnswerBytes = 5657940;

    /// <summary>
    /// Every entry must be complete, so one bad entry drops the whole list. Empty arrays give empty
    /// lists.
    /// </summary>
    public static ReleaseList? Releases(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!root.TryGetProperty("allowed", out var allowed) || allowed.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            if (!root.TryGetProperty("blocked_newer", out var blocked) ||
                blocked.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var allowedList = new List<AllowedRelease>();
            foreach (var item in allowed.EnumerateArray())
            {
                if (!Json.TryId(item, "release_id", out var releaseId))
                {
                    return null;
                }

                var version = Json.String(item, "version");
                var year = Json.Int(item, "year");
                var edition = Json.String(item, "edition");
                var latest = Json.Bool(item, "latest_of_year");
                if (version is null || year is null || edition is null || latest is null)
                {
                    return null;
                }

                if (!CalendarDate.TryParse(Json.String(item, "release_date"), out var releaseDate))
                {
                    return null;
                }

                if (!CalendarDate.TryParse(Json.String(item, "rule_date"), out var ruleDate))
                {
                    return null;
                }

                allowedList.Add(new AllowedRelease(
                    releaseId,
                    version,
                    year.Value,
                    edition,
                    releaseDate,
                    ruleDate,
                    latest.Value));
            }

            var blockedList = new List<BlockedRelease>();
            foreach (var item in blocked.EnumerateArray())
            {
                var version = Json.String(item, "version");
                var year = Json.Int(item, "year");
                if (version is null || year is null ||
                    !CalendarDate.TryParse(Json.String(item, "rule_date"), out var ruleDate))
                {
                    return null;
                }

                blockedList.Add(new BlockedRelease(version, year.Value, ruleDate));
            }

            return new ReleaseList(allowedList, blockedList);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static SignedManifest? Manifest(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return Manifest(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The element's document must stay undisposed while this reads it. The overload above disposes
    /// it only after the bytes are copied out.
    /// </summary>
    public static SignedManifest? Manifest(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The two members of api.md 4.31.
        var manifest = Json.String(root, "manifest");
        if (manifest is null ||
            !root.TryGetProperty("signature", out var signature) ||
            signature.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var keyId = Json.String(signature, "key_id");
        var algorithm = Json.String(signature, "alg");
        var value = Json.String(signature, "value");
        if (keyId is null || algorithm is null || value is null)
        {
            return null;
        }

        byte[] bytes;
        try
        {
            // Decoding copies the bytes out of the document, so they outlive its disposal.
            bytes = Convert.FromBase64String(manifest);
        }
        catch (FormatException)
        {
            return null;
        }

        // Non-empty and at most 4 MiB once decoded.
        if (bytes.Length == 0 || bytes.Length > 4 * 1024 * 1024)
        {
            return null;
        }

        return new SignedManifest
        {
            ManifestBytes = bytes,
            KeyId = keyId,
            Algorithm = algorithm,
            SignatureValue = value,
        };
    }

    /// <summary>
    /// Fails unless the answer lists exactly the asked objects, in the same order. A name asked
    /// twice must come back twice, at the same places.
    /// </summary>
    public static IReadOnlyList<DownloadUrl>? Urls(byte[] body, IReadOnlyList<string> asked)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("urls", out var urls) ||
                urls.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var parsed = new List<DownloadUrl>();
            foreach (var item in urls.EnumerateArray())
            {
                var objectName = Json.String(item, "object");
                var value = Json.String(item, "url");
                if (objectName is null || value is null || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
                {
                    return null;
                }

                // One entry without a valid expiry fails the whole answer.
                if (!Json.TryRequiredTimestamp(item, "expires_at", out var expiresAt))
                {
                    return null;
                }

                parsed.Add(new DownloadUrl { Object = objectName, Url = uri, ExpiresAt = expiresAt });
            }

            // One answer entry per asked object, in the same order.
            if (parsed.Count != asked.Count)
            {
                return null;
            }

            for (var i = 0; i < parsed.Count; i++)
            {
                if (!string.Equals(parsed[i].Object, asked[i], StringComparison.Ordinal))
                {
                    return null;
                }
            }

            return parsed;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes {"objects":[...]} in the given order. An empty list gives an empty array.
    /// </summary>
    public static byte[] UrlRequest(IReadOnlyList<string> objects)
    {
        using var stream = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("objects");
            foreach (var name in objects)
            {
                writer.WriteStringValue(name);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The writer is disposed first, which flushes it. Reading the stream any earlier could
        // miss buffered bytes.
        return stream.ToArray();
    }
}
