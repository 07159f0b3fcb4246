namespace Cymevo.Launcher.Api;

/// <summary>Why an activation is released, as api.md 4.19 names it.</summary>
public enum ReleaseReason
{
    /// <summary>
    /// Replaced is zero, the reason a default ReleaseReason takes.
    /// </summary>
    Replaced,
    Reinstalled,
    Other,
}
