using Cymevo.Updater;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// An object that must be fetched, under its <b>own</b> key.
/// </summary>
public sealed record FetchItem(string Sha256, string ObjectKey, long ObjectSize, long Size);

/// <summary>
/// What an installation would do, before it does it.
/// </summary>
public sealed class InstallPlan
{
    /// <summary>
    /// Fetch is deduplicated by hash, so Fetch.Count can be smaller than FilesToWrite.
    /// </summary>
    internal InstallPlan(
        InstallMode mode, VerifiedRelease release, VerifiedRelease? installed,
        IReadOnlyList<FetchItem> fetch, int filesToWrite, long bytesToWrite)
    {
        Mode = mode;
        Release = release;
        Installed = installed;
        Fetch = fetch;
        FilesToWrite = filesToWrite;
        BytesToWrite = bytesToWrite;
    }

    /// <summary>The chosen mode.</summary>
    public InstallMode Mode { get; }

    public VerifiedRelease Release { get; }

    /// <summary>What is already there: the basis of the amount of change.</summary>
    public VerifiedRelease? Installed { get; }

    /// <summary>
    /// Counts every manifest file, including those left untouched.
    /// </summary>
    public int FilesTotal => Release.Manifest.Files.Count;

    /// <summary>What is not on the disk and must be fetched.</summary>
    public IReadOnlyList<FetchItem> Fetch { get; }

    /// <summary>
    /// The files that are written to the disk.
    /// </summary>
    public int FilesToWrite { get; }

    /// <summary>
    /// Counts every written file, duplicates included. FileBytes counts each fetched object once:
    /// two 10-byte files with equal hashes give 20 here and 10 there.
    /// </summary>
    public long BytesToWrite { get; }

    /// <summary>
    /// The amount of data to fetch, before decompression.
    /// </summary>
    public long ObjectBytes => Fetch.Sum(f => f.ObjectSize);

    /// <summary>
    /// The amount of data of the fetched objects, after decompression.
    /// </summary>
    public long FileBytes => Fetch.Sum(f => f.Size);
}
