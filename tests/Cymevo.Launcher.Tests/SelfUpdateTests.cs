/*
 * Drives the launcher's self-update through a LauncherEngine wired to fakes. A fake API serves the
 * latest-release answer and its objects, a test runner records what would be handed to the helper,
 * and Leaving records the exit steps. Engine first lays down an installed launcher 1.0.0 and its
 * signed manifest; Publish offers a newer release when a test needs one. Tests that update call
 * CheckAgain before UpdateAsync, whose outcome follows that check's LastResult. Finish works from
 * the staging folder instead.
 */
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.SelfUpdate;
using Cymevo.Launcher.Startup;
using Cymevo.Updater;

namespace Cymevo.Launcher.Tests;

/// <summary>The launcher's own update, through the engine: check, verification, preconditions, download, hand-over, finish.</summary>
public sealed class SelfUpdateTests : IDisposable
{
    /// <summary>
    /// Both ids share a prefix; only the installed one is laid down locally, and the newer one is
    /// what the fake API offers.
    /// </summary>
    private const string Installed = "0190c000-0000-7000-8000-000000000001";
    private const string Newer = "0190c000-0000-7000-8000-000000000002";

    private readonly TestLauncher _t = new();
    private readonly TestReleases _r = new();
    private readonly Leaving _exit = new();

    public void Dispose()
    {
        _r.Dispose();
        _t.Dispose();
    }

    /// <summary>
    /// Each call appends a tag, so tests can assert which exit steps ran and in what order; nothing
    /// actually closes or exits.
    /// </summary>
    private sealed class Leaving : ILauncherExit
    {
        public List<string> Steps { get; } = [];
        public void CloseWindow() => Steps.Add("window");
        public void RemoveIcon() => Steps.Add("icon");
        public void ReleaseSingleInstance() => Steps.Add("instance");
        public void Exit(int exitCode) => Steps.Add("exit " + exitCode);
    }

    /// <summary>An installed launcher 1.0.0 in its folder, and an engine running from it as a release build.</summary>
    private LauncherEngine Engine(bool releaseBuild = true, LauncherArguments? arguments = null)
    {
        // The installed launcher has the program file, the helper file and one library, the same
        // file names Publish ships.
        var files = TestReleases.Files(LauncherReleaseRules.ProgramFile, LauncherReleaseRules.HelperFile, "lib/a.dll");
        TestReleases.Install(_r.Launcher(Installed, "1.0.0", files), _t.Locations.LauncherDirectory);
        // Every outside effect goes through a fake: the API handler, helper, runner, starter,
        // clock, random source, process check and free-space probe. FreeSpace returns null for any
        // path, and ProcessId 4242 is the number the handed-over commands end with.
        return new LauncherEngine(new LauncherEnvironment
        {
            Options = _t.Environment().Options, Handler = _t.Api, SessionFolder = _t.Dir.Sub("session"), LicenseFolder = _t.Dir.Sub("licenses"),
            Fingerprint = new Fingerprints(), MachineName = "PC", LicenseTrust = _r.Trust, ReleaseTrust = _r.Trust,
            Locations = _t.Locations, Installs = new Scanner(InstallScan.Empty), Helper = _t.Helper, HelperRunner = _t.Runner,
            HandOver = _t.Runner, Starter = new Starter(), Time = _t.Time, Random = new FixedRandom(), Log = _t.Log,
            RunningCheck = new NoProcesses(), FreeSpace = _ => null, IsReleaseBuild = releaseBuild,
            OwnImagePath = Path.Combine(_t.Locations.LauncherDirectory, LauncherReleaseRules.ProgramFile),
            StagingRoot = _t.Dir.Sub("staging"), ProcessId = 4242, Arguments = arguments ?? LauncherArguments.None,
        });
    }

    private TestRelease Publish(string version)
    {
        var release = _r.Launcher(Newer, version, TestReleases.Files(LauncherReleaseRules.ProgramFile, LauncherReleaseRules.HelperFile, "lib/a.dll"));
        // The answer's manifest and signature come from the same release, so they verify against
        // each other under the engine's trusted key.
        _t.Api.On("GET", "launcher/v1/launcher/latest", 200, "{\"release_id\":\"" + Newer + "\",\"version\":\"" + version + "\"," + TestReleases.ManifestMembers(release) + "}");
        // Download URLs for the release's objects are answered at the id-specific path, and the
        // objects themselves are served by the same fake API.
        TestReleases.ServeObjects(_t.Api, $"launcher/v1/launcher/{Newer}/download-urls", release);
        return release;
    }

    [Fact]
    public async Task A_verified_newer_release_is_downloaded_and_handed_to_the_helper_which_ends_the_launcher()
    {
        Publish("1.1.0");
        var engine = Engine();
        // CheckAgain fetches and verifies the latest answer. Its result stays in LastResult and
        // drives Status and the next UpdateAsync.
        await engine.LauncherUpdate.CheckAgain();

        Assert.Equal(LauncherCheckKind.Offered, engine.LauncherUpdate.LastResult.Kind);
        Assert.True(engine.LauncherUpdate.Status.CanUpdateNow);
        Assert.True(engine.LauncherUpdate.Status.ShowBanner);

        var result = await engine.LauncherUpdate.UpdateAsync(_exit, null, default);

        Assert.Equal(LauncherUpdateOutcome.HandedOver, result.Outcome);
        // The launcher lets go in this exact order and exits with code 0.
        Assert.Equal(["window", "icon", "instance", "exit 0"], _exit.Steps);
        var line = Assert.Single(_t.Runner.HandedOver);
        // The handed-over command is self-update, then the quoted path of a JSON job file, then
        // the launcher's process id.
        Assert.Matches("^self-update \"[^\"]+\\.json\" 4242$", line);
        // Splitting on quotes picks out the path between the first pair.
        Assert.True(File.Exists(line.Split('"')[1]));   // the job stays for the helper to read
    }

