/*
 * Declares the kernel32 and ntdll entry points and the Win32 constants that callers pass as flags
 * or compare with the last error. The class is partial so that the LibraryImport source generator
 * supplies each body, and unsafe because several calls take raw char or void pointers to buffers
 * the caller owns and sizes. Every string import names its wide "W" entry point and marshals
 * UTF-16, so the ANSI variant is never bound.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Cymevo.Updater;

/// <summary>
/// The kernel32 and ntdll calls of the updater, as its callers use them. Every call that can fail
/// sets the last error, which the callers read with <see cref="Marshal.GetLastPInvokeError"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe partial class NativeMethods
{
    /// <summary>
    /// Values of the last error, compared with what Marshal.GetLastPInvokeError returns after a
    /// failed call.
    /// </summary>
    internal const int ERROR_FILE_NOT_FOUND = 2;
    internal const int ERROR_PATH_NOT_FOUND = 3;
    internal const int ERROR_ACCESS_DENIED = 5;

    /// <summary>
    /// Makes MoveFileEx return only once the move has been flushed to disk.
    /// </summary>
    internal const uint MOVEFILE_WRITE_THROUGH = 0x8;
    internal const uint GENERIC_READ = 0x80000000;
    internal const uint FILE_SHARE_READ = 0x1;
    internal const uint OPEN_EXISTING = 3;
    /// <summary>
    /// Opens a link or junction itself rather than its target, so that its attributes show
    /// FILE_ATTRIBUTE_REPARSE_POINT.
    /// </summary>
    internal const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    internal const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
    internal const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    internal const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
    /// <summary>
    /// What GetFileType returns for an ordinary disk file, as opposed to a pipe or a character
    /// device.
    /// </summary>
    internal const uint FILE_TYPE_DISK = 1;
    internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>PROCESSINFOCLASS ProcessCommandLineInformation: a UNICODE_STRING followed by its text.</summary>
    internal const int ProcessCommandLineInformation = 60;

    // Pack 4: each FILETIME is two DWORDs, so the 64-bit times sit on 4-byte boundaries.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct BY_HANDLE_FILE_INFORMATION
    {
        /// <summary>
        /// Fields follow the native struct's order. The 64-bit size is (FileSizeHigh &lt;&lt; 32) |
        /// FileSizeLow, so High 1 and Low 0 is 4 GiB; the volume serial and the two index halves
        /// together identify a file.
        /// </summary>
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [LibraryImport("kernel32.dll", EntryPoint = "MoveFileExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool MoveFileEx(string existingFileName, string newFileName, uint flags);

    [LibraryImport("kernel32.dll", EntryPoint = "DeleteFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DeleteFile(string fileName);

    [LibraryImport("kernel32.dll", EntryPoint = "RemoveDirectoryW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool RemoveDirectory(string pathName);

    /// <summary>
    /// Returns only once the file's written data has reached the disk.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FlushFileBuffers(SafeFileHandle file);

    /// <summary>
    /// On failure the returned handle is invalid rather than null; check IsInvalid, then read the
    /// last error.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
        nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION information);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial uint GetFileType(SafeFileHandle file);

    /// <summary>
    /// The char pointer must point to a pinned or stack buffer of bufferLength characters, which
    /// receives the volume root.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetVolumePathName(string fileName, char* volumePathName, uint bufferLength);

    /// <summary>
    /// Returns the characters written without the terminator, the size needed with it when the
    /// buffer is too small, or 0 on failure.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "GetLongPathNameW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint GetLongPathName(string shortPath, char* longPath, uint bufferLength);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial SafeProcessHandle OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    /// <summary>
    /// size is the buffer's capacity in characters on entry and the length written, without the
    /// terminator, on return.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, char* exeName, ref uint size);

    /// <returns>The NTSTATUS; 0 on success.</returns>
    [LibraryImport("ntdll.dll")]
    internal static partial int NtQueryInformationProcess(SafeProcessHandle process, int informationClass,
        void* information, uint informationLength, out uint returnLength);
}
