using System.Threading;
using System.Threading.Tasks;

namespace Cymevo.Licensing;

/// <summary>
/// Signing seam used by the publisher-side artifact / release-manifest pipeline.
/// </summary>
public interface ILicenseSigner
{
    /// <summary>Active signing key id.</summary>
    string KeyId { get; }

    /// <summary>Signs <paramref name="sha256Digest"/> using the active signing key.</summary>
    System.Threading.Tasks.Task<byte[]> SignSha256DigestAsync(byte[] sha256Digest, CancellationToken cancellationToken);
}
