using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>One install folder, as the inspector read it: what stands in it and exactly which names are in it.</summary>
public sealed class InstallFolderState
{
	internal InstallFolderState(
		InstallFolderKind kind
		, string problem
		, IReadOnlyList<string> files
		, IReadOnlyList<string> directories)
	{
		Kind = kind;
		Problem = problem;
		Files = files;
		Directories = directories;
	}

	/// <summary>What stands in the folder.</summary>
	public InstallFolderKind Kind { get; }

	/// <summary>Why, when <see cref="Kind"/> is <see cref="InstallFolderKind.Unknown"/>. Empty otherwise.</summary>
	public string Problem { get; }

	/// <summary>The folder's contents at the moment of inspection: paths relative to the folder, the separator '/'. Files only.</summary>
	public IReadOnlyList<string> Files { get; }

	/// <summary>The folder's contents at the moment of inspection: paths relative to the folder, the separator '/'. Directories only.</summary>
	public IReadOnlyList<string> Directories { get; }

	internal static InstallFolderState Of(InstallFolderKind kind) =>
		new(kind, string.Empty, [], []);

	internal static InstallFolderState Refused(string problem) =>
		new(InstallFolderKind.Unknown, problem, [], []);
}

/// <summary>The launcher's own folder, as the inspector read it.</summary>
public sealed class LauncherFolderState
{
	internal LauncherFolderState(
		LauncherFolderKind kind
		, string problem
		, VerifiedRelease? installed
		, IReadOnlyList<string> files
		, IReadOnlyList<string> directories)
	{
		Kind = kind;
		Problem = problem;
		Installed = installed;
		Files = files;
		Directories = directories;
	}

	/// <summary>What stands in the folder.</summary>
	public LauncherFolderKind Kind { get; }

	/// <summary>Why, when <see cref="Kind"/> is <see cref="LauncherFolderKind.Refused"/>. Empty otherwise.</summary>
	public string Problem { get; }

	/// <summary>
	/// The installed release, when <see cref="Kind"/> is <see cref="LauncherFolderKind.Installed"/>:
	/// its manifest, signed by the release keys, with every file of the folder checked against the
	/// bytes there.
	/// </summary>
	public VerifiedRelease? Installed { get; }

	/// <summary>The folder's contents at the moment of inspection: paths relative to the folder, the separator '/'. Files only.</summary>
	public IReadOnlyList<string> Files { get; }

	/// <summary>The folder's contents at the moment of inspection: paths relative to the folder, the separator '/'. Directories only.</summary>
	public IReadOnlyList<string> Directories { get; }

	internal static LauncherFolderState Refused(string problem) =>
		new(LauncherFolderKind.Refused, problem, null, [], []);
}

/// <summary>
/// Reading an existing install folder: what stands in it, before anything else is decided about it.
/// Reading changes nothing.
/// </summary>
public static class InstallFolderInspector
{
	/// <summary>
	/// The install folder holds at most this many entries, files and folders together; past it the
	/// inspection refuses the folder.
	/// </summary>
	public const int MaxEntries = 20000;

	/// <summary>
	/// Reads <paramref name="installDirectory"/> using the product's identifying names. A signed
	/// online install is recognised by its manifest; everything else is walked to its bottom with
	/// nothing followed, up to <see cref="MaxEntries"/> entries. Changes nothing.
	/// </summary>
	public static InstallFolderState Inspect(string installDirectory, ClassicProduct product) =>
		Inspect(installDirectory, product, MaxEntries);

