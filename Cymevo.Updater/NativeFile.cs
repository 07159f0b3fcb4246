using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Cymevo.Updater;

/// <summary>
///   A native Win32 operation failed, with the native code that the caller writes to its
///   journal or report word for word.
/// </summary>
internal sealed class NativeFileException : IOException {
  /// <param name="nativeErrorCode">The native code.</param>
  /// <param name="operation">The operation that failed.</param>
  /// <param name="path">What it failed on.</param>
  public NativeFileException(int nativeErrorCode, string operation, string path)
      : base($"{operation} failed with {Win32Errors.Describe(nativeErrorCode)} on '{path}'") {
    NativeErrorCode = nativeErrorCode;
    // This is the Win32 facility form: error 5 gives 0x80070005. Only the low 16 bits of the code
    // are kept.
    HResult = unchecked((int)0x80070000) | (nativeErrorCode & 0xFFFF);
  } // Constructor
  
  /// <summary>
  ///   The native code, which is what the journal and the report carry.
  /// </summary>
  public int NativeErrorCode { get; }
} // Class: NativeFileException

/// <summary>
///   The native file operations that the .NET file IO cannot express: write-through moves,
///   durable writes, plain-file reads, flushing, and empty-directory removal.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class NativeFile {
  /// <summary>
  ///   A path, spelled as the long-path APIs want it.
  /// </summary>
  /// <param name="fullPath">The full path.</param>
  internal static string Extended(string fullPath) {
    // This expects a full path. A relative path would be passed on with the prefix and not
    // resolved.
    if (fullPath.StartsWith(@"\\?\", StringComparison.Ordinal))
      return fullPath;
    // A network path keeps its server and share: \\server\share\f becomes \\?\UNC\server\share\f.
    if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
      return @"\\?\UNC\" + fullPath[2..];
    return @"\\?\" + fullPath;
  } // Method: Extended

  /// <summary>
  ///   Moves the source to the destination, which must not exist, with one native move call.
  /// </summary>
  /// <param name="source">The source file.</param>
  /// <param name="destination">The destination.</param>
  internal static void Move(string source, string destination) {
    // Without MOVEFILE_REPLACE_EXISTING, an existing destination makes the call fail.
    // Write-through returns only once the move is on disk.
    if (!NativeMethods.MoveFileEx(Extended(source), Extended(destination), NativeMethods.MOVEFILE_WRITE_THROUGH))
      throw new NativeFileException(Marshal.GetLastPInvokeError(), "MoveFileExW", source);
  } // Method: Move

  /// <summary>
  ///   Deletes a file: whether it was removed. A read-only file is retried once with the
  ///   attribute cleared, and any other error throws the native error.
  /// </summary>
  internal static bool DeleteFile(string path) {
    var wire = Extended(path);
    if (NativeMethods.DeleteFile(wire))
      return true;

    // The error is read right after the failed call, before any other P/Invoke can overwrite it.
    var error = Marshal.GetLastPInvokeError();
    // A file that is already gone reports false instead of throwing, so a repeated removal passes.
    if (error is NativeMethods.ERROR_FILE_NOT_FOUND or NativeMethods.ERROR_PATH_NOT_FOUND)
      return false;
    // ClearReadOnly is false when the attribute was not set, so a plain access denial throws its
    // first error.
    if (error == NativeMethods.ERROR_ACCESS_DENIED && ClearReadOnly(path)) {
      if (NativeMethods.DeleteFile(wire))
        return true;
      error = Marshal.GetLastPInvokeError();
      if (error is NativeMethods.ERROR_FILE_NOT_FOUND or NativeMethods.ERROR_PATH_NOT_FOUND)
        return false;
    }
    throw new NativeFileException(error, "DeleteFileW", path);
  } // Method: DeleteFile

  /// <summary>
  ///   Removes a directory that is empty at the moment of the call; whether it was removed.
  ///   When access is denied, the call may be retried once with the read-only attribute
  ///   cleared, which is put back when the retry fails too.
  /// </summary>
  /// <param name="path">The directory.</param>
  /// <param name="clearReadOnly">May the read-only attribute be cleared once.</param>
  internal static bool RemoveEmptyDirectory(string path, bool clearReadOnly) {
    if (NativeMethods.RemoveDirectory(Extended(path)))
      return true;
    var error = Marshal.GetLastPInvokeError();
    // A directory that is not empty, or any other failure, gives false and never throws.
    if (!clearReadOnly || error != NativeMethods.ERROR_ACCESS_DENIED || !ClearReadOnly(path))
      return false;
    if (NativeMethods.RemoveDirectory(Extended(path)))
      return true;
    // The attribute is put back only when this call cleared it.
    RestoreReadOnly(path);
    return false;
  } // Method: RemoveEmptyDirectory

  /// <summary>
  ///   Puts the read-only attribute back, for when the removal that cleared it did not work.
  /// </summary>
  private static void RestoreReadOnly(string path) {
    try {
      File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      // The attribute stays as it is
    }
  } // Method: RestoreReadOnly

  /// <summary>
  ///   Flushes the file buffers and throws when the native call says no.
  /// </summary>
  internal static void Flush(SafeFileHandle handle, string path) {
    if (!NativeMethods.FlushFileBuffers(handle))
      throw new NativeFileException(Marshal.GetLastPInvokeError(), "FlushFileBuffers", path);
  } // Method: Flush

  /// <summary>
  ///   Creates a file and writes the bytes into it, with a positioned write that cannot
  ///   disturb anything after it, and flushes them.
  /// </summary>
  /// <param name="path">The new file.</param>
  /// <param name="bytes">The bytes.</param>
  internal static void WriteDurable(string path, ReadOnlySpan<byte> bytes) {
    // CreateNew fails on an existing file, so nothing already written can be overwritten.
    using var handle = File.OpenHandle(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
      FileOptions.None, 0);
    RandomAccess.Write(handle, bytes, 0);
    Flush(handle, path);
  } // Method: WriteDurable

  /// <summary>
  ///   Opens a plain file for sequential reading: a directory, a reparse point, or anything
  ///   that is not a regular disk file is refused, before a byte is read, with the reason.
  /// </summary>
  /// <param name="path">The path.</param>
  /// <param name="problem">The reason the file is not a plain file, or empty.</param>
  /// <returns>The handle, or null; the caller disposes the handle.</returns>
  internal static SafeFileHandle? OpenPlainFileForRead(string path, out string? problem) {
    return OpenPlainFileForRead(path, out problem, out _);
  } // Method: OpenPlainFileForRead

  /// <summary>
  ///   Like <see cref="OpenPlainFileForRead(string, out string?)"/>, and the native code when
  ///   the open itself fails.
  /// </summary>
  /// <param name="path">The path.</param>
  /// <param name="problem">The reason the file is not a plain file, or empty.</param>
  /// <param name="error">The native code.</param>
  /// <returns>The handle, or null; the caller disposes the handle.</returns>
  internal static SafeFileHandle? OpenPlainFileForRead(string path, out string? problem, out int error) {
    error = 0;
    // Opening the reparse point itself, not its target, lets the attribute check below see a link.
    // Sharing only for reading keeps writers out while the handle is open.
    var handle = NativeMethods.CreateFile(Extended(Path.GetFullPath(path)), NativeMethods.GENERIC_READ,
      NativeMethods.FILE_SHARE_READ, nint.Zero, NativeMethods.OPEN_EXISTING,
      NativeMethods.FILE_FLAG_OPEN_REPARSE_POINT | NativeMethods.FILE_FLAG_SEQUENTIAL_SCAN, nint.Zero);
    if (handle.IsInvalid) {
      error = Marshal.GetLastPInvokeError();
      handle.Dispose();
      problem = "cannot be opened (" + Win32Errors.Describe(error) + ")";
      return null;
    }

    var examined = NativeMethods.GetFileInformationByHandle(handle, out var information);
    // Reparse is tested before directory because a directory junction carries both attributes. An
    // empty problem means the file is plain.
    problem = !examined
      ? "cannot be examined (" + Win32Errors.Describe(Marshal.GetLastPInvokeError()) + ")"
      : (information.FileAttributes & NativeMethods.FILE_ATTRIBUTE_REPARSE_POINT) != 0
        ? "is a junction, symbolic link or other reparse point"
        : (information.FileAttributes & NativeMethods.FILE_ATTRIBUTE_DIRECTORY) != 0
          ? "is a directory"
          : NativeMethods.GetFileType(handle) != NativeMethods.FILE_TYPE_DISK
            ? "is not a regular disk file"
            : string.Empty;
    if (problem.Length == 0)
      return handle;

    handle.Dispose();
    return null;
  } // Method: OpenPlainFileForRead

  /// <summary>
  ///   Reads a plain file whole and reports the exact length it was read at, for comparing
  ///   against its known length; the read is bounded by <paramref name="maxBytes"/> before the
  ///   buffer takes the bytes.
  /// </summary>
  /// <param name="path">The file.</param>
  /// <param name="maxBytes">The largest size that is read; a larger file is reported instead.</param>
  /// <param name="problem">The reason the file could not be read, or null.</param>
  /// <param name="error">The native code, when the open or the read failed with one.</param>
  /// <returns>The bytes; exactly the length that was read, or null when the file was refused.</returns>
  internal static byte[]? ReadPlainFile(string path, int maxBytes, out string? problem, out int error) {
    using var handle = OpenPlainFileForRead(path, out problem, out error);
    if (handle == null) return null;
    // A buffer size of 0 disables FileStream buffering, so reads go straight to the handle.
    using var stream = new FileStream(handle, FileAccess.Read, 0);

    var length = stream.Length;
    // The size is checked before allocating, so a huge file never gets a buffer.
    if (length > maxBytes) {
      problem = $"is larger than {maxBytes} bytes";
      return null;
    }

    // One longer than the known length, so a file that grew since the check is seen by length
    var bytes = new byte[length + 1];
    var read = 0;
    int step;
    // The loop ends at end of file or when the buffer is full.
    while (read < bytes.Length && (step = stream.Read(bytes, read, bytes.Length - read)) > 0)
      read += step;
    // For a file of length 100 the buffer holds 101. A read of 101 means the file grew, and a read
    // under 100 means it shrank.
    if (read != length) {
      problem = "changed while it was read";
      return null;
    }

    // This drops the spare byte.
    return bytes[..read];
  } // Method: ReadPlainFile

  /// <summary>
  ///   The volume that holds a path, with a trailing backslash.
  /// </summary>
  /// <param name="path">Any path on it.</param>
  internal static unsafe string VolumeOf(string path) {
    var full = Path.GetFullPath(path);
    // The loop walks up to an existing ancestor: C:\a\missing\x is resolved through C:\a.
    while (!Directory.Exists(full) && !File.Exists(full)) {
      var parent = Path.GetDirectoryName(full);
      if (parent == null) break;
      full = parent;
    }
    var buffer = stackalloc char[1024];
    if (!NativeMethods.GetVolumePathName(Extended(full), buffer, 1024))
      throw new NativeFileException(Marshal.GetLastPInvokeError(), "GetVolumePathNameW", full);

    // The string ends at the first null the API wrote.
    var volume = new string(buffer);
    // This strips the prefix Extended added: \\?\UNC\srv\share\ becomes \\srv\share\.
    return volume.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)
      ? @"\\" + volume[8..]
      : volume.StartsWith(@"\\?\", StringComparison.Ordinal)
        ? volume[4..]
        : volume;
  } // Method: VolumeOf

  /// <summary>
  ///   The true long form of an existing path: every component as it is on disk.  When the
  ///   volume answers nothing, the path as it stands.
  /// </summary>
  /// <param name="path">The path.</param>
  internal static unsafe string LongPath(string path) {
    var full = Path.GetFullPath(path);
    // With no buffer, the call returns the size needed including the terminator. It returns 0 when
    // the path cannot be resolved.
    var needed = NativeMethods.GetLongPathName(full, null, 0);
    if (needed == 0) return full;

    fixed (char* buffer = new char[needed]) {
      var written = NativeMethods.GetLongPathName(full, buffer, needed);
      // Success returns the length without the terminator, so it is less than needed. A larger
      // value means the path changed between calls, and the full path is returned instead.
      return written != 0 && written < needed ? new string(buffer, 0, (int)written) : full;
    }
  } // Method: LongPath

  /// <summary>
  ///   Cancels the read-only attribute; whether it was set.  A file the account may not
  ///   change either way reports false, and the failure the removal then gets is the one that
  ///   is written.
  /// </summary>
  private static bool ClearReadOnly(string path) {
    try {
      var attributes = File.GetAttributes(path);
      if ((attributes & FileAttributes.ReadOnly) == 0) return false;
      File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
      return true;
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return false;
    }
  } // Method: ClearReadOnly
} // Class: NativeFile
