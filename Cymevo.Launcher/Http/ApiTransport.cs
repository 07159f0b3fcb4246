using System.Globalization;
using System.Net.Http.Headers;
using Cymevo.Launcher.Diagnostics;

namespace Cymevo.Launcher.Http;

/// <summary>
/// The one way the launcher sends a request to its API: the bounded body read, the server's Date
/// taken for <see cref="ServerClock"/>, and up to <see cref="MaxRetries"/> retries of an answer
/// that did not come or came as a temporary refusal, waiting out Retry-After where it is given.
/// Nothing here logs a body, a header value or a URL's query.
/// </summary>
public sealed class ApiTransport
{
    /// <summary>The retries after the first attempt; the window says "retry n of 4".</summary>
    public const int MaxRetries = 4;

    /// <summary>The body cap callers get unless they name another.</summary>
    public const int DefaultMaxBodyBytes = 1024 * 1024;

    /// <summary>A Retry-After longer than this is not waited out: the answer goes back as it is.</summary>
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(60);

    /// <summary>The wait before the first retry; it doubles for each further one, with jitter.</summary>
    public static readonly TimeSpan FirstRetryWait = TimeSpan.FromSeconds(1);

    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly IRandomSource _random;
    private readonly ServerClock _clock;
    private readonly ILauncherLog _log;

    public ApiTransport(HttpClient http, TimeProvider time, IRandomSource random, ServerClock clock, ILauncherLog log)
    {
        _http = http;
        _time = time;
        _random = random;
        _clock = clock;
        _log = log;
    }

    /// <summary>The launcher's User-Agent product token.</summary>
    public static ProductInfoHeaderValue UserAgent(string launcherVersion) => new("CymeVoLauncher", launcherVersion);

    /// <summary>The handler of a real launcher: no redirects followed, no cookies kept.</summary>
    public static HttpMessageHandler CreateProductionHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// Sends the request <paramref name="request"/> builds (once per attempt, since a message is
    /// never sent twice). With <paramref name="allowRetries"/> false there is exactly one attempt.
    /// </summary>
    public async Task<TransportResult> SendAsync(Func<HttpRequestMessage> request, string operation,
        bool allowRetries, IProgress<RetryNotice>? progress, CancellationToken cancellationToken,
        int maxBodyBytes = DefaultMaxBodyBytes)
    {
        for (var retry = 0; ; retry++)
        {
            var answer = await SendOnceAsync(request, maxBodyBytes, cancellationToken).ConfigureAwait(false);
            _log.Write(answer.Status is null ? LauncherLogLevel.Warning : LauncherLogLevel.Debug, operation + ": "
                + (answer.Status?.ToString(CultureInfo.InvariantCulture) ?? "no answer, " + answer.Failure));
            if (!allowRetries || retry >= MaxRetries || !IsTemporary(answer.Status))
            {
                return answer;
            }

            var wait = answer.RetryAfter ?? Backoff(retry);
            if (wait > MaxRetryAfter)
            {
                return answer;
            }

            Array.Clear(answer.Body);
            progress?.Report(new RetryNotice(wait, retry + 1));
            _log.Write(LauncherLogLevel.Information, string.Create(CultureInfo.InvariantCulture,
                $"{operation}: retry {retry + 1} of {MaxRetries} in {wait.TotalSeconds:0.#} s"));
            await Task.Delay(wait, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>No answer, a rate limit, or a gateway or service that is down for now.</summary>
    private static bool IsTemporary(int? status) => status is null or 429 or 502 or 503 or 504;

    private TimeSpan Backoff(int retry) =>
        FirstRetryWait * Math.Pow(2, retry) * (0.5 + _random.NextUnit() / 2);

    private async Task<TransportResult> SendOnceAsync(Func<HttpRequestMessage> request, int maxBodyBytes,
        CancellationToken cancellationToken)
    {
        try
        {
            using var message = request();
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            _clock.Observe(response.Headers.Date);
            var body = await ReadBodyAsync(response.Content, maxBodyBytes, cancellationToken).ConfigureAwait(false);
            return new TransportResult((int)response.StatusCode, body, NetworkFailure.None, RetryAfter(response));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the caller's cancellation.
            return new TransportResult(null, [], NetworkFailure.Timeout, null);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            return new TransportResult(null, [], NetworkFailure.Connection, null);
        }
    }

    /// <summary>A body past the cap is not read on: it comes back empty, which no decoder accepts.</summary>
    private async Task<byte[]> ReadBodyAsync(HttpContent content, int maxBodyBytes, CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength > maxBodyBytes)
        {
            _log.Write(LauncherLogLevel.Warning, "an answer was larger than its cap and was not read");
            return [];
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBodyBytes)
            {
                Array.Clear(buffer.GetBuffer());
                _log.Write(LauncherLogLevel.Warning, "an answer was larger than its cap and was not read");
                return [];
            }

            buffer.Write(chunk, 0, read);
        }

        var bytes = buffer.ToArray();
        Array.Clear(buffer.GetBuffer());
        Array.Clear(chunk);
        return bytes;
    }

    private TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta)
        {
            return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        }

        if (header?.Date is { } date)
        {
            var wait = date - _time.GetUtcNow();
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        }

        return null;
    }
}
