namespace Cymevo.Launcher.Releases;

/// <summary>
/// The replaced installation's own two files, as they stand on disk
/// (<c>ManifestStore</c>'s ManifestPath/SignaturePath): the signed proof
/// the helper re-verifies before it touches the payload, never a file the API
/// answered. Without them no request exists, and without a request the
/// removal has nothing to ask for - the launcher applies no removal it cannot
/// request.
/// </summary>
public sealed record RemovalCopies(string ReleaseId, ReadOnlyMemory<byte> Manifest, ReadOnlyMemory<byte> SignatureFile);
