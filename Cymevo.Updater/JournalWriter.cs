/*
 * Creates a fresh journal file and appends framed records one after another at a tracked offset,
 * calling NativeFile.Flush after each write.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;

namespace Cymevo.Updater;

// Appending one checksummed record to the update journal and making it
// durable.
[SupportedOSPlatform("windows")]
internal sealed class JournalWriter : IDisposable
{
    private readonly SafeFileHandle _handle;
    private readonly string _path;
    private long _length = 0;

    private JournalWriter(SafeFileHandle handle, string path)
    {
        _handle = handle;
        _path = path;
    }

    /// <summary>
    /// CreateNew throws if the file already exists, so an existing journal is never truncated;
    /// other processes may read it meanwhile.
    /// </summary>
    internal static JournalWriter Create(string path)
        => new(File.OpenHandle(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, FileOptions.WriteThrough, 0), path);

    internal void Append(ReadOnlySpan<byte> recordJson)
    {
        byte[] line = JournalCodec.Line(recordJson);
        // A failed write throws before _length advances.
        RandomAccess.Write(_handle, line, _length);
        _length += line.Length;
        NativeFile.Flush(_handle, _path);
    }

    public void Dispose() => _handle.Dispose();
}
