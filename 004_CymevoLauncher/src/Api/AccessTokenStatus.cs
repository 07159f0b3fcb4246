namespace Cymevo.Launcher.Api;

internal enum AccessTokenStatus
{
    /// <summary>
    /// Ok is zero, so a default AccessTokenStatus reads as success.
    /// </summary>
    Ok,
    NotSignedIn,
    SessionEnded,
    Unreachable,
    ServerError,
}
