namespace Cymevo.Launcher.App.Design;

/// <summary>Whether the views animate at all.</summary>
public static class MotionSettings
{
    public static bool IsEnabled { get; set; } = true;
}
