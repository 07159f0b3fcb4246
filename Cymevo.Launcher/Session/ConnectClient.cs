using System.Globalization;
using System.Text.Json;
using Cymevo.Launcher.Http;

namespace Cymevo.Launcher.Session;

/// <summary>Outcome of one token-endpoint exchange.</summary>
internal readonly record struct GrantResult(GrantStatus Status, TokenSet? Tokens, string? Error, TimeSpan? RetryAfter)
{
    /// <summary>
    /// Only the status and error code are rendered, so the tokens never appear in text or logs.
    /// </summary>
    public override string ToString()
    {
        return Status + (Error is null ? "" : " " + Error);
    }
}

/// <summary>Outcome of one device-authorization request.</summary>
internal readonly record struct DeviceRequestResult(
    DeviceRequestStatus Status, DeviceCodeOffer? Offer, TimeSpan? RetryAfter, string? Error);

/// <summary>
/// OAuth 2.1 device-authorization calls against Connect. The client holds no secret; every
/// Connect request goes through the shared transport, which buffers a bounded body before
/// anything in it is trusted.
/// </summary>
internal sealed class ConnectClient
{
    /// <summary>Seeded, non-confidential, installed-application client; no secret ships at all.</summary>
    public const string ClientId = "cymevo-launcher";

    /// <summary>The scopes requested with every device authorization.</summary>
    public const string Scope = "openid offline_access email cymevo.licenses cymevo.downloads";

    public const string DeviceCodeGrant = "urn:ietf:params:oauth:grant-type:device_code";

    public ConnectClient(ApiTransport transport, TimeProvider time, Uri apiBase, bool allowLoopbackHttp)
    {
        m_transport = transport;
        m_time = time;
        m_apiBase = apiBase;
        m_allowLoopbackHttp = allowLoopbackHttp;
    }

