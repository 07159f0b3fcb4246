using System.IO;
using System.Runtime.ExceptionServices;

namespace Cymevo.Updater;

/// <summary>
/// Turns a target release, and optionally the installed release or a folder being replaced,
/// into an ordered list of one-file actions. It hashes the target's files against what is on
/// disk and never writes or deletes anything itself. A planned path that is a directory on
/// disk, a file in the way of a needed directory and a foreign sidecar beside a planned path
/// are all refused before anything is changed.
/// </summary>
/// <remarks>
/// A file counts as unchanged only when both its size and its SHA-256 match the target's.
/// </remarks>
internal static class UpdatePlanner
{
    /// <summary>
    /// Plans the target over a foreign launcher folder: every file and directory the folder
    /// holds is owned by the plan and is removed unless the target ships it.
    /// </summary>
    internal static UpdatePlan CreateReplacing(VerifiedRelease target, LauncherFolderState foreign, int parallelism)
    {
        // Only a foreign folder is accepted here; its whole file and directory listing becomes the
        // replaced set.
        if (foreign.Kind != LauncherFolderKind.Foreign)
        {
            throw new ArgumentException("Not a foreign launcher folder.", nameof(foreign));
        }

        // A foreign folder has no installed release, so its own listings are the only source of
        // deletions.
        return Create(target, installed: null, parallelism, foreign.Files, foreign.Directories,
            replacesClassic: false);
    }

    /// <summary>
    /// Every payload file the target ships, plus the target's own manifest and signature, each
    /// with the size and hash it must have once the plan has run.
    /// </summary>
    internal static IReadOnlyList<(string Path, FileVersion Version)> WantedFiles(VerifiedRelease release)
    {
        // The capacity leaves room for every payload file plus the manifest and the signature.
        var wanted = new List<(string Path, FileVersion Version)>(release.Manifest.Files.Count + 2);
        foreach (var file in release.Manifest.Files)
        {
            wanted.Add((file.Path, new FileVersion(file.Size, file.Sha256)));
        }

        // The manifest and signature are planned like payload files, from the verified bytes, so
        // an identical copy already on disk is left alone.
        wanted.Add(("install.manifest.json", FileHasher.VersionOf(release.ManifestBytesCopy)));
        wanted.Add(("install.manifest.sig.json", FileHasher.VersionOf(release.SignatureBytesCopy)));
        return wanted;
    }

    /// <summary>
    /// Builds the plan. <paramref name="installed"/> is the release now installed, if any;
    /// <paramref name="classic"/> is a classic installation being replaced, if any. Reads the
    /// disk but changes nothing.
    /// </summary>
    internal static UpdatePlan Create(VerifiedRelease target, VerifiedRelease? installed, int parallelism,
        InstallFolderState? classic = null)
    {
        // A null classic is allowed and means a plain update; a folder state of any other kind is
        // refused.
        if (classic is { Kind: not InstallFolderKind.Classic })
        {
            throw new ArgumentException("Not a classic installation.", nameof(classic));
        }

        // A classic installation's payload is owned whole: its files go with it, and the
        // directories it created are removed here.
        return Create(target, installed, parallelism,
            classic?.Files ?? Array.Empty<string>(), classic?.Directories ?? Array.Empty<string>(),
            replacesClassic: classic is not null);
    }

