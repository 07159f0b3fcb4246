using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cymevo.Launcher.Diagnostics;

namespace Cymevo.Launcher.Releases;

/// <summary>The outcome of one eviction pass.</summary>
/// <param name="FilesDeleted">How many files were deleted.</param>
/// <param name="BytesDeleted">How many bytes were deleted.</param>
/// <param name="BytesKept">How many bytes remained, including those referenced by installed files.</param>
public sealed record CacheEviction(int FilesDeleted, long BytesDeleted, long BytesKept);

/// <summary>
/// The folder of compressed objects, one file per SHA-256.
/// </summary>
/// <remarks>
/// <para>
/// Eviction relies on modification times: opening a file does not change them, so
/// <see cref="MarkUsed"/> is called whenever an object is taken from the folder.
/// </para>
/// </remarks>
public sealed class ReleaseCache
{
    /// <summary>The size limit, four gebibytes.</summary>
    public const long DefaultLimitBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>How long an unreferenced file is kept.</summary>
    public static readonly TimeSpan UnusedFor = TimeSpan.FromDays(30);

    /// <summary>How long an unreferenced partial download is kept.</summary>
    public static readonly TimeSpan PartialKeptFor = TimeSpan.FromDays(7);

    private const string ObjectSuffix = ".br";
    private const string PartSuffix = ".br.part";

    public ReleaseCache(string folder, System.TimeProvider time, ILauncherLog log, long limitBytes = DefaultLimitBytes)
    {
        // A relative folder would resolve against the current directory, which can differ between
        // runs, so it is refused.
        if (!Path.IsPathFullyQualified(folder))
        {
            throw new ArgumentException("The cache folder must be absolute.", nameof(folder));
        }

        // Trimming the separator keeps the folder in one form: "C:\cache\" and "C:\cache" both
        // become "C:\cache".
        Folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        _time = time;
        _log = log;
        LimitBytes = limitBytes;
    }

    /// <summary>The folder, without a trailing separator.</summary>
    public string Folder { get; }

    /// <summary>The size limit this cache is evicted towards.</summary>
    public long LimitBytes { get; }

    /// <summary>The path of a plain file, named by its SHA-256.</summary>
    public string FilePath(string sha256) => Path.Combine(Folder, Checked(sha256));

    /// <summary>The path of a compressed object, named by its SHA-256 and suffixed <c>.br</c>.</summary>
    public string ObjectPath(string sha256) => Path.Combine(Folder, Checked(sha256) + ObjectSuffix);

    /// <summary>The path of a partially downloaded object. Never a name an installation asks for.</summary>
    public string PartPath(string sha256) => Path.Combine(Folder, Checked(sha256) + PartSuffix);

    /// <summary>Creates the folder if it does not exist.</summary>
    public void EnsureFolder() => Directory.CreateDirectory(Folder);

    /// <summary>Whether a plain file of that size and hash is in the cache. A hit is used.</summary>
    public bool HasFile(long size, string sha256)
    {
        var path = FilePath(sha256);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }

            // The size is compared first, so the file is hashed only when the sizes already agree.
            // A mismatched file is removed so the download that follows can replace it.
            if (info.Length == size && string.Equals(Hash(path), sha256, StringComparison.Ordinal))
            {
                // Refreshing the modification time makes eviction treat this file as recently
                // used.
                MarkUsed(path);
                return true;
            }

