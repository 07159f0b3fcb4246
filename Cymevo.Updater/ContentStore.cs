using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Cymevo.Updater;

/// <summary>The verdict of one strict decode: success, or the failure that refused it.</summary>
public sealed record DecodeResult(StoreFailure Failure)
{
    public bool Success => Failure is StoreFailure.None;
}

/// <summary>
/// The download cache's objects: a release file stored Brotli-compressed as <c>&lt;sha&gt;.br</c>,
/// decoded strictly into the content file the helper stages from.
/// </summary>
public static class ContentStore
{
    private const int InputBufferSize = 64 * 1024;

    /// <summary>
    /// Decodes the object at <paramref name="objectPath"/> into <paramref name="outputPath"/>. The
    /// object must be <paramref name="objectSize"/> bytes, one whole Brotli stream with nothing after
    /// it, and decode to exactly <paramref name="size"/> bytes whose SHA-256 is
    /// <paramref name="sha256"/>. The content file appears only when all of that holds. A missing
    /// object is a failure; any other I/O error is thrown.
    /// </summary>
    public static DecodeResult DecompressFile(string objectPath, long objectSize, long size, string sha256, string outputPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(objectPath);
        ArgumentException.ThrowIfNullOrEmpty(sha256);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);
        // Decoded beside the content file, so a refused or torn decode never stands under its name.
        var temporary = outputPath + ".part";
        StoreFailure failure;
        try
        {
            failure = Decode(objectPath, objectSize, size, sha256, temporary);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            failure = StoreFailure.ObjectMissing;
        }
        if (failure is StoreFailure.None)
        {
            File.Move(temporary, outputPath, overwrite: true);
        }
        else
        {
            File.Delete(temporary);
        }
        return new DecodeResult(failure);
    }

    private static StoreFailure Decode(string objectPath, long objectSize, long size, string sha256, string outputPath)
    {
        using var input = new FileStream(objectPath, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileOptions.SequentialScan);
        if (input.Length != objectSize)
        {
            return StoreFailure.ObjectSizeMismatch;
        }
        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 0);
        using var decoder = new BrotliDecoder();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var inBuffer = ArrayPool<byte>.Shared.Rent(InputBufferSize);
        var outBuffer = ArrayPool<byte>.Shared.Rent(FileHasher.BufferSize);
        try
        {
            long written = 0;
            int start = 0, filled = 0;
            var end = false;
            OperationStatus status;
            do
            {
                // New input only once the decoder has taken everything it was given.
                if (start == filled && !end)
                {
                    filled = input.Read(inBuffer, 0, InputBufferSize);
                    start = 0;
                    end = filled == 0;
                }
                status = decoder.Decompress(inBuffer.AsSpan(start, filled - start), outBuffer, out var consumed, out var produced);
                start += consumed;
                if (status is OperationStatus.InvalidData)
                {
                    return StoreFailure.InvalidData;
                }
                if (written + produced > size)
                {
                    return StoreFailure.OutputTooLarge;
                }
                output.Write(outBuffer, 0, produced);
                hash.AppendData(outBuffer, 0, produced);
                written += produced;
                if (status is OperationStatus.NeedMoreData && end)
                {
                    return StoreFailure.Truncated;
                }
            }
            while (status is not OperationStatus.Done);

            // The stream ended: nothing of the object may follow it.
            if (start < filled || input.ReadByte() >= 0)
            {
                return StoreFailure.TrailingData;
            }
            if (written < size)
            {
                return StoreFailure.OutputTooSmall;
            }
            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), sha256, StringComparison.Ordinal))
            {
                return StoreFailure.HashMismatch;
            }
            output.Flush(flushToDisk: true);
            return StoreFailure.None;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(inBuffer);
            ArrayPool<byte>.Shared.Return(outBuffer);
        }
    }
}
