using Cymevo.Updater;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// Ein Objekt, das geholt werden muss – unter seinem <b>eigenen</b> Schlüssel.
/// </summary>
public sealed record FetchItem(string Sha256, string ObjectKey, long ObjectSize, long Size);

/// <summary>
/// Was eine Installation tun WÜRDE, bevor sie es tut.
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

    /// <summary>Die gewählte Betriebsart.</summary>
    public InstallMode Mode { get; }

    public VerifiedRelease Release { get; }

    /// <summary>Was schon da ist – Grundlage des Änderungsbetrags.</summary>
    public VerifiedRelease? Installed { get; }

    /// <summary>
    /// Counts every manifest file, including those left untouched.
    /// </summary>
    public int FilesTotal => Release.Manifest.Files.Count;

    /// <summary>Was NICHT auf dem Platz steht und geholt werden muss.</summary>
    public IReadOnlyList<FetchItem> Fetch { get; }

    /// <summary>
    /// Die Dateien, die auf den Platz GESCHRIEBEN werden.
    /// </summary>
    public int FilesToWrite { get; }

    /// <summary>
    /// Counts every written file, duplicates included. FileBytes counts each fetched object once:
    /// two 10-byte files with equal hashes give 20 here and 10 there.
    /// </summary>
    public long BytesToWrite { get; }

    /// <summary>
    /// Die zu holende Datenmenge – VOR der Entpackung.
    /// </summary>
    public long ObjectBytes => Fetch.Sum(f => f.ObjectSize);

    /// <summary>
    /// Die Datenmenge der geholten Objekte – NACH der Entpackung.
    /// </summary>
    public long FileBytes => Fetch.Sum(f => f.Size);
}
