using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text.Json;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Http;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>The server calls the launcher makes itself (<c>app-update.md</c> §14).</summary>
/// <remarks>The sibling of <see cref="LauncherApiClient"/> for the launcher's own binaries. The server
/// knows exactly two release kinds and one channel — which one is asked is never a parameter here. One client,
/// many calls, so the release id fetched last is safe to download right after (product-memory.md §4).</remarks>
internal sealed class SelfUpdateClient
{
    private readonly ApiTransport transport;
    private readonly string launcherVersion;

    /// <summary>The path of the signed launcher release — the version and the manifest, nothing else.</summary>
    public const string LatestPath = "launcher/v1/launcher/latest";

    public SelfUpdateClient(ApiTransport transport, string launcherVersion)
    {
        this.transport = transport;
        this.launcherVersion = launcherVersion;
    }

    /// <summary>The version and the manifest, nothing downloaded yet (<c>app-update.md</c> §14).</summary>
    public Task<ApiResult<LatestLauncher>> LatestAsync(CancellationToken cancellationToken) =>
        CallAsync(HttpMethod.Get, LatestPath, body: null, operation: "launcher-latest",
            answer => answer.Status == 200 ? Latest(answer.Body) : null,
            cancellationToken, ReleaseAnswers.MaxManifestAnswerBytes);

    /// <summary>Links to the objects of a launcher release — at most 500 per request, chunked by the caller (5.9).</summary>
    /// <remarks>Fetched last: its release id is allowed to ride the download for the rest of that update's
    /// files (<c>product-memory.md</c> §4).</remarks>
    public Task<ApiResult<IReadOnlyList<DownloadUrl>>> GetDownloadUrlsAsync(
        string releaseId,
        IReadOnlyList<string> objects,
        CancellationToken cancellationToken)
    {
        if (!Licensing.PayloadGrammar.IsUuid(releaseId)) throw new ArgumentException("Not a lowercase UUIDv7.", nameof(releaseId));
        if (objects.Count is < 1 or > LauncherApiClient.MaxObjectsPerUrlRequest) throw new ArgumentOutOfRangeException(nameof(objects), "1 to 500 objects per request (5.9).");

        return CallAsync(HttpMethod.Post, $"launcher/v1/launcher/{releaseId}/download-urls",
            ReleaseAnswers.UrlRequest(objects), operation: "launcher-download-urls",
            answer => answer.Status == 200 ? ReleaseAnswers.Urls(answer.Body, objects) : null,
            cancellationToken, ApiTransport.DefaultMaxBodyBytes);
    }

    /// <summary><c>release.json</c> exactly (<c>app-update.md</c> §14) — strict top level, lenient member list.</summary>
    internal static LatestLauncher? Latest(byte[]? body)
    {
        try
        {
            using var document = JsonDocument.Parse(body ?? [], default);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !Json.TryId(root, "release_id", out var releaseId)) return null;
            var version = Json.String(root, "version");
            var manifest = ReleaseAnswers.Manifest(root);
            if (version is null || manifest is null) return null;

            return new LatestLauncher
            {
                ReleaseId = releaseId,
                Version = version,
                MinSupportedVersion = Json.String(root, "min_supported_version"),
                Signed = manifest,
            };
        }
        catch (JsonException) { return null; }
    }

    // ------------------------------------------------------------- the transport call

    private async Task<ApiResult<T>> CallAsync<T>(
        HttpMethod method, string path, byte[]? body, string operation,
        Func<TransportResult, T?> parse, CancellationToken cancellationToken, int maxBodyBytes)
        where T : class
    {
        var answer = await transport.SendAsync(
                () => Request(method, path, body), operation, allowRetries: true, null,
                cancellationToken, maxBodyBytes)
            .ConfigureAwait(false);

        try
        {
            if (answer.Status is null) return ApiResult<T>.NoAnswer(answer.Failure);
            if (answer.IsSuccess)
            {
                var value = parse(answer);
                return value is null ? ApiResult<T>.Bad() : ApiResult<T>.Ok(value);
            }
            return ApiResult<T>.From(ApiProblem.From(answer));
        }
        finally { Array.Clear(answer.Body); }
    }

    /// <summary>One attempt's bytes — built per attempt, the body too (5.8.1).</summary>
    private HttpRequestMessage Request(HttpMethod method, string path, byte[]? body)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.TryAddWithoutValidation(LauncherApiClient.VersionHeader, launcherVersion);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/problem+json"));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        return request;
    }
}
