using System;

namespace Cymevo.Licensing.Windows
{
    public static class WindowsPlatform
    {
        /// <summary>
        /// Windows in a 64-bit process. Every native call of this library sits behind this check;
        /// elsewhere each caller takes the failure its own documentation names.
        /// </summary>
        public static bool IsSupported => OperatingSystem.IsWindows() && Environment.Is64BitProcess;
    }
}
