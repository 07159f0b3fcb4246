using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Cymevo.Launcher.Http;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Api;

// The bearer source's verdict on one token request (4.10's silent refresh).
public enum AccessTokenStatus
{
    Valid,        // the token is inside its TTL
    Renewed,      // expired or forced (401): re-read under the file lock
    NotSignedIn,  // no stored grant at all: silent refresh impossible
    SessionEnded, // the stored grant was consumed or revoked: re-sign-in only
    Unreachable,  // could not reach the refresh endpoint: still no silent refresh
    ServerError,  // a refresh answer was unusable or at 5xx fault
}

internal readonly record struct AccessTokenResult(
    AccessTokenStatus Status, string? Token)
{
    // The bearer itself never shows up in a printed result.
    public override string ToString() => Status.ToString();
}

// 5.8's Elnoro client. Every method opens with the bearer, carries the
// honesty header, and funnels its answer through the ApiTransport.
public sealed class LauncherApiClient
{
    // 4.2's header: the launcher identifies itself on every API request, on the
    // shell exactly as on the installer, with Elnoro applying 4.9's outdated rule.
    public const string VersionHeader = "CymeVo-Launcher-Version";
    public const string IdempotencyKeyHeader = "Idempotency-Key";
    public const int MaxObjectsPerUrlRequest = 500;   // 5.9: 1-500, errors 413
    /// <summary>
    /// A 1 MiB cap on an answer body, used by every call except the manifest fetch.
    /// </summary>
    private const int DefaultBodyCap = ApiTransport.DefaultMaxBodyBytes;
    /// <summary>
    /// The manifest fetch alone passes this larger cap.
    /// </summary>
    private const int ManifestCap = ReleaseAnswers.MaxManifestAnswerBytes;

    private readonly ApiTransport _transport;
    private readonly IAccessTokenSource _tokens;
    private readonly string _version;
    private readonly Action<ApiProblem>? _onOutdated;

    /// <summary>
    /// onOutdated is optional; when it is null, an outdated problem is only returned to the caller.
    /// </summary>
    internal LauncherApiClient(ApiTransport transport, IAccessTokenSource tokens,
        string launcherVersion, Action<ApiProblem>? onOutdated = null)
    {
        _transport = transport;
        _tokens = tokens;
        _version = launcherVersion;
        _onOutdated = onOutdated;
    }

    // 4.4/4.5 - GET /launcher/v1/licenses: the account's active Licences.
    public Task<ApiResult<IReadOnlyList<LicenseInfo>>> ListLicensesAsync(
        IProgress<RetryNotice>? progress, CancellationToken cancellationToken) =>
        CallAsync<IReadOnlyList<LicenseInfo>>(HttpMethod.Get,
            "launcher/v1/licenses", null, null, "list-licenses", progress,
            answer => answer.Status != 200 ? null : ApiAnswers.Licenses(answer.Body!),
            cancellationToken);

    // 4.6 - POST /launcher/v1/licenses/{id}/activations.
    public Task<ApiResult<IssuedLicense>> ActivateAsync(string licenseId,
        ActivationBody body, Guid idempotencyKey, IProgress<RetryNotice>? progress,
        CancellationToken cancellationToken)
    {
        // The id is checked as a UUID before it is spliced into the path, so it cannot add path
        // segments or a query.
        RequireId(licenseId, nameof(licenseId));
        return CallAsync<IssuedLicense>(HttpMethod.Post,
            "launcher/v1/licenses/" + licenseId + "/activations", body.ToJson(),
            idempotencyKey, "activate", progress,
            answer => answer.Status is 200 or 201
                ? ApiAnswers.Issued(answer.Body!, answer.Status!.Value, true) : null,
            cancellationToken);
    }

    // 4.7 - POST /launcher/v1/activations/{id}/refresh: 200 only.
    public Task<ApiResult<IssuedLicense>> RefreshAsync(string activationId,
        ActivationBody body, Guid idempotencyKey, IProgress<RetryNotice>? progress,
        CancellationToken cancellationToken)
    {
        RequireId(activationId, nameof(activationId));
        return CallAsync<IssuedLicense>(HttpMethod.Post,
            "launcher/v1/activations/" + activationId + "/refresh", body.ToJson(),
            idempotencyKey, "refresh", progress,
            answer => answer.Status == 200
                ? ApiAnswers.Issued(answer.Body!, 200, false) : null,
            cancellationToken);
    }