    /// <summary>Asks Connect for a user/device code pair. The verification URI must stay on the API origin.</summary>
    public async Task<DeviceRequestResult> RequestDeviceCodeAsync(CancellationToken cancellationToken)
    {
        // The factory builds a fresh message on each call, because an HttpRequestMessage cannot be
        // sent twice.
        TransportResult answer = await m_transport.SendAsync(
            () => Form("connect/device", new Dictionary<string, string> { ["client_id"] = ClientId, ["scope"] = Scope }),
            "device-authorization", true, null, cancellationToken).ConfigureAwait(false);
        // A null status means no HTTP answer arrived at all.
        if (answer.Status is null)
        {
            return new DeviceRequestResult(DeviceRequestStatus.Unreachable, null, null, null);
        }

        if (answer.Status is 429)
        {
            return new DeviceRequestResult(DeviceRequestStatus.RateLimited, null, answer.RetryAfter, "rate_limited");
        }

        if (answer.Status is not 200)
        {
            return new DeviceRequestResult(
                DeviceRequestStatus.Failed, null, null,
                OAuthError(answer) ?? "http_" + answer.Status.Value.ToString(CultureInfo.InvariantCulture));
        }

        // The time is taken on arrival, before parsing, so the expiry counts from receipt. For
        // example, expires_in 600 gives received plus ten minutes.
        DateTimeOffset received = m_time.GetUtcNow();
        try
        {
            using JsonDocument payload = JsonDocument.Parse(answer.Body);
            JsonElement root = payload.RootElement;
            string? deviceCode = Text(root, "device_code");
            string? userCode = Text(root, "user_code");
            string? url = Text(root, "verification_uri");
            string? complete = Text(root, "verification_uri_complete");
            int? expires = Number(root, "expires_in");
            int? interval = Number(root, "interval");

            // Interval is optional, but expiry is required and must be positive. Empty strings
            // pass this check and are left to the origin checks below.
            if (deviceCode is null || userCode is null || url is null || complete is null
                || expires is null or <= 0)
            {
                return Malformed();
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? verification)
                || !Uri.TryCreate(complete, UriKind.Absolute, out Uri? verificationComplete))
            {
                return Malformed();
            }

            // Both `verification_uri` (shows the code, then opens this) and
            // `verification_uri_complete` (embeds the code) are operator-displayed and
            // browser-bound, so each must be one only the operator-selected API could have handed
            // us: the same origin this client already trusts its token responses to come from.
            if (!AddressRules.IsAllowed(verificationComplete, m_allowLoopbackHttp)
                || !AddressRules.SameOrigin(verificationComplete, m_apiBase)
                || !AddressRules.SameOrigin(verification, m_apiBase))
            {
                return new DeviceRequestResult(DeviceRequestStatus.Failed, null, null, "verification_uri_not_on_api");
            }

            // Only 1 to 60 seconds is honoured. Zero, a negative value, 120 or an absent interval
            // all fall back to five seconds.
            TimeSpan pollInterval = interval is > 0 and <= 60
                ? TimeSpan.FromSeconds(interval.Value)
                : DefaultInterval;

            return new DeviceRequestResult(
                DeviceRequestStatus.Ok,
                new DeviceCodeOffer(deviceCode, userCode, verification, verificationComplete, received.AddSeconds(expires.Value), pollInterval),
                null,
                null);
        }
        catch (JsonException)
        {
            return Malformed();
        }
    }

    /// <summary>Polls the token endpoint once. A 400 carries an OAuth error naming the wait condition.</summary>
    public Task<GrantResult> PollAsync(DeviceCodeOffer offer, CancellationToken cancellationToken)
    {
        // Retry is off for polls. Identity is required because a first sign-in must name its
        // account.
        return GrantAsync(new Dictionary<string, string>
        {
            ["grant_type"] = DeviceCodeGrant,
            ["device_code"] = offer.DeviceCode,
            ["client_id"] = ClientId,
        }, "device-poll", false, true, cancellationToken);
    }

    /// <summary>Exchanges a refresh token; a rotation this client must persist before relying on it.</summary>
    public Task<GrantResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        // Identity is not required, since refresh responses may omit the id token.
        return GrantAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = ClientId,
        }, "token-refresh", true, false, cancellationToken);
    }

    /// <summary>RFC 7009 revocation of the refresh token; access tokens then self-expire.</summary>
    /// <returns>Whether the server acknowledged revocation; a local sign-out succeeds regardless.</returns>
    public async Task<bool> RevokeAsync(string refreshToken, CancellationToken cancellationToken)
    {
        TransportResult answer = await m_transport.SendAsync(
            () => Form("connect/revoke", new Dictionary<string, string>
            {
                ["token"] = refreshToken,
                ["token_type_hint"] = "refresh_token",
                ["client_id"] = ClientId,
            }),
            "revoke", true, null, cancellationToken).ConfigureAwait(false);
        // Only a 200 counts as acknowledgement; any other answer, or none, reports false.
        return answer.Status is 200;
    }

    private async Task<GrantResult> GrantAsync(
        Dictionary<string, string> form, string operation, bool retry, bool requireIdentity,
        CancellationToken cancellationToken)
    {
        TransportResult answer = await m_transport.SendAsync(
            () => Form("connect/token", form), operation, retry, null, cancellationToken).ConfigureAwait(false);
        try
        {
            if (answer.Status is null)
            {
                return new GrantResult(GrantStatus.Unreachable, null, null, null);
            }

            if (answer.Status is 429)
            {
                return new GrantResult(GrantStatus.RateLimited, null, "rate_limited", answer.RetryAfter);
            }

            // Server errors are classified before the OAuth mapping, so no error code is read from
            // a 5xx body.
            if (answer.Status >= 500)
            {
                return new GrantResult(GrantStatus.ServerError, null, null, answer.RetryAfter);
            }

            if (answer.Status is not 200)
            {
                string? error = OAuthError(answer);
                // An unknown or unreadable code maps to Failed, and then Error may be null.
                GrantStatus status = error switch
                {
                    "authorization_pending" => GrantStatus.AuthorizationPending,
                    "slow_down" => GrantStatus.SlowDown,
                    "access_denied" => GrantStatus.AccessDenied,
                    "expired_token" => GrantStatus.ExpiredToken,
                    "invalid_grant" => GrantStatus.InvalidGrant,
                    _ => GrantStatus.Failed,
                };
                return new GrantResult(status, null, error, answer.RetryAfter);
            }

            TokenSet? tokens = ReadTokens(answer.Body, requireIdentity);
            return tokens is null
                ? new GrantResult(GrantStatus.Failed, null, "malformed_token_response", null)
                : new GrantResult(GrantStatus.Ok, tokens, null, null);
        }
        finally
        {
            // This runs on every return path. The body may hold tokens, and the needed strings
            // have already been copied out of it.
            Array.Clear(answer.Body);
        }
    }

    /// <summary>
    /// Parses the issuer's token response. The id token is read only for the account's subject
    /// and e-mail; it carries no authority. Refresh responses may omit it and then carry no identity.
    /// </summary>
    private TokenSet? ReadTokens(byte[] body, bool requireIdentity)
    {
        DateTimeOffset received = m_time.GetUtcNow();
        try
        {
            using JsonDocument payload = JsonDocument.Parse(body);
            JsonElement root = payload.RootElement;
            string? access = Text(root, "access_token");
            string? refresh = Text(root, "refresh_token");
            string? type = Text(root, "token_type");
            int? expires = Number(root, "expires_in");
            // An empty string counts as missing, the same as an absent or non-string value.
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh) || expires is null or <= 0)
            {
                return null;
            }

            if (!string.Equals(type, "Bearer", StringComparison.OrdinalIgnoreCase))
            {
                return null; // no other presentation scheme exists, so an unexpected one is malformed
            }

            string? subject = null;
            string? email = null;
            string? idToken = Text(root, "id_token");
            // An absent id token is allowed and leaves subject and email null; requireIdentity
            // then decides.
            if (idToken is not null && !IdTokenClaims.TryRead(idToken, out subject, out email))
            {
                return null; // present but unreadable is malformed by the same rule
            }

            if (requireIdentity && (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(email)))
            {
                return null; // a first sign-in must name its account to be enrollable
            }

            return new TokenSet
            {
                AccessToken = access,
                RefreshToken = refresh,
                AccessTokenExpiresAt = received.AddSeconds(expires.Value),
                Subject = subject,
                Email = email,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static HttpRequestMessage Form(string path, Dictionary<string, string> fields)
    {
        return new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new FormUrlEncodedContent(fields),
            Headers = { Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") } },
        };
    }

    private static string? OAuthError(TransportResult answer)
    {
        // Only a body whose first byte is '{' is parsed. Leading whitespace or an empty body
        // yields no code.
        if (answer.Body.Length == 0 || answer.Body[0] != (byte)'{')
        {
            return null;
        }

        try
        {
            using JsonDocument payload = JsonDocument.Parse(answer.Body);
            string? error = Text(payload.RootElement, "error");
            // A code is accepted only if it is at most 64 characters of a to z or underscore, so
            // the status mapping and Error only ever see such a token.
            return error is { Length: <= 64 } && error.All(static c => c is >= 'a' and <= 'z' or '_') ? error : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static DeviceRequestResult Malformed()
    {
        return new DeviceRequestResult(DeviceRequestStatus.Failed, null, null, "malformed_device_response");
    }

    private static string? Text(JsonElement obj, string name)
    {
        // Returns null for a non-object root, a missing member, or any non-string value, including
        // JSON null.
        return obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static int? Number(JsonElement obj, string name)
    {
        // TryGetInt32 rejects fractions and values outside int, so 600.5 or 3e9 read as absent.
        return obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out int value)
                ? value
                : null;
    }

    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);

    private readonly ApiTransport m_transport;
    private readonly TimeProvider m_time;
    private readonly Uri m_apiBase;
    private readonly bool m_allowLoopbackHttp;
}
