namespace Cymevo.Launcher.Diagnostics;

/// <summary>
/// The launcher's own log. Injectable so code that logs can be tested against a fake — nowhere else
/// writes the file, and nothing logs an access token, a refresh token, a JWT, a license key, a
/// device code, a user code, the full fingerprint, a request body, a signature, or a raw server
/// response.
/// </summary>
public interface ILauncherLog
{
    /// <summary>
    /// The message must hold none of the values listed above, and this interface cannot check that.
    /// </summary>
    void Write(LauncherLogLevel level, string message);
}
