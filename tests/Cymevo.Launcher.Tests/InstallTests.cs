/*
 * Tests the release installer's prepare and install steps, and the helpers it uses, against a fake
 * API, a fake object host and a test helper runner. A new installer is built for each use, with a
 * release cache in the test folder and settings taken from _t and _r. Serve publishes a signed
 * test release's manifest and download URLs for the licence. The tests show Prepare refusing on
 * trust, maintenance coverage and launcher version, and comparing against files on disk.
 * InstallAsync is shown checking free space, then downloading and decoding objects, then passing a
 * job to the runner, whose exit code picks the outcome.
 */
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Releases;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.Tests;

/// <summary>
/// Prepare and install behind the session gate: the installer the engine hands the work to, with
/// the API client on a token source of the test's own.
/// </summary>
public sealed class InstallTests : IDisposable
{
    private const string License = "0190a000-0000-7000-8000-000000000001";
    private const string ReleaseId = "0190b000-0000-7000-8000-000000000010";
    /// <summary>
    /// The maintenance end Prepare uses unless a test passes its own; the NotCovered test passes an
    /// earlier one.
    /// </summary>
    private static readonly CalendarDate Maintenance = new(2026, 12, 31);

    private readonly TestLauncher _t = new();
    private readonly TestReleases _r = new();

    public void Dispose()
    {
        _r.Dispose();
        _t.Dispose();
    }

    /// <summary>
    /// Job files go in a jobs folder under the test directory; the bad-id test checks that this
    /// folder is not created.
    /// </summary>
    private string Jobs => Path.Combine(_t.Dir.Path, "jobs");

    /// <summary>
    /// freeSpace defaults to returning null for every path; the DiskFull test passes a function
    /// that reports 1024 bytes.
    /// </summary>
    private ReleaseInstaller Installer(Func<string, long?>? freeSpace = null)
    {
        var transport = new ApiTransport(new HttpClient(_t.Api) { BaseAddress = FakeApi.Base }, _t.Time, new FixedRandom(), new ServerClock(_t.Time), _t.Log);
        return new ReleaseInstaller(new LauncherApiClient(transport, new Tokens(), "1.0.0"),
            new ObjectDownloader(new HttpClient(_t.Api), _t.Time, new FixedRandom(), _t.Log, false),
            new ReleaseCache(_t.Dir.Sub("cache"), _t.Time, _t.Log),
            new InstallerSettings
            {
                ReleaseTrust = _r.Trust, Locations = _t.Locations, JobsFolder = Jobs, Helper = _t.Helper, Runner = _t.Runner,
                RunningCheck = new NoProcesses(), FreeSpace = freeSpace ?? (_ => null), LauncherVersion = "1.0.0",
                ProcessId = 42, Time = _t.Time, Log = _t.Log,
            });
    }

    /// <summary>
    /// Registers the release's manifest and its object download URLs for this licence; tamper, when
    /// given, is passed on to ServeObjects to alter the bytes it serves.
    /// </summary>
    private TestRelease Serve(TestRelease release, Func<string, byte[], byte[]>? tamper = null)
    {
        _t.Api.On("GET", $"launcher/v1/releases/{release.ReleaseId}/manifest?license_id={License}", 200, "{" + TestReleases.ManifestMembers(release) + "}");
        TestReleases.ServeObjects(_t.Api, $"launcher/v1/releases/{release.ReleaseId}/download-urls?license_id={License}", release, tamper);
        return release;
    }

    private Task<PrepareResult> Prepare(InstallMode mode = InstallMode.Install, CalendarDate? maintenance = null) =>
        Installer().PrepareAsync(License, TestReleases.Edition, maintenance ?? Maintenance, ReleaseId, mode, null, default);

    [Fact]
    public async Task A_manifest_from_an_untrusted_key_is_refused_as_an_invalid_package()
    {
        // A second TestReleases signs with a key other than the one in _r.Trust, so the manifest
        // cannot be trusted.
        using var other = new TestReleases("test-release-2");
        Serve(other.CymeVo(ReleaseId, "1.0.0", 2026, TestReleases.Files("CymeVo.exe")));
        Assert.Equal(InstallOutcome.PackageInvalid, (await Prepare()).Outcome);
    }

