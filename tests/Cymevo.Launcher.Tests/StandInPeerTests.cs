/*
 * Runs the launcher's real clients against the StandIn server, started in-process on a loopback
 * port: the device sign-in client, the API client and the release installer. InitializeAsync
 * writes two signed releases into a folder the server is pointed at, starts the server, and takes
 * its bound address as the base for every client; DisposeAsync stops it. Sign-in completes when a
 * test requests the verification address the way a browser would, optionally choosing an account
 * through the query. Licence, PC and release-allowance data come from the server's shipped
 * accounts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Session;
using Cymevo.Licensing;
using Cymevo.StandInServer;
using Cymevo.Updater;
using Microsoft.AspNetCore.Builder;

namespace Cymevo.Launcher.Tests;

/// <summary>
/// The core's own clients against the stand-in server of stubs/, started here on a loopback port
/// with its shipped accounts and a releases folder holding releases signed with the test's key.
/// </summary>
public sealed class StandInPeerTests : IAsyncLifetime
{
    // Anna's Professional licence (2 of 2 PCs, 1 of 3 releases used) and Ben's PC, from accounts.json.
    private const string Professional = "0194af5b-8c04-7c5e-8968-415cba57ee1b";
    /// <summary>
    /// PC ids from the server's shipped accounts, used when releasing a PC.
    /// </summary>
    private const string AnnasLaptop = "0194f774-9406-79df-8a86-b0ef6b0b5deb";
    private const string BensDesktop = "0195639a-2009-7624-8712-02ab6920ea81";
    /// <summary>
    /// Ids of the two releases InitializeAsync publishes: one the licence may use, and one of a
    /// later year it may not.
    /// </summary>
    private const string Allowed = "0195a000-0000-7000-8000-000000000001";
    private const string Blocked = "0195a000-0000-7000-8000-000000000002";

    private readonly TestLauncher _t = new();
    private readonly TestReleases _r = new();
    /// <summary>
    /// One production handler is shared by every client and by the browser-like requests. Each
    /// HttpClient is created with disposeHandler false, so only DisposeAsync disposes the handler.
    /// </summary>
    private readonly HttpMessageHandler _handler = ApiTransport.CreateProductionHandler();
    /// <summary>
    /// Set in InitializeAsync before any test runs.
    /// </summary>
    private TestRelease _allowed = null!;
    private WebApplication _server = null!;
    private Uri _base = null!;

    public async ValueTask InitializeAsync()
    {
        var folder = _t.Dir.Sub("releases");
        // The allowed release has two files and an earlier year; the blocked one has a later year.
        // Only the allowed one is kept, for comparing installed bytes later.
        _allowed = Publish(folder, _r.CymeVo(Allowed, "2025.2.0", 2025, TestReleases.Files("CymeVo.exe", "lib/a.dll"), ruleDate: "2025-06-01"));
        Publish(folder, _r.CymeVo(Blocked, "2026.1.0", 2026, TestReleases.Files("CymeVo.exe")));
        // Port 0 lets the system pick a free port. The releases argument points the server at the
        // folder just written, and warning-level logging keeps the test output short.
        _server = StandIn.Create(["--urls", "http://127.0.0.1:0", "--releases", folder, "--Logging:LogLevel:Default", "Warning"]);
        await _server.StartAsync();
        // The server's single bound address plus a slash becomes the base, so relative API paths
        // resolve beneath it.
        _base = new Uri(_server.Urls.Single() + "/");
    }

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync();
        _handler.Dispose();
        _r.Dispose();
        _t.Dispose();
    }

    private static TestRelease Publish(string root, TestRelease release)
    {
        // Each release gets a folder named by its id. It holds the compressed objects under their
        // keys, plus the installed-manifest and signature files, and this is the layout handed to
        // the server.
        var folder = Path.Combine(root, release.ReleaseId);
        foreach (var (key, bytes) in release.Objects)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, key))!);
            File.WriteAllBytes(Path.Combine(folder, key), bytes);
        }
        File.WriteAllBytes(Path.Combine(folder, UpdaterFileNames.InstalledManifest), release.Manifest);
        File.WriteAllBytes(Path.Combine(folder, UpdaterFileNames.InstalledSignature), ManifestSignatureEnvelope.Build(release.KeyId, release.Signature));
        return release;
    }

    /// <summary>
    /// Every transport shares the handler, the test clock and a fixed random source, with a server
    /// clock on the same time.
    /// </summary>
    private ApiTransport Transport() =>
        new(new HttpClient(_handler, false) { BaseAddress = _base }, _t.Time, new FixedRandom(), new ServerClock(_t.Time), _t.Log);

    /// <summary>
    /// allowLoopbackHttp is needed because the server listens on plain http at loopback.
    /// </summary>
    private ConnectClient Connect() => new(Transport(), _t.Time, _base, allowLoopbackHttp: true);

    private LauncherApiClient Api(string accessToken) => new(Transport(), new Tokens(accessToken), "1.0.0");

    /// <summary>What the licensee's browser does: opens the verification address.</summary>
    private async Task Open(string address) => (await new HttpClient(_handler, false).GetAsync(address)).EnsureSuccessStatusCode();

    private async Task<string> SignInAsync(string email)
    {
        var connect = Connect();
        var offer = (await connect.RequestDeviceCodeAsync(default)).Offer!;
        await Open(offer.VerificationUriComplete.AbsoluteUri + "&account=" + email);
        return (await connect.PollAsync(offer, default)).Tokens!.AccessToken;
    }

    [Fact]
    public async Task Device_sign_in_is_pending_until_the_address_is_opened_then_its_tokens_rotate_and_revoke()
    {
        var connect = Connect();
        var code = await connect.RequestDeviceCodeAsync(default);
        Assert.Equal(DeviceRequestStatus.Ok, code.Status);
        // Before the address is opened, polling answers AuthorizationPending.
        Assert.Equal(GrantStatus.AuthorizationPending, (await connect.PollAsync(code.Offer!, default)).Status);

        await Open(code.Offer!.VerificationUriComplete.AbsoluteUri);
        var granted = await connect.PollAsync(code.Offer, default);
        Assert.Equal((GrantStatus.Ok, "anna@example.com"), (granted.Status, granted.Tokens!.Email));

        // Refreshing rotates the refresh token: the old one is refused as soon as it has been used
        // once.
        var refreshed = await connect.RefreshAsync(granted.Tokens.RefreshToken, default);
        Assert.Equal(GrantStatus.Ok, refreshed.Status);
        Assert.Equal(GrantStatus.InvalidGrant, (await connect.RefreshAsync(granted.Tokens.RefreshToken, default)).Status);

        // Revoking the new refresh token ends the session. It can no longer refresh, and the
        // matching access token gets SessionEnded.
        Assert.True(await connect.RevokeAsync(refreshed.Tokens!.RefreshToken, default));
        Assert.Equal(GrantStatus.InvalidGrant, (await connect.RefreshAsync(refreshed.Tokens.RefreshToken, default)).Status);
        Assert.Equal(ApiOutcome.SessionEnded, (await Api(refreshed.Tokens.AccessToken).ListLicensesAsync(null, default)).Outcome);
    }

    [Fact]
    public async Task Licences_list_their_PCs_activation_is_refused_and_a_released_PC_counts_against_the_allowance()
    {
        var api = Api(await SignInAsync("anna@example.com"));
        // The licence is picked out by id; its model, year, maintenance end and remaining
        // self-service releases come from the shipped account data.
        var pro = (await api.ListLicensesAsync(null, default)).Value!.Single(l => l.LicenseId == Professional);
        Assert.Equal((LicenseModel.EditionYear, 2025, new CalendarDate(2025, 12, 31), 2), (pro.EffectiveModel, pro.Year, pro.MaintenanceEnd, pro.SelfServiceReleases.Left));

        // Activation sends this machine's fingerprint with a fixed PC name. All the licence's PCs
        // are already taken, so the problem lists the two existing activations in order.
        var body = new ActivationBody(new Fingerprints().Read(), "TEST-PC", "1.0.0", []);
        var full = await api.ActivateAsync(Professional, body, Guid.NewGuid(), null, default);
        Assert.Equal(ProblemCode.PcLimitReached, full.Code);
        Assert.Equal(["WORKSTATION-1", "LAPTOP-ANNA"], full.Problem!.Activations.Select(a => a.PcName));

        // Releasing a PC with reason Replaced frees a slot and uses one self-service release: two
        // were left before, one after.
        var released = await api.ReleaseAsync(AnnasLaptop, ReleaseReason.Replaced, Guid.NewGuid(), null, default);
        Assert.Equal(1, released.Value!.SelfServiceReleases.Left);
        pro = (await api.ListLicensesAsync(null, default)).Value!.Single(l => l.LicenseId == Professional);
        Assert.Equal("WORKSTATION-1", Assert.Single(pro.Activations).PcName);
        // With a PC free the stand-in still issues nothing: it holds no key to sign a licence file.
        var unsigned = await _t.Run(api.ActivateAsync(Professional, body, Guid.NewGuid(), null, default), TimeSpan.FromSeconds(1));
        // With a slot free, activation still fails, because the server cannot sign a licence file.
        Assert.Equal(ProblemCode.SigningUnavailable, unsigned.Code);

        var ben = Api(await SignInAsync("ben@example.com"));
        // The second account has no self-service releases left, so releasing its PC is refused
        // with a count of zero.
        var limited = await ben.ReleaseAsync(BensDesktop, null, Guid.NewGuid(), null, default);
        Assert.Equal((ProblemCode.ReleaseLimitReached, 0), (limited.Code, limited.Problem!.Releases!.Left));
    }

    [Fact]
    public async Task An_allowed_release_is_prepared_downloaded_decoded_and_installed_and_a_blocked_one_refused()
    {
        var api = Api(await SignInAsync("anna@example.com"));
        var releases = (await api.ListReleasesAsync(Professional, default)).Value!;
        // The list holds only the allowed release, marked latest of its year, and reports the
        // later-year release as blocked. Asking for the blocked release's manifest is refused.
        Assert.Equal((Allowed, true), (Assert.Single(releases.Allowed).ReleaseId, releases.Allowed[0].LatestOfYear));
        Assert.Equal(2026, Assert.Single(releases.BlockedNewer).Year);
        Assert.Equal(ProblemCode.ReleaseNotAllowed, (await api.GetManifestAsync(Blocked, Professional, null, default)).Code);

        var jobs = Path.Combine(_t.Dir.Path, "jobs");
        // The installer gets the real object downloader and cache, with fakes for the helper,
        // runner, process check and free space.
        var installer = new ReleaseInstaller(api, new ObjectDownloader(new HttpClient(_handler, false), _t.Time, new FixedRandom(), _t.Log, true),
            new ReleaseCache(_t.Dir.Sub("cache"), _t.Time, _t.Log),
            new InstallerSettings
            {
                ReleaseTrust = _r.Trust, Locations = _t.Locations, JobsFolder = jobs, Helper = _t.Helper, Runner = _t.Runner,
                RunningCheck = new NoProcesses(), FreeSpace = _ => null, LauncherVersion = "1.0.0", ProcessId = 42, Time = _t.Time, Log = _t.Log,
            });
        // The cache starts empty, so preparing the allowed release finds two objects to fetch and
        // two files to write, one of each per file.
        var prepared = await installer.PrepareAsync(Professional, TestReleases.Edition, new CalendarDate(2025, 12, 31), Allowed, InstallMode.Install, null, default);
        Assert.Equal((InstallOutcome.Ready, 2, 2), (prepared.Outcome, prepared.Prepared!.ObjectsToFetch, prepared.Prepared.FilesToWrite));

        Assert.Equal(InstallOutcome.Installed, (await installer.InstallAsync(prepared.Prepared, null, default)).Outcome);
        // Installing hands one job to the runner, which the test reads back as JSON for its
        // release id and cache folder.
        var job = JsonDocument.Parse(Assert.Single(_t.Runner.Jobs)).RootElement;
        Assert.Equal(Allowed, job.GetProperty("release_id").GetString());
        var cache = job.GetProperty("cache_dir").GetString()!;
        foreach (var bytes in _allowed.Files.Values)
        {
            // Each file's plain bytes must sit in the cache under their lowercase SHA-256 hex
            // name, the same hash TestReleases.Build uses to name objects.
            var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(cache, sha)));   // decoded, hash-checked
            Assert.False(File.Exists(Path.Combine(cache, sha + ".br")));       // the archive entry is dropped
        }
        Assert.Empty(Directory.GetFiles(jobs));                                  // the job files are removed after the run
    }
}
