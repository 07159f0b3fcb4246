/*
 * Exercises the API transport and the launcher API client against a fake API handler and a fake
 * clock. Each test registers answers on _t.Api for a method and path. It then builds a transport
 * or client over an HttpClient on that handler. Finally it checks the status, outcome or problem
 * code, along with the requests the handler recorded. Calls that wait between retries or time out
 * are passed through _t.Run with a time span.
 */
using System.Net;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Http;
using Microsoft.Extensions.Time.Testing;

namespace Cymevo.Launcher.Tests;

/// <summary>The transport's retries and the API client's reading of answers and problems.</summary>
public sealed class ApiTests : IDisposable
{
    /// <summary>
    /// Fixed ids in lower-case version-7 form; the malformed-field test changes this form to get an
    /// invalid id.
    /// </summary>
    private const string License = "0190a000-0000-7000-8000-000000000001";
    private const string Activation = "0190a000-0000-7000-8000-000000000002";
    private const string Customer = "0190a000-0000-7000-8000-000000000003";
    private const string File = "0190a000-0000-7000-8000-000000000004";

    private readonly TestLauncher _t = new();
    private readonly Tokens _tokens = new();
    /// <summary>
    /// Collects the retry notices that the transport reports during a send.
    /// </summary>
    private readonly List<RetryNotice> _notices = [];

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Each call builds a new transport on the same fake handler, time and log from _t, so requests
    /// from every transport end up in one request list.
    /// </summary>
    private ApiTransport Transport() =>
        new(new HttpClient(_t.Api) { BaseAddress = FakeApi.Base }, _t.Time, new FixedRandom(), new ServerClock(_t.Time), _t.Log);

    /// <summary>
    /// The client reports "1.0.0" as its launcher version, and the optional hook receives any
    /// launcher_outdated problem.
    /// </summary>
    private LauncherApiClient Client(Action<ApiProblem>? outdated = null) => new(Transport(), _tokens, "1.0.0", outdated);

    private HttpRequestMessage Get() => new(HttpMethod.Get, "launcher/v1/licenses");

