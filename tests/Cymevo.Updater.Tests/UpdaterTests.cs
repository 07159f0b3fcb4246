/*
 * Checks the Updater's fixed answer off Windows and how an update result folds in the outcomes of
 * removals done alongside it.
 */
using Xunit;
using Cymevo.Licensing;

namespace Cymevo.Updater.Tests;

public class UpdaterTests
{
    [Fact]
    public void Off_Windows_every_call_answers_windows_only_and_touches_nothing()
    {
        // The test is skipped on Windows. Elsewhere Apply, UninstallLauncher and Recover each
        // return IoError with NotSupportedMessage, the process check finds nothing, and the root
        // folder is never created.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "the off-Windows answer");
        var root = Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));
        var options = new UpdaterOptions(Path.Combine(root, "staging"),
            new InstallLocations(Path.Combine(root, "CymeVo"), Path.Combine(root, "Launcher")), new TrustedKeySet([]), false);
        var updater = new Updater(options, new ProcessImageCheck());

        var applied = updater.Apply(new UpdateJob(ReleaseRequest.ForLauncher("0190a5b4-7c2e-7d3f-8a1b-123456789abc"), [], [], root));
        var uninstalled = updater.UninstallLauncher();
        var recovered = updater.Recover();

        Assert.All([applied.Outcome, uninstalled.Outcome, recovered.Outcome], o => Assert.Equal(HelperOutcome.IoError, o));
        Assert.All([applied.Message, uninstalled.Message, recovered.Message], m => Assert.Equal(Updater.NotSupportedMessage, m));
        Assert.Empty(new ProcessImageCheck().FindProcessesUnder(Path.GetTempPath()));
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void A_removal_left_for_cleanup_marks_an_applied_install_and_never_hides_a_failed_one()
    {
        RemovalResult[] removals =
        [
            new("0190a5b4-7c2e-7d3f-8a1b-123456789abc", HelperOutcome.Ok, "removed", null, 3),
            new("0190a5b4-7c2e-7d3f-8a1b-123456789abd", HelperOutcome.CleanupPending, "removed, cleanup pending", null, 2),
        ];

        // One removal in the list is pending cleanup. WithRemovals turns the Ok result into
        // CleanupPending but leaves the VerifyFailed result unchanged.
        var applied = new UpdateResult(HelperOutcome.Ok, "installed", null, null, 1, 0).WithRemovals(removals);
        var failed = new UpdateResult(HelperOutcome.VerifyFailed, "verify failed", null, null, 1, 0).WithRemovals(removals);

        Assert.Equal(HelperOutcome.CleanupPending, applied.Outcome);
        Assert.Equal(HelperOutcome.VerifyFailed, failed.Outcome);
    }
}
