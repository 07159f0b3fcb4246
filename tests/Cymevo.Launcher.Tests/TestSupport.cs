/*
 * Gives the launcher tests fake edges and a TestLauncher that wires them into one
 * LauncherEnvironment. FakeApi takes the HTTP handler's place: it answers from routes the test
 * registers and records each request with its body. The other fakes return fixed or settable
 * answers. TestLauncher owns a temporary folder tree and a fake clock. Environment builds an
 * environment whose session and license folders live under that tree, and Run steps the clock
 * forward so that waits tied to it can finish. Disposing TestLauncher deletes the whole tree.
 */
using System.Net;
using System.Text;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Startup;
using Cymevo.Licensing;
using Cymevo.Updater;
using Microsoft.Extensions.Time.Testing;

namespace Cymevo.Launcher.Tests;

/// <summary>An HTTP handler that answers from the test's own routes and records what was asked.</summary>
internal sealed class FakeApi : HttpMessageHandler
{
    /// <summary>
    /// Routes are kept in the order they were registered. SendAsync picks the last match, so a
    /// later On for the same method and prefix overrides an earlier one.
    /// </summary>
    private readonly List<(string Method, string Path, Func<HttpRequestMessage, string, HttpResponseMessage> Answer)> _routes = [];

    /// <summary>
    /// Holds each request with its body as it was read before routing; SendAsync adds to it under a
    /// lock on this list.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    /// <summary>
    /// Requests to this host are routed by their relative path and query; requests to any other
    /// host are routed by their full absolute URI.
    /// </summary>
    public static readonly Uri Base = new("https://api.test/");

    /// <summary>Routes match on method and the start of the path and query.</summary>
    public FakeApi On(string method, string path, Func<HttpRequestMessage, string, HttpResponseMessage> answer)
    {
        _routes.Add((method, path, answer));
        return this;
    }

    /// <summary>
    /// Builds a fresh response for each call through Json, so every request gets its own response
    /// object.
    /// </summary>
    public FakeApi On(string method, string path, int status, string json) =>
        On(method, path, (_, _) => Json(status, json));

    /// <summary>
    /// Counts recorded requests whose path and query begin with "/" plus the given path, so
    /// Count("v1/x") also counts "v1/x?y=1" and "v1/xyz".
    /// </summary>
    public int Count(string path) => Requests.Count(r => r.Request.RequestUri!.PathAndQuery.StartsWith("/" + path, StringComparison.Ordinal));

    /// <summary>
    /// Status codes of 400 and above get the problem+json media type and the rest get plain JSON.
    /// The cast accepts any int, including codes that HttpStatusCode has no name for.
    /// </summary>
    public static HttpResponseMessage Json(int status, string json) => new((HttpStatusCode)status)
    {
        Content = new StringContent(json, Encoding.UTF8, status >= 400 ? "application/problem+json" : "application/json"),
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before routing so that answers and Requests can both inspect it; a
        // request with no content records an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add((request, body));
        // For the base host the leading slash is trimmed, so routes are registered without it:
        // "/v1/me?x" is matched as "v1/me?x". For other hosts a route must start with the scheme.
        var path = request.RequestUri!.IsAbsoluteUri && request.RequestUri.Host == Base.Host
            ? request.RequestUri.PathAndQuery.TrimStart('/') : request.RequestUri.AbsoluteUri;
        // The method is compared as an exact, case-sensitive string. When nothing matches,
        // LastOrDefault on a tuple list gives a default tuple whose Answer is null, and the next
        // line turns that into an HttpRequestException.
        var route = _routes.LastOrDefault(r => r.Method == request.Method.Method && path.StartsWith(r.Path, StringComparison.Ordinal));
        if (route.Answer is null) throw new HttpRequestException("no route for " + path);
        var response = route.Answer(request, body);
        // Fills in RequestMessage, so code that reads the response's RequestMessage sees the
        // request that was sent.
        response.RequestMessage = request;
        return response;
    }
}

