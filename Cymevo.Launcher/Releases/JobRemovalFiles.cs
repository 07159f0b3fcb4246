namespace Cymevo.Launcher.Releases;

/// <summary>One replaced installation's two job files, the <c>remove</c> member's "manifest"/"signature".</summary>
public sealed record JobRemovalFiles(string ReleaseId, string ManifestPath, string SignaturePath);