    [Fact]
    public async Task A_release_past_the_maintenance_end_or_needing_a_newer_launcher_is_refused()
    {
        Serve(_r.CymeVo(ReleaseId, "1.0.0", 2026, TestReleases.Files("CymeVo.exe"), minLauncher: "2.0.0"));
        // The release needs launcher 2.0.0 while the installer reports 1.0.0, yet the early
        // maintenance end gives NotCovered, which shows coverage is checked before the launcher
        // version.
        Assert.Equal(InstallOutcome.NotCovered, (await Prepare(maintenance: new CalendarDate(2026, 1, 14))).Outcome);
        var tooOld = await Prepare();
        Assert.Equal((InstallOutcome.LauncherTooOld, "2.0.0"), (tooOld.Outcome, tooOld.MinLauncherVersion));
    }

    [Fact]
    public async Task An_intact_installation_has_nothing_to_repair_and_a_damaged_one_fetches_only_its_damage()
    {
        var release = Serve(_r.CymeVo(ReleaseId, "1.0.0", 2026, TestReleases.Files("CymeVo.exe", "lib/a.dll")));
        // The folder the installer compares against: the CymeVo root, then the year, then the
        // edition's folder.
        var directory = Path.Combine(_t.Locations.CymeVoRoot, "2026", InstallFolders.EditionFolder(TestReleases.Edition));
        TestReleases.Install(release, directory);
        Assert.Equal(InstallOutcome.NothingToRepair, (await Prepare(InstallMode.Repair)).Outcome);

        // Changing one of the two files leaves one file to write on repair.
        File.WriteAllText(Path.Combine(directory, "lib", "a.dll"), "changed");
        var repair = await Prepare(InstallMode.Repair);
        Assert.Equal((InstallOutcome.Ready, 1), (repair.Outcome, repair.Prepared!.FilesToWrite));
    }

    [Fact]
    public async Task An_object_that_does_not_decode_is_fetched_once_more_and_then_refused()
    {
        // Every served byte is inverted, so the downloaded objects fail to decode.
        Serve(_r.CymeVo(ReleaseId, "1.0.0", 2026, TestReleases.Files("CymeVo.exe")), (_, bytes) => bytes.Select(b => (byte)~b).ToArray());
        var installer = Installer();
        var prepared = await installer.PrepareAsync(License, TestReleases.Edition, Maintenance, ReleaseId, InstallMode.Install, null, default);

        var result = await installer.InstallAsync(prepared.Prepared!, null, default);
        Assert.Equal(InstallOutcome.DownloadDamaged, result.Outcome);
        // Two requests reach the object host, the first fetch and one more, and no job reaches the
        // runner.
        Assert.Equal(2, _t.Api.Requests.Count(r => r.Request.RequestUri!.Host == "objects.test"));
        Assert.Empty(_t.Runner.Jobs);
    }

    [Fact]
    public async Task Too_little_room_stops_before_anything_is_downloaded()
    {
        Serve(_r.CymeVo(ReleaseId, "1.0.0", 2026, TestReleases.Files("CymeVo.exe")));
        // With only 1024 bytes reported free, InstallAsync stops before it asks for download URLs.
        var installer = Installer(_ => 1024);
        var prepared = await installer.PrepareAsync(License, TestReleases.Edition, Maintenance, ReleaseId, InstallMode.Install, null, default);

        Assert.Equal(InstallOutcome.DiskFull, (await installer.InstallAsync(prepared.Prepared!, null, default)).Outcome);
        Assert.DoesNotContain(_t.Api.Requests, r => r.Request.RequestUri!.AbsolutePath.Contains("download-urls"));
    }

    [Theory]
    [InlineData(HelperRunOutcome.Exited, 1, InstallOutcome.InstalledCleanupPending)]
    [InlineData(HelperRunOutcome.Exited, 31, InstallOutcome.CymeVoRunning)]
    [InlineData(HelperRunOutcome.Exited, 21, InstallOutcome.HelperRefused)]
    [InlineData(HelperRunOutcome.Exited, 50, InstallOutcome.HelperFailed)]
    [InlineData(HelperRunOutcome.Declined, null, InstallOutcome.ElevationDeclined)]
    [InlineData(HelperRunOutcome.HelperMissing, null, InstallOutcome.HelperMissing)]
    public async Task The_helper_exit_code_decides_the_install_outcome(HelperRunOutcome run, int? exit, InstallOutcome expected)
    {
        Serve(_r.CymeVo(ReleaseId, "1.0.0", 2026, TestReleases.Files("CymeVo.exe")));
        // The runner's scripted result: how the helper run ended, and its exit code, which is null
        // when the helper never exited.
        _t.Runner.Apply = new HelperRun(run, exit);
        var installer = Installer();
        var prepared = await installer.PrepareAsync(License, TestReleases.Edition, Maintenance, ReleaseId, InstallMode.Install, null, default);

        Assert.Equal(expected, (await installer.InstallAsync(prepared.Prepared!, null, default)).Outcome);
    }