/// <summary>A token source that hands out a fixed bearer, a fresh one when forced, or always the one given.</summary>
internal sealed class Tokens(string? bearer = null) : IAccessTokenSource
{
    /// <summary>
    /// Counts forced refreshes. Without a fixed bearer, each forced call names a new token from
    /// this count: the first forced call gives "token-1", and unforced calls made before any force
    /// give "token-0".
    /// </summary>
    public int Forced { get; private set; }
    public bool Ended { get; private set; }

    /// <summary>
    /// After EndSession, every call reports SessionEnded with no token, and Forced stops counting.
    /// </summary>
    public Task<AccessTokenResult> GetAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        if (Ended) return Task.FromResult(new AccessTokenResult(AccessTokenStatus.SessionEnded, null));
        if (forceRefresh) Forced++;
        return Task.FromResult(new AccessTokenResult(forceRefresh ? AccessTokenStatus.Renewed : AccessTokenStatus.Valid, bearer ?? "token-" + Forced));
    }

    public void EndSession() => Ended = true;
}

/// <summary>
/// Creates a uniquely named folder under the system temp path and deletes it recursively on
/// Dispose.
/// </summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so Path is already set when the
    /// folder is created.
    /// </summary>
    public TempDir() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cymevo-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Creates the subfolder if it is missing and returns its full path; calling it twice with the
    /// same name returns the same folder.
    /// </summary>
    public string Sub(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;

    public void Dispose()
    {
        // Only IOException is swallowed, so a folder that is still in use stays behind instead of
        // failing the test; other exceptions, such as UnauthorizedAccessException, still
        // propagate.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

internal sealed class ListLog : ILauncherLog
{
    public List<string> Lines { get; } = [];
    /// <summary>
    /// Each line is the level's enum name, a space, then the message. The lock keeps lines written
    /// from several threads from being lost.
    /// </summary>
    public void Write(LauncherLogLevel level, string message) { lock (Lines) Lines.Add(level + " " + message); }
}

internal sealed class FixedRandom : IRandomSource
{
    /// <summary>
    /// Returns 0 every time, so any value scaled by it always takes its lowest end.
    /// </summary>
    public double NextUnit() => 0;
}

internal sealed class Fingerprints : IFingerprintSource
{
    /// <summary>
    /// Gives the same fingerprint on every read, so anything built from it is the same on every
    /// run.
    /// </summary>
    public Fingerprint Read() => new(1, "4c4c4544-0000-1000-8000-000000000001", "1234abcd", "cpu", "board", null);
}

internal sealed class Scanner(InstallScan scan) : IInstallScanner
{
    /// <summary>
    /// Returns the scan it was constructed with on every call.
    /// </summary>
    public InstallScan Scan() => scan;
}

/// <summary>
/// Tests set these two answers to choose what the code under test sees about the helper mutex and
/// the journal.
/// </summary>
internal sealed class HelperState : IUpdateHelperState
{
    public bool Held { get; set; }
    public bool Journal { get; set; }
    public bool IsMutexHeld() => Held;
    public bool HasJournal() => Journal;
}

/// <summary>
/// One instance serves as both helper runner and hand-over, so a test can read applied jobs and
/// hand-over arguments from one place. Apply and HandOver set the outcomes it returns.
/// </summary>
internal sealed class Runner : IUpdateHelperRunner, IHelperHandOver
{
    public HelperRun Apply { get; set; } = new(HelperRunOutcome.Exited, 0);
    public List<string> Jobs { get; } = [];
    public List<string> HandedOver { get; } = [];
    public HandOverStart HandOver { get; set; } = HandOverStart.Started;

    /// <summary>
    /// Recovery always reports Recovered with 0.
    /// </summary>
    public Task<RecoveryRun> RecoverAsync(CancellationToken cancellationToken) => Task.FromResult(new RecoveryRun(RecoveryRunOutcome.Recovered, 0));

    public Task<HelperRun> ApplyAsync(string jobPath, int launcherPid)
    {
        // Reads the job file's text at call time, so the file must exist then; the recorded text
        // outlives any later deletion of the job.
        Jobs.Add(File.ReadAllText(jobPath));
        return Task.FromResult(Apply);
    }

    public HandOverStart StartWithoutWaiting(string helperPath, string arguments)
    {
        // Records only the argument string; the helper path is not kept.
        HandedOver.Add(arguments);
        return HandOver;
    }
}

internal sealed class NoProcesses : IRunningInstallationCheck
{
    /// <summary>
    /// Finds no processes under any folder, so every installation looks idle.
    /// </summary>
    public IReadOnlyList<RunningProcess> FindProcessesUnder(string installDirectory) => [];
}

internal sealed class Starter : ICymeVoProcessStarter
{
    /// <summary>
    /// Returns null for every start, whatever install or license is given.
    /// </summary>
    public IRunningCymeVo? Start(InstalledCymeVo install, string licenseId) => null;
}

/// <summary>The launcher as the tests build it: temporary folders, the routes given, fakes at the edges.</summary>
internal sealed class TestLauncher : IDisposable
{
    public TempDir Dir { get; } = new();
    public FakeApi Api { get; } = new();
    /// <summary>
    /// The clock starts at a fixed moment, so results that depend on time repeat from run to run.
    /// </summary>
    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero));
    public ListLog Log { get; } = new();
    public HelperState Helper { get; } = new();
    public Runner Runner { get; } = new();
    public InstallLocations Locations { get; }

    public TestLauncher()
    {
        // Both folders are created under Dir, so Dispose removes them along with everything else.
        Locations = new InstallLocations(Dir.Sub("CymeVo"), Dir.Sub("Launcher"));
    }

    /// <summary>
    /// Every call builds a new environment around this launcher's Api, clock, log, helper and
    /// runner. Sub reuses existing folders, so session and license files persist between
    /// environments built by one TestLauncher. The single trust argument serves as both license and
    /// release trust. Without it, both get an empty key set with the flag false. FreeSpace reports
    /// null for every path.
    /// </summary>
    public LauncherEnvironment Environment(KeyTrust? trust = null, InstallScan? installs = null) => new()
    {
        Options = new LauncherOptions
        {
            NormalisedApiBase = FakeApi.Base,
            LauncherVersion = "1.0.0",
            SupportUrl = new Uri("https://support.test/"),
            AccountUrl = new Uri("https://account.test/"),
        },
        Handler = Api,
        SessionFolder = Dir.Sub("session"),
        LicenseFolder = Dir.Sub("licenses"),
        Fingerprint = new Fingerprints(),
        MachineName = "TEST-PC",
        LicenseTrust = trust ?? new KeyTrust(new TrustedKeySet([]), false),
        ReleaseTrust = trust ?? new KeyTrust(new TrustedKeySet([]), false),
        Locations = Locations,
        Installs = new Scanner(installs ?? InstallScan.Empty),
        Helper = Helper,
        HelperRunner = Runner,
        HandOver = Runner,
        Starter = new Starter(),
        Time = Time,
        Random = new FixedRandom(),
        Log = Log,
        RunningCheck = new NoProcesses(),
        SessionLockName = "cymevo-test-" + Guid.NewGuid().ToString("N"),
        FreeSpace = _ => null,
    };

    /// <summary>Advances the fake clock in steps until the task is done.</summary>
    public async Task<T> Run<T>(Task<T> task, TimeSpan step)
    {
        // Polls at most 10,000 times. Each pass yields 5 real milliseconds so continuations can
        // run, then advances the fake clock by step; with a one-second step that allows 10,000
        // simulated seconds.
        for (var i = 0; i < 10_000 && !task.IsCompleted; i++)
        {
            await Task.Delay(5);
            Time.Advance(step);
        }
        // The task is awaited either way. If it is still pending after the loop it is waited on in
        // real time, and any exception it holds surfaces here.
        return await task;
    }

    public void Dispose() => Dir.Dispose();
}
