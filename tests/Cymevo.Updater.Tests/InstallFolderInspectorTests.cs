/*
 * Checks how InstallFolderInspector classifies a folder for a classic product of the test edition
 * and year 2024, and how it classifies the launcher folder. The Folder helper makes a fresh,
 * randomly named folder under the test root. In it, names ending in '/' become directories and
 * every other name becomes a file holding "x", with parent directories created as needed. Results
 * are read through Kind, Problem, Files and Directories. The launcher checks use the key set and
 * locations of a TestReleases instance.
 */
using Xunit;

namespace Cymevo.Updater.Tests;

public sealed class InstallFolderInspectorTests : IDisposable
{
    private readonly TestReleases _releases = new();
    private readonly ClassicProduct _product = new(TestReleases.Edition, 2024);

    public void Dispose() => _releases.Dispose();

    private string Folder(params string[] files)
    {
        var folder = Path.Combine(_releases.Root, "f" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            if (file.EndsWith('/')) Directory.CreateDirectory(Path.Combine(folder, file));
            else TestReleases.Write(Path.Combine(folder, file), "x");
        }
        return folder;
    }

    [Fact]
    public void A_folder_is_read_as_what_stands_in_it()
    {
        Assert.Equal(InstallFolderKind.Absent, InstallFolderInspector.Inspect(Path.Combine(_releases.Root, "none"), _product).Kind);
        Assert.Equal(InstallFolderKind.Free, InstallFolderInspector.Inspect(Folder("empty/"), _product).Kind);
        Assert.Equal(InstallFolderKind.Online, InstallFolderInspector.Inspect(Folder(UpdaterFileNames.InstalledManifest), _product).Kind);
        // A program file next to a stray notes file is neither free, online nor a complete classic
        // installation, so the result is Unknown and its problem text names the product.
        var unknown = InstallFolderInspector.Inspect(Folder(_product.ProgramFile, "notes.txt"), _product);
        Assert.Equal(InstallFolderKind.Unknown, unknown.Kind);
        Assert.Contains(_product.Name, unknown.Problem);
    }

    [Fact]
    public void A_classic_installation_is_recognised_with_everything_in_it()
    {
        var state = InstallFolderInspector.Inspect(
            Folder(_product.ProgramFile, _product.UninstallerFile, _product.DataFolder + "/db/a.dat"), _product);

        Assert.Equal(InstallFolderKind.Classic, state.Kind);
        // Paths come back relative and slash-separated, and ordinal sorting removes any dependence
        // on enumeration order; the nested db directory is listed next to the data folder itself.
        Assert.Equal([_product.ProgramFile, _product.DataFolder + "/db/a.dat", _product.UninstallerFile], state.Files.Order(StringComparer.Ordinal));
        Assert.Equal([_product.DataFolder, _product.DataFolder + "/db"], state.Directories.Order(StringComparer.Ordinal));
    }

    [Fact]
    public void A_reparse_point_or_too_many_entries_refuse_the_folder()
    {
        var classic = Folder(_product.ProgramFile, _product.UninstallerFile, _product.DataFolder + "/");
        var linked = Path.Combine(_releases.Root, "linked");
        // Two refusals are set up: a folder that is itself a symbolic link, and a classic-looking
        // folder whose data folder is a link to another folder.
        Directory.CreateSymbolicLink(linked, classic);
        var holdsLink = Folder(_product.ProgramFile, _product.UninstallerFile);
        Directory.CreateSymbolicLink(Path.Combine(holdsLink, _product.DataFolder), classic);

        Assert.Contains("reparse point", InstallFolderInspector.Inspect(linked, _product).Problem);
        Assert.Contains("reparse point", InstallFolderInspector.Inspect(holdsLink, _product).Problem);
        // The third argument caps the entries read; the classic folder holds three entries
        // (program, uninstaller, data folder), so a cap of 2 is exceeded.
        Assert.Contains("more than 2", InstallFolderInspector.Inspect(classic, _product, 2).Problem);
    }

    [Fact]
    public void The_launcher_folder_is_installed_only_with_a_verified_launcher_release()
    {
        var launcher = _releases.Locations.LauncherDirectory;
        // Each call inspects the folder afresh with test keys allowed, so the assertions follow it
        // from absent, to holding an unsigned file, to holding a signed launcher manifest.
        LauncherFolderKind Kind() => InstallFolderInspector.InspectLauncher(launcher, _releases.Keys, true, _releases.Locations).Kind;
        Assert.Equal(LauncherFolderKind.Absent, Kind());
        TestReleases.Write(Path.Combine(launcher, "other.exe"), "x");
        Assert.Equal(LauncherFolderKind.Foreign, Kind());

        // The manifest lists other.exe with the same "x" content written above and is signed as a
        // launcher release with no edition, year or install subfolder.
        var (manifest, signature) = _releases.Sign(new Dictionary<string, string> { ["other.exe"] = "x" }, product: "launcher",
            edition: null, year: null, subdir: null);
        File.WriteAllBytes(Path.Combine(launcher, UpdaterFileNames.InstalledManifest), manifest);
        File.WriteAllBytes(Path.Combine(launcher, UpdaterFileNames.InstalledSignature), signature);

        Assert.Equal(LauncherFolderKind.Installed, Kind());
    }
}
