/*
 * Declares the advapi32 registry functions and constants used by the registry helpers. Strings are
 * passed as raw pointers, so callers marshal UTF-16 themselves, and each import is loaded only
 * from System32. SetLastError is off because these functions return Win32 error codes directly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    internal static class NativeAdvapi32
    {
        /// <summary>
        /// ErrorSuccess and ErrorMoreData are Win32 codes that RegGetValueW can return. The Rrf
        /// values are its type-restriction flags.
        /// </summary>
        internal const int ErrorSuccess = 0;
        internal const int ErrorMoreData = 234;
        internal const uint RrfRtRegSz = 0x00000002;
        internal const uint RrfRtRegBinary = 0x00000008;
        /// <summary>
        /// Makes the read use the 64-bit registry view even from a 32-bit process.
        /// </summary>
        internal const uint RrfSubkeyWow6464Key = 0x00010000;
        internal const uint RegBinary = 3;
        internal const uint RegOptionNonVolatile = 0;
        internal const uint KeySetValue = 0x0002;

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int RegGetValueW(IntPtr hkey, IntPtr lpSubKey, IntPtr lpValue, uint dwFlags, IntPtr pdwType, IntPtr pvData, ref uint pcbData);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int RegCreateKeyExW(IntPtr hKey, IntPtr lpSubKey, uint reserved, IntPtr lpClass, uint dwOptions, uint samDesired, IntPtr lpSecurityAttributes, out IntPtr phkResult, IntPtr lpdwDisposition);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int RegSetValueExW(IntPtr hKey, IntPtr lpValueName, uint reserved, uint dwType, IntPtr lpData, uint cbData);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Predefined root key handles. The unchecked int cast sign-extends on 64-bit, matching the
        /// handle value Windows defines for these roots.
        /// </summary>
        internal static IntPtr HkeyLocalMachine => unchecked(new IntPtr((int)0x80000002));

        internal static IntPtr HkeyCurrentUser => unchecked(new IntPtr((int)0x80000001));
    }
}
