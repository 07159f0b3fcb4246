/*
 * Checks UpdatePlanner, which turns a verified target release into an UpdatePlan of file writes
 * and deletes plus directories to create and remove. It also takes the installed release, or none,
 * and optionally a classic installation. The installed release holds three files. The target keeps
 * one, changes one, drops one in nested folders and adds one in new nested folders. Describe
 * reduces each plan entry to its operation, its path and whether an old version is known.
 */
using Xunit;

namespace Cymevo.Updater.Tests;

public sealed class UpdatePlannerTests : IDisposable
{
    private readonly TestReleases _releases = new();

    public void Dispose() => _releases.Dispose();

    private VerifiedRelease Installed() => _releases.Install(new Dictionary<string, string>
    {
        ["keep.txt"] = "same", ["change.txt"] = "old", ["drop/deep/old.txt"] = "gone",
    });

    private VerifiedRelease Target() => _releases.Release(new Dictionary<string, string>
    {
        ["keep.txt"] = "same", ["change.txt"] = "new", ["add/deep/new.txt"] = "n",
    }, TestReleases.OtherId);

    private static string Describe(PlanEntry e) => $"{e.Operation} {e.Path} {(e.Old is null ? "new" : "old")}";

    [Fact]
    public void An_update_writes_what_changed_deletes_what_was_dropped_and_the_manifest_last()
    {
        var installed = Installed();

        var plan = UpdatePlanner.Create(Target(), installed, 2);

        // keep.txt is unchanged and gets no entry. The other files appear in ordinal path order,
        // followed by the manifest and signature file, which have old versions because an
        // installation exists. Directories are created parents first and removed children first.
        // No install levels are created since the folder already exists.
        Assert.Equal(
            ["Write add/deep/new.txt new", "Write change.txt old", "Delete drop/deep/old.txt old",
             "Write install.manifest.json old", "Write install.manifest.sig.json old"],
            plan.Entries.Select(Describe));
        Assert.Equal(["add", "add/deep"], plan.CreateDirectories);
        Assert.Equal(["drop/deep", "drop"], plan.RemoveDirectories);
        Assert.Equal((0, TestReleases.OtherId), (plan.InstallLevelsCreated, plan.ReleaseId));
    }

    [Fact]
    public void A_fresh_installation_creates_its_year_and_edition_folders()
    {
        var plan = UpdatePlanner.Create(Target(), null, 1);

        // With no installation both the year and edition folders are new, so two levels are
        // created. All five files are written: three release files plus the manifest and signature
        // file.
        Assert.Equal(2, plan.InstallLevelsCreated);
        Assert.Equal(5, plan.WriteCount);
    }

    [Fact]
    public void A_classic_replacement_deletes_the_classic_files_the_release_does_not_ship()
    {
        var product = new ClassicProduct(TestReleases.Edition, 2024);
        foreach (var file in new[] { product.ProgramFile, product.UninstallerFile, product.DataFolder + "/a.dat", "keep.txt" })
        {
            TestReleases.Write(Path.Combine(_releases.InstallDirectory, file), "same");
        }
        var classic = InstallFolderInspector.Inspect(_releases.InstallDirectory, product);

        // The classic program, uninstaller and data file are deleted and the data folder removed.
        // keep.txt already holds "same" and gets no entry at all.
        var plan = UpdatePlanner.Create(Target(), null, 1, classic);

        Assert.True(plan.ReplacesClassic);
        Assert.Equal([product.ProgramFile, product.DataFolder + "/a.dat", product.UninstallerFile],
            plan.Entries.Where(e => e.Operation is PlanOperation.Delete).Select(e => e.Path));
        Assert.DoesNotContain(plan.Entries, e => e.Path == "keep.txt");
        Assert.Equal([product.DataFolder], plan.RemoveDirectories);
    }

    [Theory]
    [InlineData("change.txt.pcupd-new", false)]
    [InlineData("drop/deep/old.txt.pcupd-bak", true)]
    [InlineData("add", false)]
    [InlineData("change.txt/x", true)]
    public void A_foreign_sidecar_or_a_name_in_the_way_refuses_the_plan(string path, bool directory)
    {
        var installed = Installed();
        // change.txt is deleted first so that, in the last case, a directory can take its place
        // under its name.
        File.Delete(Path.Combine(installed.InstallDirectory, "change.txt"));
        var full = Path.Combine(installed.InstallDirectory, path);
        if (directory) Directory.CreateDirectory(full);
        else TestReleases.Write(full, "stray");

        // The four cases are a stray .pcupd-new file, a .pcupd-bak directory, a file named add
        // where a directory must be created, and a directory standing where change.txt must be
        // written; each aborts with IoError.
        var refusal = Assert.Throws<UpdateAbortException>(() => UpdatePlanner.Create(Target(), installed, 1));

        Assert.Equal(HelperOutcome.IoError, refusal.Outcome);
    }

    [Fact]
    public void A_removal_deletes_every_recorded_file_and_then_its_folders()
    {
        var installed = Installed();

        var plan = UpdatePlanner.CreateRemoval(installed, 1);

        Assert.True(plan.RemovesInstallation);
        Assert.Equal(
            ["Delete change.txt old", "Delete drop/deep/old.txt old", "Delete keep.txt old",
             "Delete install.manifest.json old", "Delete install.manifest.sig.json old"],
            plan.Entries.Select(Describe));
        Assert.Equal(["drop/deep", "drop"], plan.RemoveDirectories);
        // Encoding the removal plan into a journal record and reading it back keeps
        // RemovesInstallation set.
        Assert.True(JournalCodec.Read(JournalCodec.Line(JournalCodec.PlanJson(plan))).Plan!.RemovesInstallation);
    }
}
