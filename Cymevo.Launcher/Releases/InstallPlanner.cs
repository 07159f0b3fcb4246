/*
 * Works out, for each file in the target manifest, whether it must be written, and gathers the
 * distinct objects to fetch into an InstallPlan. If the install folder is absent, every file is
 * needed. In verify mode (Repair, or nothing installed), each file's length and hash on disk are
 * checked. Otherwise a file counts as current when the installed manifest lists it unchanged and
 * its length on disk still matches. The fetch list holds one item per hash, while the file and
 * byte counts include every needed file.
 */
using Cymevo.Updater;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// Sorts a release against what is already on the disk.
/// </summary>
internal static class InstallPlanner
{
    public static InstallPlan Create(
        VerifiedRelease target, VerifiedRelease? installed, InstallMode mode,
        IProgress<(int Done, int Total)>? hashing, CancellationToken cancellationToken)
    {
        var directory = target.InstallDirectory;
        var files = target.Manifest.Files;
        var present = Directory.Exists(directory);

        // Repair trusts no attribute: the content is checked.
        var verify = present && (mode == InstallMode.Repair || installed is null);

        // Stays null when nothing is installed; Unchanged then returns false for every file.
        var before = installed?.Manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var fetch = new List<FetchItem>();
        var fetchKeys = new HashSet<string>(StringComparer.Ordinal);
        var filesToWrite = 0;
        long bytesToWrite = 0;

        for (var index = 0; index < files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The manifest itself carries the key the object is stored under.
            var file = files[index];

            bool needed;
            if (!present)
            {
                needed = true;
            }
            else if (verify)
            {
                // Matches compares the length first, so a file of the wrong size is never hashed.
                needed = !Matches(ManifestFiles.FullPath(directory, file.Path), file.Size, file.Sha256);
            }
            else
            {
                needed = !Unchanged(before, file) || !SizeOnDisk(ManifestFiles.FullPath(directory, file.Path), file.Size);
            }
            if (verify)
            {
                // Reported for every file, needed or not, so Done reaches Total when the loop
                // ends.
                hashing?.Report((index + 1, files.Count));
            }

            if (!needed)
            {
                continue;
            }

            filesToWrite++;
            bytesToWrite += file.Size;
            // Files with the same content share one object: two needed 10-byte files with equal
            // Sha256 give FilesToWrite 2 and BytesToWrite 20, but a single FetchItem, so FileBytes
            // is 10.
            if (fetchKeys.Add(file.Sha256))
            {
                fetch.Add(new FetchItem(file.Sha256, file.Object, file.ObjectSize, file.Size));
            }
        }

        return new InstallPlan(mode, target, installed, fetch, filesToWrite, bytesToWrite);
    }

    private static bool Unchanged(IReadOnlyDictionary<string, ReleaseManifestFile>? before, ReleaseManifestFile file)
        => before is not null
            && before.TryGetValue(file.Path, out var was)
                // The ordinal name counts too, not only the case-blind lookup key.
                && string.Equals(was.Path, file.Path, StringComparison.Ordinal)
                && was.Size == file.Size
                && string.Equals(was.Sha256, file.Sha256, StringComparison.Ordinal);

    private static bool SizeOnDisk(string path, long size)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length == size;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as changed, so it is written again instead of ending the
            // plan.
            return false;
        }
    }

    private static bool Matches(string path, long size, string sha256)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                && info.Length == size
                && string.Equals(ReleaseCache.Hash(path), sha256, StringComparison.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