    [Fact]
    public async Task Temporary_answers_are_retried_up_to_four_times_honouring_Retry_After()
    {
        var answers = 0;
        _t.Api.On("GET", "launcher/v1/licenses", (_, _) =>
        {
            answers++;
            var busy = FakeApi.Json(503, "{}");
            busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7));
            return busy;
        });
        // Five answers mean the first try plus four retries. Each notice carries its retry number
        // and the seven seconds from Retry-After as its wait. The last 503 is returned as the
        // result.
        var result = await _t.Run(Transport().SendAsync(Get, "test", true, new SyncProgress<RetryNotice>(_notices.Add), default), TimeSpan.FromSeconds(1));

        Assert.Equal(503, result.Status);
        Assert.Equal(5, answers);
        Assert.Equal([1, 2, 3, 4], _notices.Select(n => n.Retry));
        Assert.All(_notices, n => Assert.Equal(TimeSpan.FromSeconds(7), n.Wait));
    }

    [Theory]
    [InlineData(false, 404, null)]   // a plain refusal is final
    [InlineData(false, 429, 3600)]   // a Retry-After past the cap goes back as it is
    [InlineData(true, 503, null)]    // a single-attempt call never retries
    public async Task Final_answers_are_not_retried(bool singleAttempt, int status, int? retryAfter)
    {
        _t.Api.On("GET", "launcher/v1/licenses", (_, _) =>
        {
            var answer = FakeApi.Json(status, "{}");
            if (retryAfter is { } seconds) answer.Headers.RetryAfter = new(TimeSpan.FromSeconds(seconds));
            return answer;
        });
        // The third argument asks for retries, so a single-attempt case passes false; either way,
        // exactly one request reaches the handler.
        var result = await Transport().SendAsync(Get, "test", !singleAttempt, null, default);

        Assert.Equal(status, result.Status);
        Assert.Equal(1, _t.Api.Requests.Count);
        // Retry-After is passed back on the result even when the transport did not wait for it.
        Assert.Equal(retryAfter is null ? null : TimeSpan.FromSeconds(retryAfter.Value), result.RetryAfter);
    }

    [Fact]
    public async Task No_answer_is_a_connection_failure_and_the_Date_header_sets_the_clock()
    {
        // The clock is kept so the test can read the skew the transport records from the Date
        // header.
        var clock = new ServerClock(_t.Time);
        var transport = new ApiTransport(new HttpClient(_t.Api) { BaseAddress = FakeApi.Base }, _t.Time, new FixedRandom(), clock, _t.Log);
        // No answer is registered yet, so this send gets none and ends with no status and a
        // connection failure.
        var failed = await _t.Run(transport.SendAsync(Get, "test", true, null, default), TimeSpan.FromSeconds(5));
        Assert.Null(failed.Status);
        Assert.Equal(NetworkFailure.Connection, failed.Failure);

        _t.Api.On("GET", "launcher/v1/licenses", (_, _) =>
        {
            var answer = FakeApi.Json(200, "{}");
            answer.Headers.Date = _t.Time.GetUtcNow().AddMinutes(10);
            return answer;
        });
        await transport.SendAsync(Get, "test", true, null, default);
        // A Date ten minutes ahead of the fake time marks the clock as off; the skew check leaves
        // some slack below ten minutes.
        Assert.True(clock.IsOff);
        Assert.True(clock.Skew > TimeSpan.FromMinutes(9));
    }

    [Fact]
    public async Task An_answer_past_its_cap_comes_back_empty()
    {
        _t.Api.On("GET", "launcher/v1/licenses", 200, new string('x', 2000));
        // The 2000-byte body is larger than the 1000-byte cap, so the status comes back with an
        // empty body.
        var result = await Transport().SendAsync(Get, "test", true, null, default, maxBodyBytes: 1000);
        Assert.Equal(200, result.Status);
        Assert.Empty(result.Body);
    }

    [Fact]
    public async Task A_401_is_replayed_once_with_a_forced_token_and_a_second_one_ends_the_session()
    {
        var bearers = new List<string>();
        // Four scripted answers: the first call gets 401 and then 200 on its replay, while the
        // second call gets 401 twice and the session ends.
        var answers = new Queue<int>([401, 200, 401, 401]);
        _t.Api.On("GET", "launcher/v1/licenses", (request, _) =>
        {
            bearers.Add(request.Headers.Authorization!.Parameter!);
            return FakeApi.Json(answers.Dequeue(), "{\"licenses\":[]}");
        });
        var client = Client();

        var first = await client.ListLicensesAsync(null, default);
        Assert.True(first.IsOk);
        // The replay carries the next token, token-1, rather than repeating token-0.
        Assert.Equal(["token-0", "token-1"], bearers);

        var second = await client.ListLicensesAsync(null, default);
        Assert.Equal(ApiOutcome.SessionEnded, second.Outcome);
        Assert.True(_tokens.Ended);
        // Once the session has ended, a third call returns SessionEnded without sending, so the
        // handler still holds only four requests.
        Assert.Equal(ApiOutcome.SessionEnded, (await client.ListLicensesAsync(null, default)).Outcome);
        Assert.Equal(4, _t.Api.Requests.Count);
    }

    [Theory]
    [InlineData("\"license_id\":\"0190A000-0000-7000-8000-000000000001\"")] // not lower case
    [InlineData("\"license_id\":\"0190a000-0000-4000-8000-000000000001\"")] // not version 7
    [InlineData("\"first_check_in_at\":\"2026-01-01T00:00:00.5Z\"")]      // fractional seconds
    [InlineData("\"maintenance_end\":\"2027-02-30\"")]                     // no such date
    public async Task A_list_with_one_malformed_field_is_a_bad_answer(string field)
    {
        var body = $$$"""
            {"licenses":[{"license_id":"{{{License}}}","customer":{"customer_id":"{{{Customer}}}","name":"Acme"},
              "edition":"pro","status":"active","pc_limit":2,"maintenance_end":"2027-01-31",
              "activations":[{"activation_id":"{{{Activation}}}","pc_name":"PC-1","first_check_in_at":"2026-01-01T00:00:00Z","last_check_in_at":"2026-02-01T00:00:00Z"}],
              "self_service_releases":{"limit":3,"used":1}}]}
            """;
        // name is the field's key with its colon, for example "license_id":. The variable start
        // finds it in the body. The variable end lands just past the closing quote of its string
        // value: the inner IndexOf finds the opening quote and the outer one finds the closing
        // quote. The slices then swap in the malformed field.
        var name = field[..(field.IndexOf(':') + 1)];
        var start = body.IndexOf(name, StringComparison.Ordinal);
        var end = body.IndexOf('"', body.IndexOf('"', start + name.Length) + 1) + 1;
        _t.Api.On("GET", "launcher/v1/licenses", 200, body[..start] + field + body[end..]);

        Assert.Equal(ApiOutcome.BadAnswer, (await Client().ListLicensesAsync(null, default)).Outcome);
    }

    [Fact]
    public async Task Activation_issues_a_licence_file_and_the_PC_limit_names_the_occupied_PCs()
    {
        var issued = $$$"""
            {"activation":{"activation_id":"{{{Activation}}}","pc_name":"TEST-PC","first_check_in_at":"2026-03-01T10:00:00Z","last_check_in_at":"2026-03-01T10:00:00Z"},
             "reused":false,"license_file":"AQIDBA==","license_file_id":"{{{File}}}","check_in_by":"2026-04-01T10:00:00Z"}
            """;
        _t.Api.On("POST", $"launcher/v1/licenses/{License}/activations", 201, issued);
        var body = new ActivationBody(new Fingerprints().Read(), "TEST-PC", "1.0.0", []);
        var key = Guid.NewGuid();

        var ok = await Client().ActivateAsync(License, body, key, null, default);
        Assert.Equal([1, 2, 3, 4], ok.Value!.LicenseFile);
        Assert.Equal(201, ok.Value.Status);
        var sent = _t.Api.Requests[0];
        // The idempotency key is sent in its hyphenated "D" form.
        Assert.Equal(key.ToString("D"), sent.Request.Headers.GetValues("Idempotency-Key").Single());
        Assert.Contains("\"mac\":null", sent.Body);
        Assert.Equal("1.0.0", sent.Request.Headers.GetValues(LauncherApiClient.VersionHeader).Single());

        // A refresh answers 200 only; the same body under 201 is not a refresh.
        _t.Api.On("POST", $"launcher/v1/activations/{Activation}/refresh", 201, issued);
        Assert.Equal(ApiOutcome.BadAnswer, (await Client().RefreshAsync(Activation, body, key, null, default)).Outcome);

        _t.Api.On("POST", $"launcher/v1/licenses/{License}/activations", 409, $$$"""
            {"status":409,"code":"pc_limit_reached","pc_limit":1,"activations":[{"activation_id":"{{{Activation}}}","pc_name":"OTHER","last_check_in_at":"2026-02-01T00:00:00Z"},{"activation_id":"bad","pc_name":"X"}]}
            """);
        // The second occupied-PC entry has the id "bad" and no last check-in, so it is dropped and
        // only OTHER is listed, while the problem itself still parses.
        var full = await Client().ActivateAsync(License, body, key, null, default);
        Assert.Equal(ProblemCode.PcLimitReached, full.Code);
        Assert.Equal(1, full.Problem!.PcLimit);
        Assert.Equal("OTHER", Assert.Single(full.Problem.Activations).PcName);
    }

    [Fact]
    public async Task Launcher_outdated_reaches_the_hook_and_the_caller()
    {
        ApiProblem? seen = null;
        _t.Api.On("GET", "launcher/v1/licenses", 426, """{"status":426,"code":"launcher_outdated","min_supported_version":"2.0.0"}""");
        var result = await Client(p => seen = p).ListLicensesAsync(null, default);
        Assert.Equal(ProblemCode.LauncherOutdated, result.Code);
        Assert.Equal("2.0.0", seen!.MinSupportedVersion);
        // A 426 launcher_outdated is a refusal from the server, not a server fault, so it does not
        // mark the server as unavailable.
        Assert.False(result.IsServerUnavailable);
    }

    [Theory]
    [InlineData("forbidden", 403, ProblemCode.Forbidden)]
    [InlineData("forbidden", 404, ProblemCode.Unknown)]       // a known code on another status
    [InlineData("made_up", 401, ProblemCode.Unknown)]         // an unknown code never falls back
    [InlineData(null, 401, ProblemCode.InvalidToken)]
    [InlineData(null, 429, ProblemCode.RateLimited)]
    [InlineData(null, 403, ProblemCode.Unknown)]
    public void Problem_codes_hold_only_on_their_own_status(string? code, int status, ProblemCode expected)
    {
        // A known code maps only on its own status. With no code, the status alone gives the
        // problem here for 401 and 429 but not for 403.
        Assert.Equal(expected, ProblemCodes.From(code, status));
    }

    [Theory]
    [InlineData(500, """{"status":500,"code":"internal_error"}""", true)]
    [InlineData(200, "not json", true)]                                         // an answer nobody can read
    [InlineData(409, """{"status":409,"code":"fingerprint_mismatch"}""", false)] // a refusal is the server's word
    public async Task Only_a_server_fault_or_an_unreadable_answer_sends_the_launcher_offline(int status, string body, bool offline)
    {
        _t.Api.On("GET", "launcher/v1/licenses", status, body);
        Assert.Equal(offline, (await Client().ListLicensesAsync(null, default)).IsServerUnavailable);
    }
}

/// <summary>Reports on the reporting thread, so a test sees every report at once.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