	/// <summary>
	/// The most this inspects, so the refusal is reachable without a folder of thousands; the
	/// product one is <see cref="MaxEntries"/>.
	/// </summary>
	internal static InstallFolderState Inspect(string installDirectory, ClassicProduct product, int maxEntries)
	{
		ArgumentException.ThrowIfNullOrEmpty(installDirectory);
		ArgumentNullException.ThrowIfNull(product);
		string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
		try
		{
			// Null only when the path is not found; any other read failure reaches the catch
			// below.
			FileAttributes? root = AttributesOf(directory);
			if (root is null)
			{
				return InstallFolderState.Of(InstallFolderKind.Absent);
			}
			// The reparse check must come before the directory check, because a junction to a
			// folder also carries the Directory flag.
			if ((root.Value & FileAttributes.ReparsePoint) != 0)
			{
				return InstallFolderState.Refused(
					"the install folder is a junction, symbolic link or other reparse point");
			}
			if ((root.Value & FileAttributes.Directory) == 0)
			{
				return InstallFolderState.Refused("a file is in the way of the install folder");
			}
			// A folder with a manifest is taken as online without its contents being walked here;
			// InspectInstallation is the one that walks and caps it.
			if (AttributesOf(Path.Combine(directory, "install.manifest.json")) is not null)
			{
				return InstallFolderState.Of(InstallFolderKind.Online);
			}
			return Walk(directory, product, maxEntries);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// Only the exception's type name goes into the problem, not its message.
			return InstallFolderState.Refused("the install folder cannot be read (" + exception.GetType().Name + ")");
		}
	}

	/// <summary>
	/// Reads the launcher's own folder. A junction, a name the updater cannot record or too many
	/// entries refuse it; a folder holding a verified launcher release is installed, any other
	/// content is foreign.
	/// </summary>
	public static LauncherFolderState InspectLauncher(
		string launcherDirectory, TrustedKeySet releaseKeys, bool allowTestKeys, InstallLocations locations) =>
		InspectLauncher(launcherDirectory, releaseKeys, allowTestKeys, locations, MaxEntries);

