namespace Cymevo.Launcher.Http;

/// <summary>A random number in [0, 1], behind an interface so a test can make it fixed.</summary>
public interface IRandomSource
{
    /// <summary>
    /// Both 0 and 1 may be returned, since the range includes its ends.
    /// </summary>
    double NextUnit();
}
