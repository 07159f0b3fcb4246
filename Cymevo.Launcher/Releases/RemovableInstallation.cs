using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;

namespace Cymevo.Launcher.Releases;

/// <summary>An installation of another year of the same edition that an install would remove.</summary>
public sealed record RemovableInstallation(string Directory, int Year, string Version, string ReleaseId);

/// <summary>What became of one installation named for removal, read after the helper ran.</summary>
public sealed record RemovalReport(RemovableInstallation Installation, RemovalState State);

/// <summary>Which installations leave the computer when another year of their edition is installed.</summary>
public static class YearRemoval
{
    /// <summary>
    /// The launcher's installations of <paramref name="edition"/> older than
    /// <paramref name="year"/> that no licence stored on this PC still includes: nothing the
    /// customer can still start is named.
    /// </summary>
    public static IReadOnlyList<RemovableInstallation> Named(string edition, int year, InstallScan installs,
        IReadOnlyList<StoredLicense> stored) =>
        [.. installs.Installed
            .Where(i => string.Equals(i.Edition, edition, StringComparison.Ordinal) && i.Year < year
                && !stored.Any(s => s.Includes(i.Edition, i.Year)))
            .OrderBy(i => i.Year)
            .Take(Cymevo.Updater.UpdateJob.MaxRemovals)
            .Select(i => new RemovableInstallation(i.Directory, i.Year, i.Version, i.ReleaseId))];
}
