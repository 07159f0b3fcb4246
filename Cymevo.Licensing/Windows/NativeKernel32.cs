/*
 * Declares the kernel32 calls for reading firmware tables, finding the running module's path,
 * reading a volume serial and the Windows folder, and freeing system-allocated memory.
 * SetLastError is on, so the cause of a zero or failure return can be read with
 * Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    /// <summary>
    /// kernel32 imports, loaded only from System32. Callers check WindowsPlatform.IsSupported first.
    /// </summary>
    internal static class NativeKernel32
    {
        /// <summary>
        /// Called with a zero buffer and size, this returns the bytes needed, so callers call it
        /// twice. Zero means failure.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, IntPtr pFirmwareTableBuffer, uint bufferSize);

        /// <summary>
        /// A zero name gives the handle of the process's executable.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern IntPtr GetModuleHandleW(IntPtr lpModuleName);

        /// <summary>
        /// A return equal to nSize means the path was cut short.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint GetModuleFileNameW(IntPtr hModule, IntPtr lpFilename, uint nSize);

        /// <summary>
        /// The root path needs its trailing backslash, as in C:\. Output pointers that are not
        /// wanted are passed as zero.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int GetVolumeInformationW(IntPtr lpRootPathName, IntPtr lpVolumeNameBuffer, uint nVolumeNameSize, out uint lpVolumeSerialNumber,
            IntPtr lpMaximumComponentLength, IntPtr lpFileSystemFlags, IntPtr lpFileSystemNameBuffer, uint nFileSystemNameSize);

        /// <summary>
        /// When the buffer is too small, the return is the size needed including the terminator.
        /// Otherwise it is the count of chars written without it.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint GetWindowsDirectoryW(IntPtr lpBuffer, uint uSize);

        /// <summary>
        /// This frees memory the system allocated, such as DPAPI output blobs. It returns zero on
        /// success.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern IntPtr LocalFree(IntPtr hMem);
    }
}
