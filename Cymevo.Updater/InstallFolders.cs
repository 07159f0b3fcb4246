using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>
/// The edition folder of the install layout <c>CymeVo\{year}\{Edition}</c>: the edition's own name.
/// </summary>
public static class InstallFolders
{
	/// <summary>The folder name of a known edition.</summary>
	public static string EditionFolder(string edition) =>
		LicenseEditions.IsKnown(edition) ? edition : throw new ArgumentException("Not a known edition.", nameof(edition));

	/// <summary>The edition a folder name stands for, or null for any other name.</summary>
	public static string? EditionOfFolder(string folderName) =>
		LicenseEditions.IsKnown(folderName) ? folderName : null;
}