	/// <summary>
	/// The most this inspects, so the refusal is reachable without a folder of thousands; the
	/// product one is <see cref="MaxEntries"/>.
	/// </summary>
	internal static LauncherFolderState InspectLauncher(
		string launcherDirectory, TrustedKeySet releaseKeys, bool allowTestKeys, InstallLocations locations
		, int maxEntries)
	{
		ArgumentException.ThrowIfNullOrEmpty(launcherDirectory);
		ArgumentNullException.ThrowIfNull(releaseKeys);
		ArgumentNullException.ThrowIfNull(locations);
		string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDirectory));
		try
		{
			FileAttributes? root = AttributesOf(directory);
			if (root is null)
			{
				return new LauncherFolderState(LauncherFolderKind.Absent, string.Empty, null, [], []);
			}
			if ((root.Value & FileAttributes.ReparsePoint) != 0)
			{
				return LauncherFolderState.Refused("the launcher folder is a junction, symbolic link or other reparse point");
			}
			if ((root.Value & FileAttributes.Directory) == 0)
			{
				return LauncherFolderState.Refused("a file is in the way of the launcher folder");
			}
			string? problem = List(directory, maxEntries, out List<string> files, out List<string> subdirectories);
			if (problem != null)
			{
				return LauncherFolderState.Refused(problem);
			}
			// With no files the folder is free, even if it still holds empty subfolders.
			if (files.Count == 0)
			{
				return new LauncherFolderState(LauncherFolderKind.Free, string.Empty, null, files, subdirectories);
			}
			// The release is loaded only when the folder holds a manifest.
			VerifiedRelease? installed = files.Contains("install.manifest.json", StringComparer.OrdinalIgnoreCase)
				? InstalledRelease.TryLoad(directory, releaseKeys, allowTestKeys, locations)
				: null;
			// A verified release of any other product is not this launcher's and falls through to
			// the foreign checks.
			if (installed is not null && installed.Manifest.Product == "launcher")
			{
				return new LauncherFolderState(LauncherFolderKind.Installed, string.Empty, installed, files, subdirectories);
			}
			// Anything else is foreign, as long as every name in it can be recorded.
			foreach (string file in files)
			{
				if (!PlanPaths.IsEntryPath(file))
				{
					return LauncherFolderState.Refused($"'{Shown(file)}' has a name the updater cannot record ({ManifestPathRules.Check(file)})");
				}
			}
			foreach (string directoryPath in subdirectories)
			{
				if (!PlanPaths.IsDirectoryPath(directoryPath))
				{
					return LauncherFolderState.Refused(
						$"'{Shown(directoryPath)}' has a name the updater cannot record ({ManifestPathRules.Check(directoryPath)})");
				}
			}
			return new LauncherFolderState(LauncherFolderKind.Foreign, string.Empty, null, files, subdirectories);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return LauncherFolderState.Refused("the launcher folder cannot be read (" + exception.GetType().Name + ")");
		}
	}

	/// <summary>
	/// Why the folder cannot be walked as a plain folder (it is missing, a link, in the way of a
	/// file, or holds a link or too many entries), or null while it can.
	/// </summary>
	internal static string? LinkProblem(string installDirectory, int maxEntries = MaxEntries)
	{
		string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
		try
		{
			return FolderProblem(directory)
				?? List(directory, maxEntries, out _, out _);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return "the folder cannot be read (" + exception.GetType().Name + ")";
		}
	}

	/// <summary>
	/// Why a folder no longer holds the installation it was remembered for, or null while it may
	/// still hold it, or cannot be told.
	/// </summary>
	internal static string? GoneReason(string installDirectory, IEnumerable<string> listedPaths, ClassicProduct product, int maxEntries = MaxEntries)
	{
		string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
		try
		{
			FileAttributes? root = AttributesOf(directory);
			if (root is null)
			{
				return "its folder does not exist";
			}
			// The root is known to exist here, so a problem can only mean a link or a file in the
			// way.
			if (FolderProblem(directory) is not null)
			{
				// A folder that is not plain is not declared gone.
				return null;
			}
			if (List(directory, maxEntries, out List<string> files, out List<string> directories) is not null)
			{
				// A folder that cannot be walked is not declared gone.
				return null;
			}
			// Files and folders go into one case-insensitive set of the same relative paths the
			// manifests use.
			HashSet<string> contents = new(files.Concat(directories), StringComparer.OrdinalIgnoreCase);
			// A folder holding an online manifest still holds an installation.
			if (contents.Contains("install.manifest.json") || contents.Contains("install.manifest.sig.json"))
			{
				return null;
			}
			if (listedPaths.Any(contents.Contains))
			{
				return null;
			}
			return contents.Contains(product.ProgramFile) || contents.Contains(product.UninstallerFile) || contents.Contains(product.DataFolder)
				? null
				: files.Count == 0
					? "its folder holds no file"
					: "its folder holds only files no manifest of it lists";
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// The folder stands but cannot be read now, which is its problem, not that it is gone.
			return null;
		}
	}

	/// <summary>Whether the path is a reparse point: a junction or a symbolic link rather than a file or a folder. Unreadable counts as one.</summary>
	internal static bool IsLink(string path)
	{
		try
		{
			return AttributesOf(path) is { } attributes && (attributes & FileAttributes.ReparsePoint) != 0;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// An unreadable path is reported as a link, so every caller treats it as not plain.
			return true;
		}
	}

	/// <summary>A problem that refuses the folder outright, or null while it is a plain folder.</summary>
	private static string? FolderProblem(string directory)
	{
		FileAttributes? root = AttributesOf(directory);
		if (root is null)
		{
			return "the folder does not exist";
		}
		if ((root.Value & FileAttributes.ReparsePoint) != 0)
		{
			return "the folder is a junction, symbolic link or other reparse point";
		}
		return (root.Value & FileAttributes.Directory) == 0
			? "a file is in the way of the folder"
			: null;
	}

	/// <summary>
	/// Measures a folder that holds an online install manifest: every file and folder in it, walked
	/// without following anything and refused past the cap. A folder with no manifest is refused.
	/// </summary>
	internal static InstallFolderState InspectInstallation(string installDirectory, int maxEntries = MaxEntries)
	{
		string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
		try
		{
			if (FolderProblem(directory) is string problem)
			{
				return InstallFolderState.Refused(problem);
			}
			if (AttributesOf(Path.Combine(directory, "install.manifest.json")) is null)
			{
				return InstallFolderState.Refused(
					"the folder holds no installation of the launcher (no install.manifest.json)");
			}
			// The cap is enforced while the directory is walked.
			string? walkProblem = List(directory, maxEntries, out List<string> files, out List<string> directories);
			return walkProblem is null
				? new InstallFolderState(InstallFolderKind.Online, string.Empty, files, directories)
				: InstallFolderState.Refused(walkProblem);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return InstallFolderState.Refused("the folder cannot be read (" + exception.GetType().Name + ")");
		}
	}

	/// <summary>
	/// Walks the folder to its bottom without following anything. An empty folder is free; one
	/// holding the product's program, uninstaller and data folder, with every name recordable, is
	/// the classic installation; anything else is refused. Never writes.
	/// </summary>
	private static InstallFolderState Walk(string directory, ClassicProduct product, int maxEntries)
	{
		string? problem = List(directory, maxEntries, out List<string> files, out List<string> directories);
		if (problem is not null)
		{
			return InstallFolderState.Refused(problem);
		}
		if (files.Count == 0)
		{
			return new InstallFolderState(InstallFolderKind.Free, string.Empty, files, directories);
		}
		// All three names are needed, each compared without regard to case.
		bool classic = files.Contains(product.ProgramFile, StringComparer.OrdinalIgnoreCase)
			&& files.Contains(product.UninstallerFile, StringComparer.OrdinalIgnoreCase)
			&& directories.Contains(product.DataFolder, StringComparer.OrdinalIgnoreCase);
		if (!classic)
		{
			return InstallFolderState.Refused(
				"the install folder holds files but is not the classic installation of " + product.Name);
		}
		// Every name must be one the updater can record.
		foreach (string path in files.Concat(directories))
		{
			// The names are checked only once the folder is known to be classic, so any other
			// folder is refused with the general message first.
			string? refusal = ManifestPathRules.Check(path);
			if (refusal is not null)
			{
				return InstallFolderState.Refused($"'{Shown(path)}' has a name the updater cannot record ({refusal})");
			}
		}
		return new InstallFolderState(InstallFolderKind.Classic, string.Empty, files, directories);
	}

	private static string? List(
		string directory, int maxEntries, out List<string> files, out List<string> directories)
	{
		// The out lists are always assigned; on a refusal they hold whatever was found before it,
		// and callers ignore them.
		files = [];
		directories = [];
		// Nothing is skipped: inaccessible folders throw instead of being left out, and hidden and
		// system entries are counted and checked like the rest.
		EnumerationOptions options = new()
		{
			RecurseSubdirectories = false,
			IgnoreInaccessible = false,
			AttributesToSkip = FileAttributes.None,
			ReturnSpecialDirectories = false,
			MatchType = MatchType.Win32,
		};
		// A stack in place of recursion keeps a deep tree from deepening the call stack; the
		// resulting order is depth-first, not sorted.
		Stack<(string Full, string Relative)> pending = new();
		pending.Push((directory, string.Empty));
		while (pending.Count > 0)
		{
			(string full, string relative) = pending.Pop();
			foreach (FileSystemInfo entry in new DirectoryInfo(full).EnumerateFileSystemInfos("*", options))
			{
				string path = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
				// The test comes before the entry is added, so exactly maxEntries entries pass:
				// with a cap of 3, the fourth entry refuses the folder.
				if (files.Count + directories.Count >= maxEntries)
				{
					return $"the install folder holds more than {maxEntries} files and folders";
				}
				// A reparse point refuses the walk before it can be pushed, so nothing is ever
				// followed.
				if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
				{
					return "'" + Shown(path) + "' is a junction, symbolic link or other reparse point";
				}
				bool isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
				if (isDirectory)
				{
					pending.Push((entry.FullName, path));
				}
				(isDirectory ? directories : files).Add(path);
			}
		}
		return null;
	}

	/// <summary>
	/// Only not-found maps to null; denied access and other failures propagate.
	/// </summary>
	private static FileAttributes? AttributesOf(string path)
	{
		try
		{
			return File.GetAttributes(path);
		}
		catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
		{
			return null;
		}
	}

	private static string Shown(string path)
	{
		// At most 120 characters are shown, with anything outside printable ASCII replaced by '?'.
		// A 130-character name becomes 120 characters plus "...".
		string text = new([.. path.Take(120).Select(c => c is >= ' ' and <= '~' ? c : '?')]);
		return path.Length <= 120 ? text : text + "...";
	}
}
