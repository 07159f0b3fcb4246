using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>
/// Where a product's installation lives and where the launcher's own is: a fresh cymevo goes
/// under CymeVoRoot, the launcher always into LauncherDirectory.
/// </summary>
public sealed class InstallLocations
{
	/// <summary>The folders given must be absolute; they are captured at construction.</summary>
	public InstallLocations(string cymeVoRoot, string launcherDirectory)
	{
		// Both paths are checked and normalised once here, and every later lookup uses these
		// values.
		CymeVoRoot = FullDirectory(cymeVoRoot, nameof(cymeVoRoot));
		LauncherDirectory = FullDirectory(launcherDirectory, nameof(launcherDirectory));
	}

	/// <summary>The account's CymeVo root; an install folder sits under its year folder.</summary>
	public string CymeVoRoot { get; }

	/// <summary>The folder this launcher build lives in; the launcher is never installed anywhere else.</summary>
	public string LauncherDirectory { get; }

	/// <summary>Where a fresh installation of this manifest's product goes.</summary>
	public string InstallDirectoryFor(ReleaseManifest manifest)
	{
		ArgumentNullException.ThrowIfNull(manifest);
		// A cymevo manifest lacking a year or with an unknown edition falls to the throw. "D4"
		// pads with the invariant culture, so year 7 gives the folder "0007".
		return manifest.Product switch
		{
			"cymevo" when manifest.Year is { } year && LicenseEditions.IsKnown(manifest.Edition) =>
				Path.Combine(
					CymeVoRoot
					, year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture)
					, InstallFolders.EditionFolder(manifest.Edition)),
			"launcher" => LauncherDirectory,
			_ => throw new ArgumentException("Not a valid cymevo or launcher manifest.", nameof(manifest)),
		};
	}

	/// <summary>
	/// How many directory levels of a fresh installation may be created when it is applied: a
	/// cymevo's edition folder and its year folder, the launcher's one folder level.
	/// </summary>
	internal static int CreatableLevels(ReleaseManifest manifest) =>
		manifest.Product == "cymevo" ? 2 : 1;

	private static string FullDirectory(string path, string name)
	{
		ArgumentException.ThrowIfNullOrEmpty(path, name);
		// Rooted but relative forms such as "C:foo" or "\foo" are refused, because they depend on
		// the current drive or folder.
		if (!Path.IsPathFullyQualified(path))
		{
			throw new ArgumentException("The path must be absolute.", name);
		}
		// Trimmed like the paths in TryLoad and the inspector, so these folders compare equal to
		// the ones found there.
		return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
	}
}
