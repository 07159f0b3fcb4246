/*
 * Checks the launcher version rules, the problem text UpdateJob.Problem gives for a malformed job,
 * and how ProcessImageCheck reads an uninstaller's folder from its command line. Versions must be
 * three plain numbers and compare numerically. A job has no problem only when every rule holds.
 */
using Xunit;
namespace Cymevo.Updater.Tests;

public class RulesTests
{
    private const string Id = "0190a5b4-7c2e-7d3f-8a1b-123456789abc";
    private const string Other = "0190a5b4-7c2e-7d3f-8a1b-000000000001";

    [Theory]
    [InlineData("1.2.10", "1.2.9", 1)]
    [InlineData("1.0.0", "1.0.0", 0)]
    public void Launcher_versions_compare_by_their_numbers(string left, string right, int sign)
    {
        // 1.2.10 ranks above 1.2.9 because 10 > 9 as numbers, whereas plain string comparison
        // would put it lower.
        Assert.Equal(sign, Math.Sign(LauncherReleaseRules.CompareVersions(left, right)));
    }

    [Theory]
    [InlineData("1.02.0")]
    [InlineData("1.2")]
    [InlineData("1.2.x")]
    public void A_version_that_is_not_three_plain_numbers_is_refused(string version)
    {
        // A leading zero, only two parts, or a non-numeric part each throw ArgumentException.
        Assert.Throws<ArgumentException>(() => LauncherReleaseRules.CompareVersions(version, "1.0.0"));
    }

    [Theory]
    [InlineData(UpdateJobKind.LauncherSelfUpdate, "1.0.0", true)]
    [InlineData(UpdateJobKind.LauncherSelfUpdate, "1.0.1", false)]
    [InlineData(UpdateJobKind.LauncherSetup, "1.0.0", false)]
    [InlineData(UpdateJobKind.LauncherSetup, "0.9.9", true)]
    public void A_self_update_must_be_newer_and_a_setup_no_older(UpdateJobKind kind, string release, bool refused)
    {
        // With 1.0.0 as the third argument, a self update to 1.0.0 is refused and one to 1.0.1
        // allowed, while a setup of 1.0.0 is allowed and one of 0.9.9 refused.
        Assert.Equal(refused, LauncherReleaseRules.VersionRefusal(kind, release, "1.0.0") is not null);
    }

    private static readonly string Cache = Path.GetTempPath();

    /// <summary>
    /// Builds a cymevo job for the test edition with empty lists for the two middle arguments, the
    /// content folder defaulting to the absolute temp path, and one removal per given release id.
    /// </summary>
    private static UpdateJob Job(string releaseId = Id, string? content = null, params string[] removals) =>
        new(ReleaseRequest.ForCymeVo(releaseId, TestReleases.Edition), [], [], content ?? Cache)
        {
            Removals = [.. removals.Select(r => new InstallationRemoval(r, [], []))],
        };

    [Fact]
    public void A_well_formed_job_has_no_problem()
    {
        Assert.Null(Job(removals: Other).Problem());
    }

    /// <summary>
    /// Each job breaks one rule: an upper-case release id, a relative content folder, removal of
    /// the job's own release, the same removal twice, one removal over MaxRemovals, an unknown
    /// edition, a launcher request carrying an edition, and a launcher setup given "ABC".
    /// </summary>
    public static TheoryData<UpdateJob> RefusedJobs() =>
    [
        Job(releaseId: "0190A5B4-7C2E-7D3F-8A1B-123456789ABC"),
        Job(content: "cache"),
        Job(removals: Id),
        Job(removals: [Other, Other]),
        Job(removals: [.. Enumerable.Range(0, UpdateJob.MaxRemovals + 1).Select(i => $"0190a5b4-7c2e-7d3f-8a1b-00000000000{i:x}")]),
        new UpdateJob(new ReleaseRequest("cymevo", Id, "NoSuchEdition"), [], [], Cache),
        new UpdateJob(new ReleaseRequest("launcher", Id, TestReleases.Edition), [], [], Cache),
        UpdateJob.ForLauncherSetup([], [], Cache, "ABC"),
    ];

    [Theory]
    [MemberData(nameof(RefusedJobs))]
    public void A_job_the_helper_refuses_names_its_problem(UpdateJob job)
    {
        Assert.NotNull(job.Problem());
    }

    [Theory]
    [InlineData("\"C:\\Program Files\\Un.exe\" _?=C:\\CymeVo\\2024\\Pro", "C:\\CymeVo\\2024\\Pro")]
    [InlineData("un.exe _?=\"C:\\CymeVo\\2024\\Pro\"", "C:\\CymeVo\\2024\\Pro")]
    [InlineData("un.exe _?=\\\\server\\share", null)]
    [InlineData("un.exe /S", null)]
    public void An_uninstallers_folder_is_read_from_its_command_line(string commandLine, string? folder)
    {
        // The folder follows the _?= switch, quoted or not; a network path and a command line
        // without the switch both yield null.
        Assert.Equal(folder, ProcessImageCheck.UninstallerFolder(commandLine));
    }
}