    // 4.8 - POST /launcher/v1/activations/{id}/release: an empty body is valid.
    public Task<ApiResult<ReleaseInfo>> ReleaseAsync(string activationId,
        ReleaseReason? reason, Guid idempotencyKey,
        IProgress<RetryNotice>? progress, CancellationToken cancellationToken)
    {
        RequireId(activationId, nameof(activationId));
        // A null or unlisted reason sends "{}", the empty body the release call accepts.
        var body = reason switch
        {
            ReleaseReason.Replaced => "{\"reason\":\"replaced\"}"u8.ToArray(),
            ReleaseReason.Reinstalled => "{\"reason\":\"reinstalled\"}"u8.ToArray(),
            ReleaseReason.Other => "{\"reason\":\"other\"}"u8.ToArray(),
            _ => "{}"u8.ToArray(),
        };
        return CallAsync<ReleaseInfo>(HttpMethod.Post,
            "launcher/v1/activations/" + activationId + "/release", body,
            idempotencyKey, "release", progress,
            answer => answer.Status != 200 ? null : ApiAnswers.Release(answer.Body!),
            cancellationToken);
    }

    // 5.2 - the account's installable Releases (the launcher's own channel).
    public Task<ApiResult<ReleaseList>> ListReleasesAsync(string licenseId,
        CancellationToken cancellationToken)
    {
        RequireId(licenseId, nameof(licenseId));
        // No progress reporter is passed, so retries of this call are not reported to anyone.
        return CallAsync<ReleaseList>(HttpMethod.Get,
            "launcher/v1/licenses/" + licenseId + "/releases", null, null,
            "list-releases", null,
            answer => answer.Status != 200 ? null : ReleaseAnswers.Releases(answer.Body!),
            cancellationToken);
    }

    // 5.3 - the signed manifest for one Release of one active Licence.
    public Task<ApiResult<SignedManifest>> GetManifestAsync(string releaseId,
        string licenseId, IProgress<RetryNotice>? progress, CancellationToken cancellationToken)
    {
        RequireId(releaseId, nameof(releaseId));
        RequireId(licenseId, nameof(licenseId));
        // Both ids are validated because one goes into the path and the other into the query
        // string.
        return CallAsync<SignedManifest>(HttpMethod.Get,
            "launcher/v1/releases/" + releaseId + "/manifest?license_id=" + licenseId,
            null, null, "get-manifest", progress,
            answer => answer.Status != 200 ? null : ReleaseAnswers.Manifest(answer.Body!),
            cancellationToken,
            maxBodyBytes: ManifestCap);
    }

    // 5.9 - POST download-urls for 1 to 500 contract-object names.
    public Task<ApiResult<IReadOnlyList<DownloadUrl>>> GetDownloadUrlsAsync(
        string releaseId, string licenseId, IReadOnlyList<string> objects,
        IProgress<RetryNotice>? progress, CancellationToken cancellationToken)
    {
        RequireId(releaseId, nameof(releaseId));
        RequireId(licenseId, nameof(licenseId));
        // An empty or oversized list throws here instead of reaching the server.
        if (objects.Count < 1 || objects.Count > MaxObjectsPerUrlRequest)
        {
            throw new ArgumentOutOfRangeException(nameof(objects),
                "1 to 500 objects per request (5.9).");
        }
        var body = ReleaseAnswers.UrlRequest(objects);
        // The requested names are handed to the decoder alongside the body.
        return CallAsync<IReadOnlyList<DownloadUrl>>(HttpMethod.Post,
            "launcher/v1/releases/" + releaseId + "/download-urls?license_id=" + licenseId,
            body, null, "download-urls", progress,
            answer => answer.Status != 200 ? null : ReleaseAnswers.Urls(answer.Body!, objects),
            cancellationToken);
    }

