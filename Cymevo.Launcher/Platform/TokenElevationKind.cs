namespace Cymevo.Launcher.Platform;

/// <summary>How Windows says this process is elevated, when the question can be asked at all.</summary>
public enum TokenElevationKind
{
    /// <summary>
    /// Unknown is zero, so an unset value never claims elevation.
    /// </summary>
    Unknown,
    Default,
    Full,
    Limited,
}
