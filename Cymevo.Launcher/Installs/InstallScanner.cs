/*
 * Scans the CymeVo root for year folders named with four ASCII digits and, inside each, edition
 * folders, sorting both levels ordinally so results come out in a stable order. Classify lists an
 * edition folder as installed only when it has the installed-manifest file, its release loads
 * against the trusted keys, the manifest's product, year and edition match the folder, and its
 * entry resolves. Any other non-empty folder becomes a ForeignInstall tagged with the reason. An
 * unreadable root yields an empty scan and an unreadable year folder is skipped; neither throws.
 */
using System.IO;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.Installs;

/// <summary>
/// Reality, not the licence's <c>installedVersions</c>: a folder counts
/// when its own seal verifies (<c>InstalledRelease.TryLoad</c>), and its
/// entry is then checked against the manifest. Nothing the user can edit
/// decides this.
/// </summary>
public sealed class InstallScanner : IInstallScanner
{
    private readonly InstallLocations locations;
    private readonly KeyTrust releaseTrust;
    private readonly ILauncherLog log;

    public InstallScanner(InstallLocations locations, KeyTrust releaseTrust, ILauncherLog log)
    {
        this.locations = locations;
        this.releaseTrust = releaseTrust;
        this.log = log;
    }

    /// <summary>Walks the PR1 layout: <c>CymeVo\{year}\{Edition}</c>.</summary>
    public InstallScan Scan()
    {
        var installed = new List<InstalledCymeVo>();
        var foreign = new List<ForeignInstall>();
        // A missing root means nothing is installed: the scan is empty and nothing is logged.
        if (!Directory.Exists(locations.CymeVoRoot))
            return InstallScan.Empty;

        IEnumerable<string> yearDirs;
        try
        {
            yearDirs = Directory.GetDirectories(locations.CymeVoRoot).OrderBy(d => d, StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Write(LauncherLogLevel.Warning,
                "install scan: the CymeVo folder cannot be listed (" + e.GetType().Name + ")");
            return InstallScan.Empty;
        }

        foreach (var yearDir in yearDirs)
        {
            var name = Path.GetFileName(yearDir);
            // Only exact four-digit names count, so "2024" becomes year 2024 while "24" or "2024a"
            // are skipped, and int.Parse cannot fail here.
            if (name.Length != 4 || !name.All(char.IsAsciiDigit)) continue;
            int year = int.Parse(name, System.Globalization.CultureInfo.InvariantCulture);
            string[] editionDirs;
            try
            {
                editionDirs = Directory.GetDirectories(yearDir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable year folder drops only that year; the remaining years are still
                // scanned.
                continue;
            }
            foreach (var dir in editionDirs.OrderBy(d => d, StringComparer.Ordinal))
            {
                // Folders whose name maps to no edition are ignored, not reported as foreign.
                var edition = InstallFolders.EditionOfFolder(Path.GetFileName(dir));
                if (edition is not null)
                    Classify(dir, year, edition, installed, foreign);
            }
        }
        log.Write(LauncherLogLevel.Information,
            $"install scan: {installed.Count} installed through the launcher, {foreign.Count} other folders");
        return new InstallScan(installed, foreign);
    }

    private void Classify(string folder, int year, string edition,
        List<InstalledCymeVo> installed, List<ForeignInstall> foreign)
    {
        // The installed-manifest file's presence alone separates launcher folders from the rest;
        // its content is verified below.
        bool launcherOwned = File.Exists(Path.Combine(folder, UpdaterFileNames.InstalledManifest));
        if (!launcherOwned)
        {
            var state = InstallFolderInspector.Inspect(folder, new ClassicProduct(edition, year));
            switch (state.Kind)
            {
                case InstallFolderKind.Absent:
                case InstallFolderKind.Free:
                    return; // nothing there to report

                // Classic folders get their own kind only in builds that replace classic
                // installations; otherwise they fall to the default branch.
                case InstallFolderKind.Classic when BuildFlavour.ReplacesClassicInstallations:
                    foreign.Add(new ForeignInstall(folder, year, edition,
                        ForeignInstallKind.Classic));
                    return;

                default:
                    foreign.Add(new ForeignInstall(folder, year, edition,
                        ForeignInstallKind.NotInstalledByLauncher));
                    return;
            }
        }

        var release = InstalledRelease.TryLoad(folder, releaseTrust.Keys, releaseTrust.AllowTestKeys, locations);
        var manifest = release?.Manifest;
        // A verified manifest copied into another year or edition folder lands here, since
        // product, year and edition must all match the folder path.
        if (release is null || manifest is null
            || manifest.Product != "cymevo" || manifest.Year != year || manifest.Edition != edition)
        {
            foreign.Add(new ForeignInstall(folder, year, edition, ForeignInstallKind.Unverified));
            return;
        }

        string? entry = EntryPath(release.InstallDirectory, manifest.Entry);
        if (entry is null)
        {
            // The release id and version are kept so the folder can still be named, though it is
            // never startable.
            foreign.Add(new ForeignInstall(folder, year, edition, ForeignInstallKind.BadEntry)
            {
                ReleaseId = manifest.ReleaseId, Version = manifest.Version
            });
            return;
        }
        installed.Add(new InstalledCymeVo(release.InstallDirectory, year, edition,
            manifest.Version, manifest.RuleDateValue, manifest.ReleaseId, entry)
        {
            Files = manifest.Files.Select(f => new InstalledFile(f.Path, f.Size)).ToList()
        });
    }

    /// <summary>
    /// The manifest's <c>entry</c> resolved into the folder — only when it is
    /// one plain file name already present. A name that is somehow unsafe
    /// (still a manifest, so still not the user's) yields none, and the
    /// scanner then keeps the folder out of the supported list.
    /// </summary>
    internal static string? EntryPath(string directory, string entry)
    {
        // Rejects names that could leave the folder: separators, a drive colon and the dot names,
        // so "..\x.exe" or "C:x.exe" give null.
        if (string.IsNullOrEmpty(entry) || entry.IndexOfAny(['/', '\\', ':']) >= 0
            || entry is "." or "..")
            return null;
        if (!string.Equals(Path.GetFileName(entry), entry, StringComparison.Ordinal))
            return null;
        var path = Path.Combine(directory, entry);
        // The entry must already exist; otherwise the folder is reported as BadEntry.
        return File.Exists(path) ? path : null;
    }
}
