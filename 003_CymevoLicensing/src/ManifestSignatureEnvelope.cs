using System;
using System.Diagnostics.CodeAnalysis;

namespace Cymevo.Licensing;

/// <summary>
/// The detached signature file <c>install.manifest.sig.json</c>.
/// </summary>
public sealed class ManifestSignatureEnvelope
{
    private ManifestSignatureEnvelope(string algorithm, string keyId, byte[] signature)
    {
        Algorithm = algorithm;
        KeyId = keyId;
        Signature = signature;
    }

    /// <summary><c>alg</c>, as written.</summary>
    public string Algorithm { get; }

    /// <summary><c>key_id</c>.</summary>
    public string KeyId { get; }

    /// <summary><c>value</c>, decoded.</summary>
    public byte[] Signature { get; }

    public static byte[] Build(string keyId, byte[] signature)
    {
        throw new NotImplementedException();
    }

    public static bool TryParse(byte[] bytes, [MaybeNullWhen(false)] out ManifestSignatureEnvelope envelope, [NotNullWhen(false)] out string? error)
    {
        throw new NotImplementedException();
    }
}