    [Fact]
    public void The_job_file_names_exactly_its_members_and_refuses_bad_ids()
    {
        // JobFiles names the job file and the manifest, signature and cache paths; Removals adds
        // one release to remove, with its own manifest and signature.
        var files = new JobFiles(Path.Combine(Jobs, ReleaseId + ".json"), "/j/m.json", "/j/s.json", "/cache")
        {
            Removals = [new JobRemovalFiles("0190b000-0000-7000-8000-000000000011", "/j/r.json", "/j/rs.json")],
        };
        Assert.Equal(
            $$$"""{"release_id":"{{{ReleaseId}}}","manifest_path":"/j/m.json","signature_path":"/j/s.json","cache_dir":"/cache","replace_classic":true,"remove":[{"release_id":"0190b000-0000-7000-8000-000000000011","manifest_path":"/j/r.json","signature_path":"/j/rs.json"}]}""",
            System.Text.Encoding.UTF8.GetString(UpdateJobFile.Json(ReleaseId, files, replaceClassic: true)));

        // A release id that is not a UUID is refused before anything is written, so the jobs
        // folder is never created.
        Assert.Null(UpdateJobFile.Write(Jobs, "/cache", "not-a-uuid", [1], [2], out var failure, out _));
        Assert.Equal(JobWriteFailure.PathRefused, failure);
        Assert.False(Directory.Exists(Jobs));
    }

    [Fact]
    public async Task The_downloader_continues_a_partial_object_and_stops_at_a_refused_address()
    {
        // The object is 100 bytes with values 0 to 99, and the part file already holds the first
        // 40 of them.
        var bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        var part = Path.Combine(_t.Dir.Path, "obj.br.part");
        File.WriteAllBytes(part, bytes[..40]);
        string? range = null;
        _t.Api.On("GET", "https://objects.test/ok", (request, _) =>
        {
            range = request.Headers.Range?.ToString();
            // The object answers 206 with bytes 40 to 99 and records the Range header it received.
            return new HttpResponseMessage(System.Net.HttpStatusCode.PartialContent) { Content = new ByteArrayContent(bytes[40..]) };
        }).On("GET", "https://objects.test/expired", (_, _) => new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden));
        var downloader = new ObjectDownloader(new HttpClient(_t.Api), _t.Time, new FixedRandom(), _t.Log, false);
        // Links never expire, and the scheme parameter lets a test build an http link.
        DownloadUrl Url(string name, string scheme = "https") => new() { Object = name, Url = new Uri(scheme + "://objects.test/" + name), ExpiresAt = DateTimeOffset.MaxValue };
        long counted = 0;

        Assert.Equal(FetchStatus.Complete, (await downloader.FetchAsync(Url("ok"), part, 100, n => counted += n, default)).Status);
        // The downloader asked for bytes=40- and counted only the 60 new bytes, and the part file
        // now holds all 100.
        Assert.Equal(("bytes=40-", 60L), (range, counted));
        Assert.Equal(bytes, File.ReadAllBytes(part));

        Assert.Equal(FetchStatus.UrlRefused, (await downloader.FetchAsync(Url("expired"), part + "2", 100, _ => { }, default)).Status);
        // An http link gives Refused, while a 403 from the object host above gives UrlRefused.
        Assert.Equal(FetchStatus.Refused, (await downloader.FetchAsync(Url("ok", "http"), part + "3", 100, _ => { }, default)).Status);
        // A 10-byte limit below the object's size gives Oversized.
        Assert.Equal(FetchStatus.Oversized, (await downloader.FetchAsync(Url("ok"), part + "4", 10, _ => { }, default)).Status);
    }
}
