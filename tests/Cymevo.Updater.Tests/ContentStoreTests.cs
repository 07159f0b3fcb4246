/*
 * Checks ContentStore.DecompressFile, which decodes a Brotli-compressed object file into a content
 * file while checking the object's size, the output size and a lowercase hex SHA-256 of the
 * output. Each test instance gets its own temporary folder and 300,000 random bytes of content.
 * The Decode helper writes the stored bytes as x.br, fills every argument left null with its
 * correct value, and decodes into x, so each call changes only the one input it damages.
 */
using Xunit;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Cymevo.Updater.Tests;

public sealed class ContentStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("upd-store-").FullName;
    private readonly byte[] _content = RandomNumberGenerator.GetBytes(300_000);

    public void Dispose() => Directory.Delete(_folder, true);

    private static byte[] Compress(byte[] data)
    {
        using var buffer = new MemoryStream();
        using (var brotli = new BrotliStream(buffer, CompressionLevel.Fastest))
        {
            brotli.Write(data);
        }
        return buffer.ToArray();
    }

    private DecodeResult Decode(byte[] stored, long? size = null, long? objectSize = null, string? sha = null)
    {
        var objectPath = Path.Combine(_folder, "x.br");
        File.WriteAllBytes(objectPath, stored);
        return ContentStore.DecompressFile(objectPath, objectSize ?? stored.Length, size ?? _content.Length,
            sha ?? Convert.ToHexStringLower(SHA256.HashData(_content)), Path.Combine(_folder, "x"));
    }

    [Fact]
    public void An_object_decodes_to_its_content_file()
    {
        var result = Decode(Compress(_content));

        Assert.True(result.Success);
        Assert.Equal(_content, File.ReadAllBytes(Path.Combine(_folder, "x")));
    }

    [Fact]
    public void Each_damage_is_refused_and_leaves_no_content_file()
    {
        var stored = Compress(_content);

        // Each line damages exactly one input and expects its own failure code; the ObjectMissing
        // case passes an object path that was never written.
        Assert.Equal(StoreFailure.ObjectSizeMismatch, Decode(stored, objectSize: stored.Length + 1).Failure);
        Assert.Equal(StoreFailure.Truncated, Decode(stored[..^10]).Failure);
        Assert.Equal(StoreFailure.TrailingData, Decode([.. stored, 0]).Failure);
        Assert.Equal(StoreFailure.InvalidData, Decode("not brotli"u8.ToArray()).Failure);
        Assert.Equal(StoreFailure.OutputTooLarge, Decode(stored, size: _content.Length - 1).Failure);
        Assert.Equal(StoreFailure.OutputTooSmall, Decode(stored, size: _content.Length + 1).Failure);
        Assert.Equal(StoreFailure.HashMismatch, Decode(stored, sha: new string('0', 64)).Failure);
        Assert.Equal(StoreFailure.ObjectMissing, ContentStore.DecompressFile(
            Path.Combine(_folder, "none.br"), 1, 1, new string('0', 64), Path.Combine(_folder, "x")).Failure);
        // Every call above decodes into x, so its absence shows that no refusal leaves a content
        // file behind, not even the hash mismatch.
        Assert.False(File.Exists(Path.Combine(_folder, "x")));
    }
}
