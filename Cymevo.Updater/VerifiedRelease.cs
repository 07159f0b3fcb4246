using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>
/// A release whose manifest and signature file were verified, together with the install
/// folder it applies to.
/// </summary>
public sealed class VerifiedRelease
{
    internal VerifiedRelease(ReleaseManifest manifest, byte[] manifestBytes, byte[] signatureFileBytes,
        string keyId, string installDirectory)
    {
        Manifest = manifest;
        // The arrays are stored as given, and the ReadOnlyMemory views expose these same arrays;
        // changing them later changes the verified bytes.
        ManifestBytesCopy = manifestBytes;
        SignatureBytesCopy = signatureFileBytes;
        KeyId = keyId;
        InstallDirectory = installDirectory;
    }

    public ReleaseManifest Manifest { get; }

    /// <summary>The key id from the signature file.</summary>
    public string KeyId { get; }

    public string InstallDirectory { get; }

    /// <summary>The verified manifest bytes.</summary>
    public ReadOnlyMemory<byte> ManifestBytes { get => ManifestBytesCopy; }

    /// <summary>The verified signature document bytes.</summary>
    public ReadOnlyMemory<byte> SignatureFileBytes { get => SignatureBytesCopy; }

    internal byte[] ManifestBytesCopy { get; }

    internal byte[] SignatureBytesCopy { get; }
}
