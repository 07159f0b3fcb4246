using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Platform;

namespace Cymevo.Launcher.Session;

/// <summary>What ending the session did.</summary>
/// <param name="RevokedOnServer">
/// <c>true</c> after an online sign-out: the refresh token is dead on the server, so a copy of it is
/// useless. <c>false</c> after an offline sign-out: the launcher could not reach the server, so the
/// refresh token is only gone from this PC and stays live until it expires. Tell licensees that.
/// </param>
public sealed record SignOutResult(bool RevokedOnServer);

/// <summary>
/// The signed-in account. Holds one grant and turns it into access tokens on demand.
/// </summary>
/// <remarks>
/// <para>
/// One grant, however many launchers: the grant is read from <see cref="SessionStore"/> under the
/// session lock before every refresh, and a refreshed grant replaces it under the same lock. So a
/// second launcher that was waiting picks up the first one's new grant instead of presenting the old
/// one, which the rotation rule (5 B.3) would turn into a forced sign-out.
/// </para>
/// <para>
/// In memory: the access token, its expiry, and a grant that could not be written out but is still
/// live. Those are written nowhere. On disk: only the final grant of a successful refresh or sign-in,
/// whole or not at all. An old refresh token is never written back over a new one.
/// </para>
/// <para>
/// <b>Reading the file does not need the lock:</b> the file is one grant, and a read never sees a
/// half-written file. Only refreshes and sign-outs, the operations that write the grant, are serialised.
/// </para>
/// <para>
/// It touches no license file: it is an <see cref="IAccessTokenSource"/>, and what a refresh means to
/// the license API is that service's business.
/// </para>
/// </remarks>
public sealed class AccountSession : IAccessTokenSource
{
  /// <summary>
  /// The named lock every launcher and updater uses for the one session file: <c>Local\</c>, so it is
  /// per Windows session and leaves nothing behind. Other sessions have their own session file under
  /// their own profile, so within one Windows session the name is unambiguous.
  /// </summary>
  public const string ProductionLockName = @"Local\valtelor.CymeVo.Launcher.SessionRefresh";

  /// <summary>How long an access token may still live to be handed out as is. Covers clock skew and request time.</summary>
  public static readonly TimeSpan RefreshAhead = TimeSpan.FromSeconds(60);

  /// <summary>How long to wait for another launcher's refresh while holding the lock. Longer than any request can take.</summary>
  private static readonly TimeSpan LockWait = TimeSpan.FromMinutes(3);

  private readonly ConnectClient _connect;
  private readonly SessionStore _store;
  private readonly TimeProvider _time;
  private readonly ILauncherLog _log;
  private readonly string _lockName;

  // Under _gate only: this launcher's current grant and access token.
  private SessionRecord _record;
  private string _accessToken;
  private DateTimeOffset _accessExpiresAt;

  // Live only. A refresh the server gave a new refresh token for, kept because the session file could
  // not be written: the old token is dead once used, so the new one is the only living grant. Never
  // written anywhere. Load drops it.
  private SessionRecord _unsaved;

  private readonly SemaphoreSlim _gate = new(1, 1);

  /// <param name="time">The launcher's time source. Must be the one the lifetime math uses.</param>
  /// <param name="log">Receives outcome lines. Records facts, never the grant.</param>
  internal AccountSession(ConnectClient connect, SessionStore store, TimeProvider time, ILauncherLog log, string lockName)
  {
    _connect = connect;
    _store = store;
    _time = time;
    _log = log;
    _lockName = lockName;
  }

  /// <summary>The grant behind this launcher's current access token, <c>null</c> when not signed in.</summary>
  public SessionRecord Current => _record;

  /// <summary>
  /// Picks up whatever grant the session file holds now: at startup, and for any process other than
  /// the one that signed in. No lock: the file holds exactly one grant and is never half-written.
  /// Returns true when there is a grant; false when there is none (signed out, or the file is
  /// unreadable).
  /// </summary>
  public bool Load()
  {
    // Taken without _gate or the session lock; an unreadable file reads as no grant.
    _record = _store.Read();
    _accessToken = null;
    // A rotated grant held only in memory is dropped, so the next refresh presents the file's
    // grant.
    _unsaved = null;
    return _record is not null;
  }

