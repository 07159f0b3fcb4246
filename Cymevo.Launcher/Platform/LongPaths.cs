using System.Runtime.InteropServices;

namespace Cymevo.Launcher.Platform;

/// <summary>The long form of a path, so a short 8.3 spelling compares equal to the full one.</summary>
public static partial class LongPaths
{
    /// <summary>
    /// Full path with every existing component as it is on disk (GetLongPathNameW on Windows); the
    /// full path unchanged elsewhere and wherever Windows answers nothing.
    /// </summary>
    public static string Of(string path)
    {
        var full = Path.GetFullPath(path);
        if (!OperatingSystem.IsWindows())
        {
            return full;
        }

        var buffer = new char[1024];
        var written = GetLongPathName(full, buffer, (uint)buffer.Length);
        return written is > 0 and < 1024 ? new string(buffer, 0, (int)written) : full;
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetLongPathNameW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static partial uint GetLongPathName(string shortPath, [Out] char[] longPath, uint length);
}
