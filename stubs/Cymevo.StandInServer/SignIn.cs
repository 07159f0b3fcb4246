// Part of the stand-in server (see Program.cs). Stands in for the maker's sign-in service, which
// can't be had here: OAuth device authorization (RFC 8628) for the launcher's public client, as
// Cymevo.Launcher/Session/ConnectClient.cs calls it. Opening the verification address approves the code for
// an account of the data file (the first, or the one named by ?account=<email>; ?deny=1 denies
// it); until then the token endpoint answers authorization_pending. Access and refresh tokens
// rotate on every refresh and a revoked or used refresh token is refused. The id token carries
// sub and email and is unsigned (alg none): the launcher reads those two claims and trusts nothing
// else in it (Cymevo.Launcher/Session/IdTokenClaims.cs).
using System.Buffers.Text;
using System.Net;
using System.Text.Json;

namespace Cymevo.StandInServer;

internal sealed class SignIn(AccountData data, TimeProvider time)
{
    private const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";
    private const int CodeSeconds = 600;
    private const int IntervalSeconds = 5;
    private const int AccessSeconds = 900;

    private sealed class DeviceCode(string userCode, DateTimeOffset expiresAt)
    {
        public string UserCode { get; } = userCode;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public Account? Approved { get; set; }
        public bool Denied { get; set; }
    }

    private sealed record Grant(Account Account, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);

    private readonly Lock _gate = new();
    private readonly Dictionary<string, DeviceCode> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Grant> _byAccess = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Grant> _byRefresh = new(StringComparer.Ordinal);

    public void Map(WebApplication app)
    {
        app.MapPost("connect/device", Device);
        app.MapGet("connect/verify", Verify);
        app.MapPost("connect/token", Token);
        app.MapPost("connect/revoke", Revoke);
    }

    /// <summary>The account whose unexpired access token the request carries, or null.</summary>
    public Account? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        lock (_gate)
        {
            return _byAccess.TryGetValue(header[7..].Trim(), out var grant) && grant.ExpiresAt > time.GetUtcNow()
                ? grant.Account
                : null;
        }
    }

    private IResult Device(HttpRequest request)
    {
        // The verification address is on the origin the launcher called, as its client demands.
        var verify = $"{request.Scheme}://{request.Host}/connect/verify";
        var userCode = string.Create(9, Random.Shared, static (span, random) =>
        {
            for (var i = 0; i < span.Length; i++)
            {
                span[i] = i == 4 ? '-' : "BCDFGHJKLMNPQRSTVWXZ"[random.Next(20)];
            }
        });
        var deviceCode = Wire.Token();
        lock (_gate)
        {
            _codes[deviceCode] = new DeviceCode(userCode, time.GetUtcNow().AddSeconds(CodeSeconds));
        }

        return Wire.Json(new
        {
            DeviceCode = deviceCode,
            UserCode = userCode,
            VerificationUri = verify,
            VerificationUriComplete = verify + "?user_code=" + userCode,
            ExpiresIn = CodeSeconds,
            Interval = IntervalSeconds,
        });
    }

    private IResult Verify(HttpRequest request)
    {
        string? userCode = request.Query["user_code"];
        if (string.IsNullOrWhiteSpace(userCode))
        {
            var accounts = string.Concat(data.Accounts.Select(a => $"<option>{WebUtility.HtmlEncode(a.Email)}</option>"));
            return Page("<form>Code <input name=user_code> Account <select name=account>" + accounts
                + "</select> <button>Approve</button> <button name=deny value=1>Deny</button></form>");
        }

        lock (_gate)
        {
            var code = _codes.Values.FirstOrDefault(c => string.Equals(c.UserCode, userCode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (code is null || time.GetUtcNow() >= code.ExpiresAt || code.Approved is not null || code.Denied)
            {
                return Page("This code is unknown, used or expired.", 400);
            }

            if (request.Query.ContainsKey("deny"))
            {
                code.Denied = true;
                return Page("Sign-in denied. You can close this page.");
            }

            string? email = request.Query["account"];
            var account = data.Accounts.FirstOrDefault(a => a.Email == email) ?? data.Accounts[0];
            code.Approved = account;
            return Page("Signed in as " + WebUtility.HtmlEncode(account.Email) + ". Return to the launcher.");
        }
    }

    private async Task<IResult> Token(HttpRequest request)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        lock (_gate)
        {
            switch (form["grant_type"].ToString())
            {
                case DeviceGrant:
                    if (!_codes.TryGetValue(form["device_code"].ToString(), out var code))
                    {
                        return Error("invalid_grant");
                    }

                    if (time.GetUtcNow() >= code.ExpiresAt)
                    {
                        return Error("expired_token");
                    }

                    if (code.Denied || code.Approved is null)
                    {
                        return Error(code.Denied ? "access_denied" : "authorization_pending");
                    }

                    // A device code gives one grant.
                    _codes.Remove(form["device_code"].ToString());
                    return Issue(code.Approved, withIdentity: true);

                case "refresh_token":
                    // Rotation: the old refresh token and its access token end here.
                    if (!_byRefresh.Remove(form["refresh_token"].ToString(), out var old))
                    {
                        return Error("invalid_grant");
                    }

                    _byAccess.Remove(old.AccessToken);
                    return Issue(old.Account, withIdentity: false);

                default:
                    return Error("unsupported_grant_type");
            }
        }
    }

    /// <summary>RFC 7009: the grant the token belongs to ends; an unknown token is answered alike.</summary>
    private async Task<IResult> Revoke(HttpRequest request)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        var token = form["token"].ToString();
        lock (_gate)
        {
            if (_byRefresh.Remove(token, out var grant) || _byAccess.Remove(token, out grant))
            {
                _byAccess.Remove(grant.AccessToken);
                _byRefresh.Remove(grant.RefreshToken);
            }
        }

        return Results.Ok();
    }

    private IResult Issue(Account account, bool withIdentity)
    {
        var now = time.GetUtcNow();
        var grant = new Grant(account, Wire.Token(), Wire.Token(), now.AddSeconds(AccessSeconds));
        _byAccess[grant.AccessToken] = grant;
        _byRefresh[grant.RefreshToken] = grant;
        return Wire.Json(new
        {
            AccessToken = grant.AccessToken,
            TokenType = "Bearer",
            ExpiresIn = AccessSeconds,
            RefreshToken = grant.RefreshToken,
            IdToken = withIdentity ? IdToken(account, now) : null,
        });
    }

    private static string IdToken(Account account, DateTimeOffset now)
    {
        var claims = new { Sub = account.Sub, Email = account.Email, Aud = "cymevo-launcher", Iat = now.ToUnixTimeSeconds(), Exp = now.ToUnixTimeSeconds() + AccessSeconds };
        return Base64Url.EncodeToString("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8) + "."
            + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, Wire.Options)) + ".";
    }

    private static IResult Error(string code) => Wire.Json(new { Error = code }, 400);

    private static IResult Page(string body, int status = 200) =>
        Results.Content("<!doctype html><title>Stand-in sign-in</title><body>" + body + "</body>", "text/html", null, status);
}