    private static UpdatePlan Create(VerifiedRelease target, VerifiedRelease? installed, int parallelism,
        IReadOnlyList<string> replacedFiles, IReadOnlyList<string> replacedDirectories, bool replacesClassic)
    {
        var directory = target.InstallDirectory;
        var wanted = WantedFiles(target);
        // A zero or negative count becomes one worker, so ParallelOptions never sees 0 and never
        // takes -1 as unbounded.
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism) };

        // Hashing runs in parallel; a worker's failure is taken out of the AggregateException
        // and rethrown as it was raised.
        var writes = new PlanEntry?[wanted.Count];
        // Each worker fills only its own slot, so no lock is needed and the results keep the order
        // of wanted.
        Run(() => Parallel.For(0, wanted.Count, options, i =>
        {
            writes[i] = PlanWrite(directory, wanted[i].Path, wanted[i].Version);
        }));

        // Paths compare without case, as Windows names do: an installed 'Lib/A.dll' is kept when
        // the target ships 'lib/a.dll'.
        var keep = new HashSet<string>(wanted.Select(w => w.Path), StringComparer.OrdinalIgnoreCase);
        // Only installed paths that the target drops and that still exist are deleted; a file
        // already gone is not an error.
        var gone = installed is null
            ? new List<string>()
            : installed.Manifest.Files
                .Select(f => f.Path)
                .Where(p => !keep.Contains(p) && File.Exists(PlanPaths.Full(directory, p)))
                .ToList();
        // The replaced folder's own files are removed too, unless the target ships them.
        gone.AddRange(replacedFiles.Where(p => !keep.Contains(p)));
        // A delete records the hash of the file it removes and has no new version.
        var deletes = new PlanEntry?[gone.Count];
        Run(() => Parallel.For(0, gone.Count, options, i =>
        {
            deletes[i] = new PlanEntry(gone[i], PlanOperation.Delete, Hash(directory, gone[i]), null);
        }));

        // The manifest and its signature come last: until they change, the record and the
        // tree describe the same release.
        var entries = writes.OfType<PlanEntry>().Concat(deletes.OfType<PlanEntry>())
            .OrderBy(e => SwapOrder(e.Path)).ThenBy(e => e.Path, StringComparer.Ordinal).ToList();
        // The check covers the full sorted list, so any stray sidecar fails the plan before it is
        // returned.
        foreach (var entry in entries)
        {
            RefuseForeignSidecars(directory, entry.Path);
        }

        // When nothing is to be done, no install level counts as created. Directories to remove
        // are listed deepest first, so a child goes before its parent.
        return new UpdatePlan {
            ReleaseId = target.Manifest.ReleaseId,
            Entries = entries,
            InstallLevelsCreated = entries.Count == 0 ? 0 : MissingLevels(directory, InstallLocations.CreatableLevels(target.Manifest)),
            CreateDirectories = DirectoriesToCreate(directory, entries),
            RemoveDirectories = Deepest(DirectoriesToRemove(entries).Concat(replacedDirectories)),
            ReplacesClassic = replacesClassic,
        };
    }

    /// <summary>
    /// The removal of everything an installation's own records account for, and of nothing
    /// else: every manifest path of <paramref name="installed"/> and its manifest and
    /// signature, as far as they are present on disk. A recorded path that is a directory on
    /// disk, or that has a foreign sidecar beside it, fails the removal before anything is
    /// changed.
    /// </summary>
    internal static UpdatePlan CreateRemoval(VerifiedRelease installed, int parallelism)
    {
        var directory = installed.InstallDirectory;
        var owned = installed.Manifest.Files.Select(f => f.Path)
            .Concat(new[] { "install.manifest.json", "install.manifest.sig.json" }).ToList();
        // Every recorded path is checked before any hashing, so a single directory fails the whole
        // removal.
        foreach (var path in owned)
        {
            if (Directory.Exists(PlanPaths.Full(directory, path)))
            {
                throw new UpdateAbortException(HelperOutcome.IoError,
                    $"'{path}' is a directory on disk; nothing was changed");
            }
        }

        // Recorded files that are already missing are skipped, so a partly removed installation
        // can still be removed.
        var present = owned.Where(p => File.Exists(PlanPaths.Full(directory, p))).ToList();
        var deletes = new PlanEntry?[present.Count];
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism) };
        Run(() => Parallel.For(0, present.Count, options, i =>
        {
            deletes[i] = new PlanEntry(present[i], PlanOperation.Delete, Hash(directory, present[i]), null);
        }));

        // This is the same order as in Create: payload first, then the manifest, then its
        // signature.
        var entries = deletes.OfType<PlanEntry>()
            .OrderBy(e => SwapOrder(e.Path)).ThenBy(e => e.Path, StringComparer.Ordinal).ToList();
        foreach (var entry in entries)
        {
            RefuseForeignSidecars(directory, entry.Path);
        }

        // A removal creates nothing; every ancestor of a recorded path is a candidate for removal,
        // deepest first.
        return new UpdatePlan
        {
            ReleaseId = installed.Manifest.ReleaseId,
            Entries = entries,
            InstallLevelsCreated = 0,
            CreateDirectories = Array.Empty<string>(),
            RemoveDirectories = Deepest(owned.SelectMany(PlanPaths.Ancestors)),
            RemovesInstallation = true,
        };
    }

    private static PlanEntry? PlanWrite(string directory, string path, FileVersion wanted)
    {
        var full = PlanPaths.Full(directory, path);
        if (Directory.Exists(full))
        {
            // A directory is never overwritten by a file.
            throw new UpdateAbortException(HelperOutcome.IoError,
                $"'{path}' is a directory on disk; it is not touched");
        }

        if (!File.Exists(full))
        {
            // A missing file has no old version, and DirectoriesToCreate picks out new files by
            // that null.
            return new PlanEntry(path, PlanOperation.Write, null, wanted);
        }

        var existing = Hash(directory, path);
        // Size and hash both match: nothing to write.
        return existing == wanted ? null : new PlanEntry(path, PlanOperation.Write, existing, wanted);
    }

    private static FileVersion Hash(string directory, string path)
    {
        try
        {
            // Only I/O and access errors become an abort naming the path; any other exception
            // passes through unchanged.
            return FileHasher.VersionOfFile(PlanPaths.Full(directory, path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw UpdateAbortException.ForRead(path, ex);
        }
    }

    /// <summary>
    /// <c>install.manifest.json</c>, then its signature, are ordered after every other entry.
    /// </summary>
    private static int SwapOrder(string path) => path switch
    {
        "install.manifest.json" => 1,
        "install.manifest.sig.json" => 2,
        _ => 0,
    };

    /// <summary>
    /// A new or backup sidecar beside a planned path that is already there is refused: it is
    /// not the updater's, and removing it would lose someone else's file.
    /// </summary>
    private static void RefuseForeignSidecars(string directory, string path)
    {
        var full = PlanPaths.Full(directory, path);
        // Anything with either name, file or directory, is refused rather than cleaned up.
        foreach (var stray in new[] { full + ".pcupd-new", full + ".pcupd-bak" })
        {
            if (File.Exists(stray) || Directory.Exists(stray))
            {
                throw new UpdateAbortException(HelperOutcome.IoError,
                    $"'{Path.GetFileName(stray)}' next to '{path}' is not the updater's; nothing was changed");
            }
        }
    }

    /// <summary>
    /// How many levels of the install directory, counted upwards, are missing, up to
    /// <paramref name="maximum"/>. A regular file standing where one of those directories
    /// belongs fails the plan.
    /// </summary>
    private static int MissingLevels(string directory, int maximum)
    {
        var missing = 0;
        // The walk goes up from the install directory and stops at the first existing directory,
        // at the root, or at maximum. With only C:\A present and a maximum of 3, C:\A\B\C gives 2.
        for (var p = directory; p is not null && missing < maximum && !Directory.Exists(p); p = Path.GetDirectoryName(p))
        {
            if (File.Exists(p))
            {
                throw new UpdateAbortException(HelperOutcome.IoError, $"a file is in the way of the install directory '{p}'");
            }

            missing++;
        }

        return missing;
    }

    /// <summary>
    /// The directories that must be created, once each, shallowest first, for the writes of
    /// files that are not on disk yet. A regular file standing where one of them belongs fails
    /// the plan.
    /// </summary>
    private static List<string> DirectoriesToCreate(string directory, IEnumerable<PlanEntry> entries)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var needed = new List<string>();
        // Only files not yet on disk need parents created; a file being overwritten already has
        // them.
        foreach (var entry in entries.Where(e => e.Operation == PlanOperation.Write && e.Old is null))
        {
            foreach (var ancestor in PlanPaths.Ancestors(entry.Path))
            {
                // An ancestor shared by several files is checked once; the set ignores case as
                // Windows does.
                if (!seen.Add(ancestor))
                {
                    continue;
                }

                var full = PlanPaths.Full(directory, ancestor);
                if (File.Exists(full))
                {
                    throw new UpdateAbortException(HelperOutcome.IoError, $"a file is in the way of the directory '{ancestor}'");
                }

                if (!Directory.Exists(full))
                {
                    needed.Add(ancestor);
                }
            }
        }

        // Shallowest first, so a parent exists before its child; ordinal ties make the order
        // repeatable.
        return needed.OrderBy(PlanPaths.Depth).ThenBy(x => x, StringComparer.Ordinal).ToList();
    }

    private static IEnumerable<string> DirectoriesToRemove(IEnumerable<PlanEntry> entries) =>
        entries.Where(e => e.Operation == PlanOperation.Delete).SelectMany(e => PlanPaths.Ancestors(e.Path));

    /// <summary>
    /// Entries differing only in case collapse to one, and deepest come first, so 'a/b' is listed
    /// before 'a'.
    /// </summary>
    private static List<string> Deepest(IEnumerable<string> directories) =>
        directories.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(PlanPaths.Depth).ThenBy(x => x, StringComparer.Ordinal).ToList();

    private static void Run(Action loop)
    {
        try
        {
            loop();
        }
        catch (AggregateException aggregate)
        {
            // One inner exception is rethrown with its original stack, so callers see it rather
            // than the AggregateException.
            ExceptionDispatchInfo.Throw(UpdateAbortException.Unwrap(aggregate));
        }
    }
}
