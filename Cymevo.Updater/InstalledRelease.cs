using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>
/// The release that stands in an install folder: its install manifest, checked against the bytes
/// there.
/// </summary>
public static class InstalledRelease
{
	/// <summary>
	/// Whether an installation of this product and edition, properly signed, sits in
	/// <paramref name="installDirectory"/> and every file of it is the file the manifest names.
	/// Null otherwise, with nothing said about why.
	/// </summary>
	public static VerifiedRelease? TryLoad(
		string installDirectory, TrustedKeySet releaseKeys, bool allowTestKeys, InstallLocations locations)
	{
		ArgumentException.ThrowIfNullOrEmpty(installDirectory);
		ArgumentNullException.ThrowIfNull(releaseKeys);
		ArgumentNullException.ThrowIfNull(locations);
		// Full and without a trailing separator, so "C:\X\" and "C:\X" compare equal to the
		// manifest's InstallDirectory.
		string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
		// The reason for a failed load is dropped; callers only ever see null.
		VerifiedRelease? release = ReleaseVerification.TryLoadFiles(
			Path.Combine(directory, "install.manifest.json")
			, Path.Combine(directory, "install.manifest.sig.json")
			, releaseKeys
			, allowTestKeys
			, locations
			, out _);
		// A release whose install folder is not this folder is not the release that stands here.
		return release != null
			&& string.Equals(release.InstallDirectory, directory, StringComparison.OrdinalIgnoreCase)
			? release : null;
	}
}