    [Fact]
    public async Task A_release_that_is_not_newer_offers_nothing()
    {
        // Publishing the installed version itself: an equal version is not newer, so UpdateAsync
        // has nothing to do and no exit step runs.
        Publish("1.0.0");
        var engine = Engine();
        await engine.LauncherUpdate.CheckAgain();

        Assert.Equal(LauncherCheckKind.NotNewer, engine.LauncherUpdate.LastResult.Kind);
        Assert.Equal(LauncherUpdateOutcome.NothingToUpdate, (await engine.LauncherUpdate.UpdateAsync(_exit, null, default)).Outcome);
        Assert.Empty(_exit.Steps);
    }

    [Fact]
    public async Task An_answer_signed_by_another_key_is_refused_as_untrusted()
    {
        // A second TestReleases instance has its own key and the id test-release-2, while the
        // engine trusts only _r's key.
        using var other = new TestReleases("test-release-2");
        var release = other.Launcher(Newer, "1.1.0", TestReleases.Files(LauncherReleaseRules.ProgramFile));
        _t.Api.On("GET", "launcher/v1/launcher/latest", 200, "{\"release_id\":\"" + Newer + "\",\"version\":\"1.1.0\"," + TestReleases.ManifestMembers(release) + "}");
        var engine = Engine();
        await engine.LauncherUpdate.CheckAgain();

        // The failed verification is kept on the check result as KeyNotTrusted, and the update
        // then reports that it cannot update itself.
        Assert.True(engine.LauncherUpdate.LastResult.KeyNotTrusted);
        Assert.Equal(LauncherUpdateOutcome.CannotUpdateItself, (await engine.LauncherUpdate.UpdateAsync(_exit, null, default)).Outcome);
    }

    [Theory]
    [InlineData(false, false, LauncherUpdateOutcome.CannotUpdateItself)] // a debug build never updates itself
    [InlineData(true, true, LauncherUpdateOutcome.UpdateRunning)]         // a helper already runs
    public async Task The_preconditions_hold_the_update_back(bool releaseBuild, bool helperRuns, LauncherUpdateOutcome expected)
    {
        Publish("1.1.0");
        var engine = Engine(releaseBuild);
        // Held set to true makes the helper look as if it is already running.
        _t.Helper.Held = helperRuns;
        await engine.LauncherUpdate.CheckAgain();

        Assert.Equal(expected, (await engine.LauncherUpdate.UpdateAsync(_exit, null, default)).Outcome);
        // In both cases nothing reaches the runner.
        Assert.Empty(_t.Runner.HandedOver);
    }

    [Fact]
    public async Task A_declined_elevation_hands_nothing_over_and_removes_the_job()
    {
        Publish("1.1.0");
        var engine = Engine();
        // The runner answers the hand-over as declined.
        _t.Runner.HandOver = HandOverStart.Declined;
        await engine.LauncherUpdate.CheckAgain();

        Assert.Equal(LauncherUpdateOutcome.Declined, (await engine.LauncherUpdate.UpdateAsync(_exit, null, default)).Outcome);
        Assert.Empty(_exit.Steps);
        // The job file written for the hand-over is removed again, leaving the session's jobs
        // folder empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(_t.Dir.Path, "session", "jobs")));
        Assert.False(engine.LauncherUpdate.Status.ShowBanner);   // put off for this run
    }

    [Fact]
    public async Task An_unfinished_update_is_finished_by_the_helper_after_a_restart()
    {
        var engine = Engine();
        // With no staged release, Finish has nothing to do.
        Assert.Equal(LauncherUpdateOutcome.NothingToFinish, engine.LauncherUpdate.Finish(_exit).Outcome);

        // A staging folder named by the release id, holding a journal, the staged manifest and its
        // signature envelope, counts as an unfinished update. The journal's content here is a
        // single character.
        var staged = Directory.CreateDirectory(Path.Combine(_t.Dir.Path, "staging", Newer)).FullName;
        var release = _r.Launcher(Newer, "1.1.0", TestReleases.Files(LauncherReleaseRules.ProgramFile));
        File.WriteAllText(Path.Combine(staged, UpdaterFileNames.Journal), "x");
        File.WriteAllBytes(Path.Combine(staged, UpdaterFileNames.StagedManifest), release.Manifest);
        File.WriteAllBytes(Path.Combine(staged, UpdaterFileNames.StagedSignature), Cymevo.Licensing.ManifestSignatureEnvelope.Build(release.KeyId, release.Signature));

        Assert.Equal(LauncherUpdateOutcome.HandedOver, engine.LauncherUpdate.Finish(_exit).Outcome);
        // Finishing hands over a recover command carrying the process id instead of a self-update
        // job, and the launcher still ends with exit code 0.
        Assert.Equal("recover 4242", Assert.Single(_t.Runner.HandedOver));
        Assert.Equal("exit 0", _exit.Steps[^1]);
    }

    [Fact]
    public void The_restart_after_a_self_update_tells_its_outcome_once()
    {
        // The arguments after a self-update name its result. Here probe_failed maps to the
        // FailedProbe text along with version 1.0.0.
        var engine = Engine(arguments: LauncherArguments.Parse(["--after-self-update", "probe_failed"]));
        Assert.Equal(new SelfUpdateText(SelfUpdateTexts.FailedProbe, "1.0.0"), engine.LauncherUpdate.TakeNoticeAfterRestart());
        // Taking the notice consumes it, so the second call returns null.
        Assert.Null(engine.LauncherUpdate.TakeNoticeAfterRestart());
    }
}
