using System.Text.Json;
using System.Text.Json.Nodes;
using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>What the update is going to do with one path, with the file versions before and after.</summary>
internal sealed record PlanEntry(string Path, PlanOperation Operation, FileVersion? Old, FileVersion? New);

/// <summary>
/// The whole job of one update: the files to write and delete, and the directories to create and remove.
/// </summary>
internal sealed class UpdatePlan
{
	public required string ReleaseId { get; init; }
	public required IReadOnlyList<PlanEntry> Entries { get; init; }
	public required int InstallLevelsCreated { get; init; }
	public required IReadOnlyList<string> CreateDirectories { get; init; }
	public required IReadOnlyList<string> RemoveDirectories { get; init; }
	public bool ReplacesClassic { get; init; }
	public bool RemovesInstallation { get; init; }

	/// <summary>
	/// Only entries count. A plan that would just create or remove directories is still empty.
	/// </summary>
	public bool IsEmpty => Entries.Count == 0;
	/// <summary>
	/// Both counts enumerate the entries on every call.
	/// </summary>
	public int WriteCount => Entries.Count(e => e.Operation == PlanOperation.Write);
	public int DeleteCount => Entries.Count(e => e.Operation == PlanOperation.Delete);
}

/// <summary>The installation's paths and their checks.</summary>
internal static class PlanPaths
{
	/// <summary>Maps a relative path with forward slashes onto the install directory.</summary>
	internal static string Full(string installDirectory, string relativePath) =>
		Path.Combine(installDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));

	/// <summary>The directories a path needs, parents first.</summary>
	internal static IEnumerable<string> Ancestors(string relativePath)
	{
		// "a/b/c.txt" yields "a" and then "a/b". A path with a leading slash yields nothing, since
		// the loop needs slash > 0.
		for (var slash = relativePath.IndexOf('/', StringComparison.Ordinal); slash > 0; slash = relativePath.IndexOf('/', slash + 1))
			yield return relativePath[..slash];
	}

	/// <summary>How many levels down a path is.</summary>
	internal static int Depth(string relativePath) => relativePath.Count(c => c == '/');

	/// <summary>
	/// Whether a path may be an entry: one of the two manifest names, or a path the manifest path rules accept.
	/// </summary>
	internal static bool IsEntryPath(string path) => path is "install.manifest.json" or "install.manifest.sig.json"
		|| ManifestPathRules.Check(path) is null;

	/// <summary>
	/// Whether a path may be a directory: a path the manifest path rules accept.
	/// </summary>
	internal static bool IsDirectoryPath(string path) => ManifestPathRules.Check(path) is null;
}
