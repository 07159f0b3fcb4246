using System.Runtime.InteropServices;

namespace Cymevo.Launcher.App.Design;

/// <summary>Whether the views animate at all. On Windows it follows the system's "Animation
/// effects" setting at start; elsewhere motion is on. A host or a test may switch it off.</summary>
public static partial class MotionSettings
{
    public static bool IsEnabled { get; set; } = SystemAnimates();

    private static bool SystemAnimates()
    {
        // SPI_GETCLIENTAREAANIMATION (0x1042); a call that fails leaves motion on.
        if (!OperatingSystem.IsWindows())
            return true;
        return SystemParametersInfo(0x1042, 0, out var on, 0) == 0 || on != 0;
    }

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static partial int SystemParametersInfo(uint action, uint parameter, out int value, uint update);
}
