namespace Cymevo.Launcher.Api;

/// <summary>
/// Where an API client gets its access token from, kept apart from how it is obtained so the client
/// can be tested with a simple fake. Implementations hold the token and the session in one place —
/// a client never caches a token by itself.
/// </summary>
internal interface IAccessTokenSource
{
    Task<AccessTokenResult> GetAsync(bool forceRefresh, CancellationToken cancellationToken);
    /// <summary>
    /// Ending the session goes through the source, because a client holds no token of its own.
    /// </summary>
    void EndSession();
}
