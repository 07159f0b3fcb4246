namespace Cymevo.Launcher.Api;

public enum ApiOutcome
{
    /// <summary>
    /// Ok is zero, so an uninitialised ApiOutcome reads as success.
    /// </summary>
    Ok,
    Problem,
    Unreachable,
    BadAnswer,
    SessionEnded,
}
