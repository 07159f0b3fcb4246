using System.Buffers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Cymevo.Updater;

/// <summary>
/// How one file of the install is meant to look.
/// State is never used as the reason to change anything: a file differs only when its bytes or its
/// size do.
/// </summary>
internal readonly record struct FileVersion(long Size, string Sha256);

/// <summary>
/// Counting the bytes and hashing them.
/// </summary>
internal static class FileHasher
{
	/// <summary>
	/// One mebibyte serves both as the hashing stream's buffer and as the staging chunk size, so
	/// changing it changes both.
	/// </summary>
	internal const int BufferSize = 1024 * 1024;

	internal static FileVersion VersionOf(byte[] bytes) =>
		new(bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));

	internal static FileVersion VersionOfFile(string path)
	{
		using FileStream stream = new(path
			, FileMode.Open
			, FileAccess.Read
			, FileShare.Read | FileShare.Write | FileShare.Delete
			, BufferSize
			, FileOptions.SequentialScan);
		// The share flags let the file be hashed while another process holds it open for writing
		// or deleting, instead of the open failing.
		return new(stream.Length, Convert.ToHexStringLower(SHA256.HashData(stream)));
	}

	/// <summary>
	/// Like <see cref="Matches(string, FileVersion)"/> but through the plain-file open that refuses
	/// a junction, a symbolic link, a share or a name the file system renames. A verification that
	/// followed a link would rule the link's target's bytes to be the file, and so trust that the
	/// restore had put the file back.
	/// </summary>
	[SupportedOSPlatform("windows")]
	internal static bool PlainFileMatches(string path, FileVersion expected)
	{
		using SafeFileHandle? handle = NativeFile.OpenPlainFileForRead(path, out _);
		if (handle == null)
		{
			// A name the plain-file open refuses (a link, a share, a renamed name or a missing
			// file) counts as not matching.
			return false;
		}
		using FileStream stream = new(handle, FileAccess.Read, BufferSize);
		return stream.Length == expected.Size
			&& string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), expected.Sha256, StringComparison.Ordinal);
	}

	/// <summary>
	/// The one test for whether an install file already is what the new release wants. When it
	/// does, the file is not touched at all. State is not part of the test: a file whose bytes
	/// match is already current, and one that merely has a different date must not be rewritten
	/// for it.
	/// </summary>
	internal static bool Matches(string path, FileVersion expected)
	{
		FileInfo info = new(path);
		// The size is compared first, so a file whose length already differs is never hashed.
		if (!info.Exists || info.Length != expected.Size)
		{
			return false;
		}
		return string.Equals(VersionOfFile(path).Sha256, expected.Sha256, StringComparison.Ordinal);
	}
}

/// <summary>
/// Putting the extracted files into the job folder, one at a time with nothing of the install
/// changed yet. Every chunk that is read is hashed at once, and the file is flushed before the
/// sum is taken; the written file is then read back and checked against the manifest's version.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class FileStager(Action<UpdateStep>? hook)
{
	internal enum Status
	{
		/// <summary>The file is out, and its bytes are the ones the manifest names.</summary>
		Staged,

		/// <summary>The extracted file is not there at all.</summary>
		SourceMissing,

		/// <summary>
		/// The extracted file does not carry the version the manifest names: its size or its
		/// hash is not right.
		/// </summary>
		Damaged,
	}

	private const int ChunkSize = FileHasher.BufferSize;

	internal Status Stage(string source, string target, FileVersion expected)
	{
		using SafeFileHandle? read = NativeFile.OpenPlainFileForRead(source, out _);
		if (read == null)
		{
			return Status.SourceMissing;
		}
		// Reading through the handle that was opened. A name opened a second time could be
		// pointed at some other file in between two reads of it.
		using FileStream source_stream = new(read, FileAccess.Read, bufferSize: 0);
		// The size is checked before the target is created, so a source of the wrong size leaves
		// no target behind.
		if (source_stream.Length != expected.Size)
		{
			return Status.Damaged;
		}
		byte[] chunk = ArrayPool<byte>.Shared.Rent(ChunkSize);
		string hash;
		try
		{
			using SafeFileHandle handle = File.OpenHandle(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
			using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			long offset = 0;
			while (offset < expected.Size)
			{
				// Never more than the bytes still expected are read, so at most the manifest's
				// size is written even if the source has grown.
				int read_count = source_stream.Read(chunk, 0, (int)Math.Min(ChunkSize, expected.Size - offset));
				if (read_count == 0)
				{
					break;
				}
				digest.AppendData(chunk, 0, read_count);
				// The handle is written at an explicit offset, because RandomAccess keeps no file
				// position of its own.
				RandomAccess.Write(handle, chunk.AsSpan(0, read_count), offset);
				offset += read_count;
				hook?.Invoke(UpdateStep.StageChunkWritten);
			}
			// A short read means the source shrank, and one more readable byte means it grew;
			// either way the bytes are not the manifest's.
			if (offset != expected.Size || source_stream.Read(chunk, 0, 1) != 0)
			{
				return Status.Damaged;
			}
			NativeFile.Flush(handle, target);
			hash = Convert.ToHexStringLower(digest.GetHashAndReset());
		}
		finally
		{
			// The rented chunk goes back to the pool on every path, including the early Damaged
			// return and any exception.
			ArrayPool<byte>.Shared.Return(chunk);
		}
		hook?.Invoke(UpdateStep.StageFileFlushed);
		if (!string.Equals(hash, expected.Sha256, StringComparison.Ordinal))
		{
			return Status.Damaged;
		}
		// The hashed bytes and the bytes on disk should be the same bytes, but the file that
		// reads the target back decides, not the chunks as they were read.
		if (!FileHasher.Matches(target, expected))
		{
			return Status.Damaged;
		}
		hook?.Invoke(UpdateStep.StageFileVerified);
		return Status.Staged;
	}
}
