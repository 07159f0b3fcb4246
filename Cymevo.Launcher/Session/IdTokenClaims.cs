using System.Text.Json;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Session;

/// <summary>
/// Reads the two identity claims a first sign-in enrolls from an OpenID Connect id token's
/// payload. Pure on purpose; not a validator. This applies no signature/audience/issuer checks;
/// the payload is not decoded through a JWT library. Never carries authority.
/// </summary>
internal static class IdTokenClaims
{
    /// <returns>Whether the payload was a well-formed JSON object.</returns>
    public static bool TryRead(string idToken, out string? subject, out string? email)
    {
        subject = null;
        email = null;
        // Expects the compact header.payload.signature form; only the middle segment is used.
        string[] parts = idToken.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }

        // Maps the base64url alphabet back to standard base64.
        string encoded = parts[1].Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. A length of 22 gets two '=', and 24 gets none; 21 gets
        // three, which FromBase64String rejects.
        encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
        byte[] payload;
        try
        {
            payload = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            JsonElement root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return false;
            }

            // A missing or non-string claim leaves it null while still returning true.
            subject = root.TryGetProperty("sub", out JsonElement sub) && sub.ValueKind is JsonValueKind.String
                ? sub.GetString()
                : null;
            email = root.TryGetProperty("email", out JsonElement mail) && mail.ValueKind is JsonValueKind.String
                ? mail.GetString()
                : null;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        finally
        {
            // Clears the decoded claims on every path after decoding.
            Array.Clear(payload);
        }
    }

    /// <summary>
    /// Builds a structurally valid, unsigned id token carrying just the two claims this launcher
    /// reads.
    /// </summary>
    internal static string Create(string subject, string email)
    {
        // The header says alg none and the signature is the literal "sig". TryRead accepts it
        // because it checks only shape.
        return Wrap("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." +
            Wrap(JsonSerializer.Serialize(new Dictionary<string, string> { ["sub"] = subject, ["email"] = email })) + ".sig";
    }

    internal static string Wrap(string json) => Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(json));
}