  /// <inheritdoc/>
  async Task<AccessTokenResult> IAccessTokenSource.GetAsync(bool forceRefresh, CancellationToken cancellationToken)
  {
    // _gate serialises callers in this process; the named lock taken inside serialises launchers.
    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      if (_record is null)
      {
        return new AccessTokenResult(AccessTokenStatus.NotSignedIn, null);
      }

      // The access token this launcher holds is handed out only while it still has more than
      // RefreshAhead to live; otherwise, or when the caller asks for it, the grant rotates.
      if (!forceRefresh && _accessToken is not null && _accessExpiresAt - _time.GetUtcNow() > RefreshAhead)
      {
        return new AccessTokenResult(AccessTokenStatus.Valid, _accessToken);
      }

      return await RefreshLockedAsync(cancellationToken).ConfigureAwait(false);
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <inheritdoc/>
  void IAccessTokenSource.EndSession() => End("a fresh access token was refused");

  /// <summary>
  /// Takes over a fresh grant (sign-in): the session file is that grant, whole or not at all. The
  /// access token it came with is used at once; after that the grant rotates with every refresh
  /// exactly as one obtained by refreshing.
  /// </summary>
  internal async Task<bool> AdoptAsync(TokenSet tokens, CancellationToken cancellationToken)
  {
    // Only a fresh grant carries Subject and Email; a refreshed token set is refused here.
    if (tokens.Subject is null || tokens.Email is null)
    {
      return false;
    }

    var record = new SessionRecord(tokens.RefreshToken, tokens.Subject, tokens.Email, _time.GetUtcNow());

    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      await using var held = await CrossProcessLock.AcquireAsync(_lockName, LockWait).ConfigureAwait(false);
      // held is null when another launcher kept the lock past LockWait. Nothing changes in memory
      // on either failure.
      if (held is null || !_store.Write(record))
      {
        // Never proceed with a grant that is not on disk: a live token nothing holds would be forced
        // out the next time any process rotated.
        _log.Write(LauncherLogLevel.Error, "sign-in: the session file could not be written");
        return false;
      }

      _record = record;
      _unsaved = null;
      _accessToken = tokens.AccessToken;
      _accessExpiresAt = tokens.AccessTokenExpiresAt;
      _log.Write(LauncherLogLevel.Information, "sign-in: session stored");
      return true;
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>
  /// Ends the session: first the server, then this PC. Revoke with the grant's own refresh token as
  /// the credential, and only afterwards delete the file.
  /// </summary>
  public async Task<SignOutResult> SignOutAsync(CancellationToken cancellationToken)
  {
    await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      // held is not checked: sign-out goes ahead even when the lock was not obtained within
      // LockWait.
      await using var held = await CrossProcessLock.AcquireAsync(_lockName, LockWait).ConfigureAwait(false);

      // Prefer the file's grant and fall back to this launcher's in-memory one, so the revocation is
      // attempted even when the session file is missing or unreadable.
      var grant = _unsaved ?? _store.Read() ?? _record;
      // No grant anywhere means no revoke call, and the result reads as not revoked.
      var revoked = grant is not null && await _connect.RevokeAsync(grant.RefreshToken, cancellationToken).ConfigureAwait(false);
      // The file is deleted whatever the revoke returned: the local sign-out never depends on the
      // server.
      _store.Delete();
      Clear();
      _log.Write(LauncherLogLevel.Information, "sign-out: session deleted, revoked on server=" + (revoked ? "yes" : "no"));
      return new SignOutResult(revoked);
    }
    finally
    {
      _gate.Release();
    }
  }

  private async Task<AccessTokenResult> RefreshLockedAsync(CancellationToken cancellationToken)
  {
    // Runs with _gate already held by GetAsync.
    await using var held = await CrossProcessLock.AcquireAsync(_lockName, LockWait).ConfigureAwait(false);
    if (held is null)
    {
      _log.Write(LauncherLogLevel.Warning, "token refresh: another launcher kept the session lock");
      return new AccessTokenResult(AccessTokenStatus.ServerError, null);
    }

    // Another launcher may have rotated while this one waited: present that grant, not this one's old
    // copy, and adopt whatever it returns.
    var current = _unsaved ?? _store.Read();
    // No file and no unsaved grant means another process signed out or ended the session; the
    // server is not contacted.
    if (current is null)
    {
      Clear();
      return new AccessTokenResult(AccessTokenStatus.SessionEnded, null);
    }

    var outcome = await _connect.RefreshAsync(current.RefreshToken, cancellationToken).ConfigureAwait(false);
    switch (outcome.Status)
    {
      case GrantStatus.Ok:
        // Ok always carries tokens. Subject and email come from the stored grant, since a
        // refreshed token set has them null.
        var grant = current.WithRefreshToken(outcome.Tokens!.RefreshToken);
        if (!_store.Write(grant))
        {
          // The server issued a new refresh token and the old one is already dead: the rotated token
          // is the account's only living grant, so the running launcher keeps it for the next refresh.
          _unsaved = grant;
          _record = grant;
          // The access token is dropped, so the next GetAsync refreshes again, presenting the
          // unsaved grant.
          _accessToken = null;
          _log.Write(LauncherLogLevel.Error, "token refresh: the rotated refresh token could not be written; not used");
          return new AccessTokenResult(AccessTokenStatus.ServerError, null);
        }

        _unsaved = null;
        _record = grant;
        _accessToken = outcome.Tokens.AccessToken;
        _accessExpiresAt = outcome.Tokens.AccessTokenExpiresAt;
        _log.Write(LauncherLogLevel.Information, "token refresh: ok");
        return new AccessTokenResult(AccessTokenStatus.Renewed, _accessToken);

      // The file is deleted while the session lock is still held, so no other launcher reads the
      // refused grant in between.
      case GrantStatus.InvalidGrant:
        // The server refused the refresh token.
        End("the server refused the refresh token (invalid_grant)");
        return new AccessTokenResult(AccessTokenStatus.SessionEnded, null);

      case GrantStatus.Unreachable:
        // Transient: keep the session, let the launcher go offline on its own time.
        _log.Write(LauncherLogLevel.Warning, "token refresh: server not reachable");
        // The grant and the file stay as they are; a later call retries with the same refresh
        // token.
        return new AccessTokenResult(AccessTokenStatus.Unreachable, null);

      default:
        // Misconfiguration or an unpredictable answer. The grant may still be perfectly good.
        _log.Write(LauncherLogLevel.Warning, "token refresh: " + outcome.ToString());
        return new AccessTokenResult(AccessTokenStatus.ServerError, null);
    }
  }

  private void End(string reason)
  {
    // The server is not contacted: the refresh token is only removed from this PC.
    _store.Delete();
    Clear();
    _log.Write(LauncherLogLevel.Warning, "session ended: " + reason + "; session file deleted, license files kept");
  }

  /// <summary>
  /// Forgets this launcher's grant. Deliberately not "records signed out": nothing in this folder may
  /// treat a missing or unreadable session file as "was signed out before" (4.6), and none does.
  /// </summary>
  private void Clear()
  {
    _record = null;
    _unsaved = null;
    _accessToken = null;
    // With no access token and no record, the next GetAsync reports NotSignedIn instead of handing
    // out a token.
    _accessExpiresAt = default;
  }
}
