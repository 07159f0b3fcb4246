namespace Cymevo.Launcher.Releases;

/// <summary>Where a job's files are, for the launcher that wrote them and the discard.</summary>
public sealed record JobFiles(string JobPath, string ManifestPath, string SignaturePath, string CacheDirectory)
{
    /// <summary>
    /// The proofs of the installations a cross-year update replaces, in
    /// the order the proofs are named. Optional: absent, the job is the
    /// plain update; present, the helper removes those
    /// installs after the staged update succeeds or not at all.
    /// </summary>
    public IReadOnlyList<JobRemovalFiles> Removals { get; init; } = Array.Empty<JobRemovalFiles>();
}
