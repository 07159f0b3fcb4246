using System.Globalization;

namespace Cymevo.Launcher.Session;

/// <summary>
/// What the launcher remembers about the account it is signed in as.
/// </summary>
/// <remarks>
/// There is deliberately no access-token member: an access token is short-lived, so it has no
/// business on disk, and the refresh token on disk is already a credential. The token is
/// therefore kept <c>internal</c> and out of <see cref="ToString"/>.
/// </remarks>
public sealed class SessionRecord
{
    /// <summary>The record with a refresh token and the server-confirmed identity of its subject.</summary>
    public SessionRecord(string refreshToken, string subject, string email, DateTimeOffset signedInAt)
    {
        // Arguments are stored as given. The checks for an empty token or subject are made by
        // SessionStore.Read before it builds a record.
        RefreshToken = refreshToken;
        Subject      = subject;
        Email        = email;
        SignedInAt   = signedInAt;
    }

    /// <summary>The account (Connect's <c>sub</c>) the token above is bound to.</summary>
    public string Subject { get; }

    /// <summary>
    /// The account's address, stored straight from the server.
    /// </summary>
    public string Email { get; }

    /// <summary>When this machine was signed in. Plain UTC, no signature: display and record only.</summary>
    public DateTimeOffset SignedInAt { get; }

    /// <summary>
    /// The refresh token, for the session store to protect before writing it.
    /// </summary>
    /// <remarks>
    /// Never persisted as given — <see cref="SessionStore"/> routes it through DPAPI first.
    /// </remarks>
    internal string RefreshToken { get; }

    /// <summary>
    /// The same record under a rotated refresh token, for a session that is already live.
    /// </summary>
    internal SessionRecord WithRefreshToken(string refreshToken) =>
        new(refreshToken, Subject, Email, SignedInAt);

    /// <summary>The sign-in time only. No token, ever.</summary>
    public override string ToString()
    {
        // This uses the same pattern SessionStore writes to disk. The invariant culture keeps the
        // digits and separators fixed whatever the user's locale.
        return "session signed in " +
            SignedInAt.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }
}
