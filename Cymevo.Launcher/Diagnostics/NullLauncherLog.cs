namespace Cymevo.Launcher.Diagnostics;

/// <summary>A log that keeps nothing, for code built without one.</summary>
public sealed class NullLauncherLog : ILauncherLog
{
    public static readonly NullLauncherLog Instance = new();

    private NullLauncherLog()
    {
    }

    public void Write(LauncherLogLevel level, string message)
    {
    }
}