            _log.Write(LauncherLogLevel.Warning, $"cache: a cached file did not match its hash and was deleted ({Short(sha256)})");
            File.Delete(path);
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Either the file could not be read or could not be removed; the download goes on
            // regardless, and removal is tried again on the next run.
            return false;
        }
    }

    /// <summary>
    /// Removes the object and any partial download of it, so that an interrupted decompress
    /// is retried. A file that cannot be removed is left for the next run.
    /// </summary>
    public void DiscardObject(string sha256)
    {
        TryDelete(ObjectPath(sha256));
        TryDelete(PartPath(sha256));
    }

    /// <summary>Deletes what the limit and the retention periods call for, and reports what was deleted.</summary>
    /// <param name="keep">
    /// The objects the remembered manifests reference. Never deleted here: a version whose
    /// objects are missing cannot be restored, so shrinking the cache below them is refused.
    /// </param>
    public CacheEviction Evict(System.Collections.Generic.IReadOnlySet<string> keep)
    {
        // One reading of the clock for the whole pass, so every file's age is measured from the
        // same instant.
        var now = _time.GetUtcNow();
        var deletable = new System.Collections.Generic.List<(FileInfo File, string Sha256)>();
        var deleted = 0;
        long deletedBytes = 0;

        if (!Directory.Exists(Folder))
        {
            return new CacheEviction(0, 0, 0);
        }

        IEnumerable<FileInfo> files;
        long kept;
        try
        {
            // ToList finishes the listing inside the try, so listing errors are caught here and
            // not in the loop below, and the loop's deletions never touch a listing still in
            // progress.
            files = new DirectoryInfo(Folder).EnumerateFiles().ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new CacheEviction(0, 0, 0);
        }

        foreach (var file in files)
        {
            var name = file.Name;
            var sha256 = ShaOf(name, out var partial);
            var referenced = sha256 is not null && keep.Contains(sha256);
            // Example: a file last written 10 days ago is 10 days old. An unreferenced partial of
            // that age is deleted, while an object of that age stays unless the size limit is
            // exceeded.
            var age = now - new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);

            // Names that are not hashes go after one day. Referenced files are never deleted here.
            // Other objects go after 30 days, and partial downloads after 7.
            if (sha256 is null ? age > TimeSpan.FromDays(1) : !referenced && (age > UnusedFor || (partial && age > PartialKeptFor)))
            {
                if (TryDelete(file.FullName))
                {
                    deleted++;
                    deletedBytes += file.Length;
                }
            }
            else if (sha256 is not null)
            {
                // Referenced files are added too, so their bytes count towards the limit, although
                // the loop below skips them.
                deletable.Add((file, sha256));
            }
        }

        // If referenced files alone exceed the limit, every unreferenced file is deleted and the
        // pass ends above it. With a 4 GiB limit and 5 GiB referenced, 5 GiB are reported as kept.
        kept = deletable.Sum(p => p.File.Length);
        // Oldest first, so the least recently used files go first.
        foreach (var (file, sha256) in deletable.OrderBy(p => p.File.LastWriteTimeUtc).Where(p => !keep.Contains(p.Sha256)))
        {
            // Checked before each deletion, so the pass stops as soon as the total reaches the
            // limit.
            if (kept <= LimitBytes)
            {
                break;
            }

            if (TryDelete(file.FullName))
            {
                deleted++;
                deletedBytes += file.Length;
                // A file that could not be deleted still counts, so the next oldest is tried.
                kept -= file.Length;
            }
        }

        if (deleted > 0)
        {
            _log.Write(LauncherLogLevel.Information, $"cache: evicted {deleted} files, {deletedBytes} bytes; {kept} bytes kept");
        }

        return new CacheEviction(deleted, deletedBytes, kept);
    }

    internal void MarkUsed(string path)
    {
        try
        {
            // Uses the same clock as Evict, so ages are comparable.
            File.SetLastWriteTimeUtc(path, _time.GetUtcNow().UtcDateTime);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only the eviction order is affected, and eviction deletes nothing that is still referenced.
        }
    }

    internal static string Hash(string path)
    {
        // Sharing with delete lets another file operation remove the file while it is being
        // hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
        // Lowercase hex matches the form IsSha256 accepts and the ordinal comparison in HasFile.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    internal static string Short(string sha256) => sha256.Length < 8 ? sha256 : sha256[..8];

    internal static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// 64 characters is 32 bytes in hex. Uppercase digits are rejected, so each hash has exactly
    /// one file name.
    /// </summary>
    internal static bool IsSha256(string? text) =>
        text is { Length: 64 } && text.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    private static string Checked(string sha256) =>
        IsSha256(sha256) ? sha256 : throw new ArgumentException("Not a lowercase SHA-256.", nameof(sha256));

    /// <summary>The hash a cache file stands for, and whether that file is a partial download.</summary>
    private static string? ShaOf(string name, out bool partial)
    {
        // A plain file, its object and its partial download all map to the same hash, so a single
        // entry in the keep set covers all three.
        partial = name.EndsWith(PartSuffix, StringComparison.Ordinal);
        var stem = partial
            ? name[..^PartSuffix.Length]
            : name.EndsWith(ObjectSuffix, StringComparison.Ordinal)
                ? name[..^ObjectSuffix.Length]
                : name;
        return IsSha256(stem) ? stem : null;
    }

    private readonly System.TimeProvider _time;
    private readonly ILauncherLog _log;
}