    // One call: one bearer from the source, one request assembly (with the
    // version header and an optional idempotency key), one transport send, and
    // the single 4.10 silent refresh on a 401, answered as SessionEnded on a
    // second 401.
    private async Task<ApiResult<T>> CallAsync<T>(HttpMethod method, string path,
        byte[]? body, Guid? idempotencyKey, string operation,
        IProgress<RetryNotice>? progress, Func<TransportResult, T?> success,
        CancellationToken cancellationToken, int maxBodyBytes = DefaultBodyCap)
        where T : class
    {
        // There are at most two passes: the first uses the current bearer, and the second runs
        // only after a 401, with a forced refresh.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The value attempt > 0 is the forceRefresh flag, so only the replay demands a freshly
            // read token.
            var token = await _tokens.GetAsync(attempt > 0, cancellationToken)
                .ConfigureAwait(false);
            switch (token.Status)
            {
                case AccessTokenStatus.NotSignedIn:
                case AccessTokenStatus.SessionEnded:
                    // Nothing was sent: there is no action to be idempotent for.
                    return ApiResult<T>.Ended();
                case AccessTokenStatus.Unreachable:
                    return ApiResult<T>.NoAnswer(NetworkFailure.Connection);
                case AccessTokenStatus.ServerError:
                    // A token answer Elnoro served badly: 5.8's server-at-fault shell.
                    return ApiResult<T>.Bad();
            }
            // Only Valid and Renewed reach this point, since every other status returned above, so
            // Token is set. A factory builds the request because HttpClient refuses to send one
            // HttpRequestMessage twice, so any resend needs a new one. Each build reuses the same
            // body bytes and idempotency key, so the replay after a refresh carries the same key.
            var answer = await _transport.SendAsync(
                () => Request(method, path, token.Token!, body, idempotencyKey),
                operation, true, progress, cancellationToken, maxBodyBytes)
                .ConfigureAwait(false);
            try
            {
                // A null status means no answer arrived at all, and the failure kind says why.
                if (answer.Status is null)
                {
                    return ApiResult<T>.NoAnswer(answer.Failure);
                }
                if (answer.Status == 401)
                {
                    // 4.10: one refresh and one replay, then a ended session.
                    if (attempt == 0)
                    {
                        // Continue still runs the finally block, so the first answer's body is
                        // wiped before the replay.
                        continue;
                    }
                    // This marks the source so that later calls return SessionEnded with no
                    // network attempt until a fresh sign-in.
                    _tokens.EndSession();
                    return ApiResult<T>.Ended();
                }
                if (answer.IsSuccess)
                {
                    // A success status that the decoder rejects becomes BadAnswer rather than Ok.
                    // That includes a status the lambda does not accept, such as 201 on refresh.
                    var parsed = success(answer);
                    return parsed is null ? ApiResult<T>.Bad() : ApiResult<T>.Ok(parsed);
                }
                var problem = ApiProblem.From(answer);
                // The outdated hook fires as a side effect, and the problem is still returned to
                // the caller.
                if (problem.Code == ProblemCode.LauncherOutdated)
                {
                    _onOutdated?.Invoke(problem);
                }
                return ApiResult<T>.From(problem);
            }
            finally
            {
                // The answer's raw bytes are only ever read by the decoders: wipe
                // them once the decode (and any problem's copy) is done with them.
                Array.Clear(answer.Body!);
            }
        }
        return ApiResult<T>.Ended();
    }

    private HttpRequestMessage Request(HttpMethod method, string path,
        string accessToken, byte[]? body, Guid? idempotencyKey)
    {
        var message = new HttpRequestMessage(method, path);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        message.Headers.TryAddWithoutValidation(VersionHeader, _version);
        // Both media types are offered because refusals arrive as problem+json.
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
            "application/problem+json"));
        if (idempotencyKey is { } key)
        {
            // The "D" format gives the hyphenated 36-character lowercase form.
            message.Headers.TryAddWithoutValidation(IdempotencyKeyHeader,
                key.ToString("D"));
        }
        if (body is not null)
        {
            message.Content = new ByteArrayContent(body);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        return message;
    }

    private static void RequireId(string? id, string name)
    {
        if (!PayloadGrammar.IsUuid(id))
        {
            throw new ArgumentException("Not a lowercase UUIDv7.", name);
        }
    }
}
