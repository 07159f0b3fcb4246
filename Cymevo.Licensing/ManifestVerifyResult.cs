using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Cymevo.Licensing;

/// <summary>What <see cref="ReleaseManifestVerifier.Verify"/> decided, with every error it found.</summary>
public sealed class ManifestVerifyResult
{
    internal ManifestVerifyResult(ManifestVerifyStatus status, ReleaseManifest? manifest, string? keyId, IReadOnlyList<string> errors)
    {
        Status = status;
        Manifest = manifest;
        KeyId = keyId;
        Errors = errors;
    }

    public ManifestVerifyStatus Status { get; }

    /// <summary>Set once the signature verified and the bytes parsed, also when rules are violated.</summary>
    public ReleaseManifest? Manifest { get; }

    /// <summary>The key that signed the manifest; null until the signature verified.</summary>
    public string? KeyId { get; }

    /// <summary>Empty exactly when the status is Valid.</summary>
    public IReadOnlyList<string> Errors { get; }

    [MemberNotNullWhen(true, nameof(Manifest), nameof(KeyId))]
    public bool IsValid => Status == ManifestVerifyStatus.Valid;
}
