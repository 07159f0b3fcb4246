using System.Text.Json;
using Cymevo.Launcher.Platform;
using Cymevo.Licensing;
using JobPath = Cymevo.UpdateHelper.JobPath;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// Writes one update job: the .json job, the manifest and its signature
/// duplicated into the jobs folder beside it, and the cache folder. Each file
/// goes via a temp file replaced into place so the helper never reads a
/// half-written job. Helper folders are user-writable, so every named path is
/// checked by PathProblem.
/// </summary>
public static class UpdateJobFile
{
    public const string FolderName = "jobs";
    public const string RemoveMember = "remove";

    /// <param name="removals">
    /// The replaced installs of a cross-year update, in the proofs'
    /// order. Empty (the default) is the plain one-year update.
    /// </param>
    /// <param name="replaceClassic">
    /// Writes the <c>replace_classic</c> member into the job; the plain
    /// one-year update leaves it false.
    /// </param>
    public static JobFiles? Write(
        string jobsFolder,
        string cacheDirectory,
        string releaseId,
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> signatureFile,
        out JobWriteFailure failure,
        out string problem,
        bool replaceClassic = false,
        IReadOnlyList<RemovalCopies>? removals = null)
    {
        // Every return before the write step reports a refused path. It becomes WriteFailed only
        // once writing starts.
        failure = JobWriteFailure.PathRefused;
        // A null list is the plain one-year update, the same as an empty one.
        removals ??= Array.Empty<RemovalCopies>();
        if (!PayloadGrammar.IsUuid(releaseId))
        {
            problem = "the release id is not a lowercase UUIDv7";
            return null;
        }

        // At most eight lowercase UUIDv7 ids, neither the target's own nor
        // repeated.
        if (removals.Count > Cymevo.Updater.UpdateJob.MaxRemovals
            || removals.Any(r => !PayloadGrammar.IsUuid(r.ReleaseId) || r.ReleaseId == releaseId)
            || removals.DistinctBy(r => r.ReleaseId, StringComparer.Ordinal).Count() != removals.Count)
        {
            problem = "the installations to remove are not as the helper accepts them";
            return null;
        }

        // Names derive from the ids, e.g. job "<id>.json" and removal copy
        // "<id>.remove.manifest.json". Distinct ids keep every path distinct.
        var files = new JobFiles(
            Path.Combine(jobsFolder, releaseId + ".json"),
            Path.Combine(jobsFolder, releaseId + ".manifest.json"),
            Path.Combine(jobsFolder, releaseId + ".manifest.sig.json"),
            cacheDirectory)
        {
            Removals = removals.Select(r => new JobRemovalFiles(
                r.ReleaseId,
                Path.Combine(jobsFolder, r.ReleaseId + ".remove.manifest.json"),
                Path.Combine(jobsFolder, r.ReleaseId + ".remove.manifest.sig.json"))).ToList(),
        };
        // The cache folder is checked like the files even though nothing is written into it here.
        var paths = new List<(string Role, string Path)>
        {
            ("the job path", files.JobPath),
            ("the manifest path", files.ManifestPath),
            ("the signature path", files.SignaturePath),
            ("the cache folder", files.CacheDirectory),
        };
        paths.AddRange(files.Removals.SelectMany(r => new[]
        {
            ("a removal's manifest copy", r.ManifestPath),
            ("a removal's signature copy", r.SignaturePath),
        }));
        // The first refused path ends the call before anything is created on disk.
        foreach (var (role, path) in paths)
        {
            var reason = PathProblem(path);
            if (reason != null)
            {
                problem = $"{role} {reason}";
                return null;
            }
        }

        failure = JobWriteFailure.WriteFailed;
        try
        {
            Directory.CreateDirectory(jobsFolder);

            // && stops at the first failed write, so later files are not attempted.
            var wrote = WriteFile(files.ManifestPath, manifest)
                && WriteFile(files.SignaturePath, signatureFile);
            for (var i = 0; wrote && i < removals.Count; i++)
            {
                wrote = WriteFile(files.Removals[i].ManifestPath, removals[i].Manifest.Span)
                    && WriteFile(files.Removals[i].SignaturePath, removals[i].SignatureFile.Span);
            }

            // The removal copies and signatures land before the job file that
            // names them, so the helper never reads a removal the job mentions
            // without the files behind it.
            if (!wrote || !WriteFile(files.JobPath, Json(releaseId, files, replaceClassic)))
            {
                // Partial files are removed so no orphaned copies stay in the jobs folder.
                Delete(files);
                problem = "a job file could not be written";
                return null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Delete(files);
            problem = $"a job file could not be written ({ex.GetType().Name})";
            return null;
        }

        failure = JobWriteFailure.None;
        problem = string.Empty;
        return files;
    }

    /// <summary>The shared path check, drive type included (helper folders are user-writable).</summary>
    public static string? PathProblem(string path)
    {
        var problem = JobPath.Problem(path);
        if (problem != null) return problem;
        var type = DriveType.Unknown;
        try
        {
            // The first character is read as the drive letter, e.g. "C" for "C:\jobs".
            type = new DriveInfo(path[..1]).DriveType;
        }
        catch (ArgumentException)
        {
            // Not a rooted drive / a UNC path: not on a fixed drive.
        }
        // Unknown, from a path DriveInfo rejects, counts as refused, as do removable and network
        // drives.
        return type == DriveType.Fixed ? null : "is not on a local fixed drive";
    }

    /// <summary>Removes a job's files; missing files are not an error.</summary>
    public static void Delete(JobFiles files)
    {
        // The job file goes first, so no job stays behind naming copies already deleted.
        ReleaseCache.TryDelete(files.JobPath);
        ReleaseCache.TryDelete(files.ManifestPath);
        ReleaseCache.TryDelete(files.SignaturePath);
        foreach (var removal in files.Removals)
        {
            ReleaseCache.TryDelete(removal.ManifestPath);
            ReleaseCache.TryDelete(removal.SignaturePath);
        }
    }

    // Exactly the documented members (release_id, manifest_path,
    // signature_path, cache_dir, and - when replacing a classic - replace_classic,
    // and - for a cross-year update - remove with each installation's
    // release_id plus the paths of its own two files); no "force". Not
    // indented, and UTF-8 without a BOM.
    internal static byte[] Json(string releaseId, JobFiles files, bool replaceClassic = false)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray reads the stream.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("release_id", releaseId);
            writer.WriteString("manifest_path", files.ManifestPath);
            writer.WriteString("signature_path", files.SignaturePath);
            writer.WriteString("cache_dir", files.CacheDirectory);
            if (replaceClassic)
            {
                // Immediately after cache_dir, before remove.
                writer.WriteBoolean("replace_classic", true);
            }

            // This is left out when empty, so a plain job has only the four path members, plus
            // replace_classic when set.
            if (files.Removals.Count > 0)
            {
                // Each installation's own manifest and signature copies, in
                // the order the files were written in.
                writer.WriteStartArray(RemoveMember);
                foreach (var removal in files.Removals)
                {
                    writer.WriteStartObject();
                    writer.WriteString("release_id", removal.ReleaseId);
                    writer.WriteString("manifest_path", removal.ManifestPath);
                    writer.WriteString("signature_path", removal.SignaturePath);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    // The same temp-then-replace as the launcher's own stores, so a power cut
    // never leaves the helper a file whose contents it could mistake for a
    // whole one.
    private static bool WriteFile(string path, ReadOnlySpan<byte> bytes)
    {
        // FileMode.Create overwrites a temp file left by an earlier attempt.
        var temp = path + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Contents reach the disk before the replace makes them visible under the real name.
                stream.Flush(flushToDisk: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A write that fails partway leaves no temp file behind in the jobs folder.
            ReleaseCache.TryDelete(temp);
            throw;
        }
        // A failed replace returns false, which the caller treats as a write failure.
        return NativeFiles.Replace(temp, path);
    }
}
