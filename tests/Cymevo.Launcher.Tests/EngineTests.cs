/*
 * Runs LauncherEngine over the test environment's fake API and time. The tests cover startup,
 * device-code sign-in, sign-out, and the licence actions without a session. Each test scripts the
 * connect/ and launcher/v1/ answers it needs, then checks the engine's outcomes, the stages it
 * reported and the requests that reached the fake API. Where an outcome depends on storing a
 * session, the assertions differ between Windows and other systems.
 */
using Cymevo.Launcher.Session;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.Tests;

/// <summary>The engine's own jobs as the app calls them, as far as each goes off Windows.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly TestLauncher _t = new();

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// A device-code answer that expires in 60 seconds and asks for polls 5 seconds apart; its
    /// complete URI ends in a fragment, which the language test relies on.
    /// </summary>
    private const string Device = """
        {"device_code":"dev-code","user_code":"ABCD-EFGH","verification_uri":"https://api.test/device",
         "verification_uri_complete":"https://api.test/device?code=ABCD-EFGH#x","expires_in":60,"interval":5}
        """;

    /// <summary>
    /// A token answer whose id_token comes from IdTokenClaims.Create for a fixed test user.
    /// </summary>
    private static string Tokens() =>
        "{\"access_token\":\"at\",\"refresh_token\":\"rt\",\"token_type\":\"Bearer\",\"expires_in\":300,\"id_token\":\""
        + IdTokenClaims.Create("user-1", "user@example.test") + "\"}";

    [Fact]
    public async Task Start_up_without_a_session_is_signed_out_and_still_looks_at_the_launcher_release()
    {
        _t.Api.On("GET", "launcher/v1/launcher/latest", 404, """{"status":404,"code":"release_not_found"}""");
        var engine = new LauncherEngine(_t.Environment());
        var stages = new List<StartupStage>();

        var result = await engine.StartAsync(new SyncProgress<StartupStage>(stages.Add));
        // The launcher release check is awaited separately from StartAsync before its result is
        // read.
        await engine.LauncherUpdate.LastCheck;

        Assert.Equal(StartupKind.SignedOut, result.Kind);
        Assert.Equal([StartupStage.LoadingSession], stages);
        Assert.Equal(Cymevo.Launcher.SelfUpdate.LauncherCheckKind.NoRelease, engine.LauncherUpdate.LastResult.Kind);
        Assert.Null(engine.Snapshot);
    }

    [Fact]
    public async Task Sign_in_polls_at_its_interval_slows_down_and_adopts_the_approved_grant()
    {
        // The token polls answer pending, then slow_down, then the tokens; each poll's time on the
        // fake clock is recorded.
        var polls = new Queue<(int, string)>([(400, "{\"error\":\"authorization_pending\"}"), (400, "{\"error\":\"slow_down\"}"), (200, Tokens())]);
        var times = new List<DateTimeOffset>();
        _t.Api.On("POST", "connect/device", 200, Device)
            .On("POST", "connect/token", (_, _) => { times.Add(_t.Time.GetUtcNow()); var (s, b) = polls.Dequeue(); return FakeApi.Json(s, b); });
        var engine = new LauncherEngine(_t.Environment());

        var code = await engine.RequestSignInCodeAsync(default);
        Assert.Equal(CodeRequestOutcome.Ok, code.Outcome);
        Assert.Equal("ABCD-EFGH", code.Offer!.UserCode);
        // The lang parameter is added to the existing query and placed before the #x fragment.
        Assert.Equal("https://api.test/device?code=ABCD-EFGH&lang=de#x", code.Offer.VerificationUriFor("de").AbsoluteUri);

        var signIn = await _t.Run(engine.WaitForSignInAsync(code.Offer, default), TimeSpan.FromSeconds(1));

        // Off Windows the session cannot be stored (DPAPI), so the approved grant is not adopted.
        Assert.Equal(OperatingSystem.IsWindows() ? SignInOutcome.SignedIn : SignInOutcome.Failed, signIn.Outcome);
        // The first poll waits one interval; slow_down adds five seconds to every later wait.
        Assert.True(times[0] - _t.Time.Start >= TimeSpan.FromSeconds(5));
        Assert.True(times[1] - times[0] >= TimeSpan.FromSeconds(5));
        Assert.True(times[2] - times[1] >= TimeSpan.FromSeconds(10));
        // Request 0 is the device-code request, so request 1 is the first token poll, which must
        // carry the device code.
        Assert.Contains("device_code=dev-code", _t.Api.Requests[1].Body);
    }

    [Theory]
    [InlineData("access_denied", SignInOutcome.Denied)]
    [InlineData("expired_token", SignInOutcome.TimedOut)]
    [InlineData("authorization_pending", SignInOutcome.TimedOut)] // until the code's own expiry
    public async Task Sign_in_ends_on_denial_and_expiry(string error, SignInOutcome expected)
    {
        _t.Api.On("POST", "connect/device", 200, Device).On("POST", "connect/token", 400, "{\"error\":\"" + error + "\"}");
        var engine = new LauncherEngine(_t.Environment());
        var code = await engine.RequestSignInCodeAsync(default);

        Assert.Equal(expected, (await _t.Run(engine.WaitForSignInAsync(code.Offer!, default), TimeSpan.FromSeconds(1))).Outcome);
    }

    [Fact]
    public async Task A_verification_address_off_the_API_is_refused()
    {
        _t.Api.On("POST", "connect/device", 200, Device.Replace("https://api.test/device?", "https://elsewhere.test/device?"));
        var code = await new LauncherEngine(_t.Environment()).RequestSignInCodeAsync(default);
        Assert.Equal(CodeRequestOutcome.Failed, code.Outcome);
    }

    [Fact]
    public async Task Sign_out_without_a_stored_grant_revokes_nothing_and_leaves_no_session()
    {
        var engine = new LauncherEngine(_t.Environment());
        var result = await engine.SignOutAsync(default);
        Assert.False(result.RevokedOnServer);
        Assert.Equal(0, _t.Api.Count("connect/revoke"));
        Assert.Null(engine.Account);
    }

    [Fact]
    public async Task Without_a_session_the_licence_actions_end_as_session_ended_with_nothing_sent()
    {
        const string license = "0190a000-0000-7000-8000-000000000001";
        var engine = new LauncherEngine(_t.Environment());

        Assert.Equal(ActivationOutcome.SessionEnded, (await engine.ActivateAsync(license)).Outcome);
        Assert.Equal(ReleaseOutcome.SessionEnded, (await engine.ReleaseAsync(license, "0190a000-0000-7000-8000-000000000002", Cymevo.Launcher.Api.ReleaseReason.Other)).Outcome);
        // MoveHere returns the release result and no activation when the release part ends the
        // session.
        var (release, activation) = await engine.MoveHereAsync(license, "0190a000-0000-7000-8000-000000000002");
        Assert.Equal(ReleaseOutcome.SessionEnded, release.Outcome);
        Assert.Null(activation);
        // None of the three actions sends a request without a session.
        Assert.Empty(_t.Api.Requests);
    }
}
