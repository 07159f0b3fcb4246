using System.Diagnostics.CodeAnalysis;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Releases;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>Download URLs of the launcher's own release files — answers fit into the proxy (5.9.5).</summary>
/// <remarks>The release id is forwarded so that signed download URLs may be rendered for it
/// (5.8.1, product-memory.md §4); the caller fetched it last, so that is safe to do.</remarks>
internal sealed class LauncherObjectUrls : IObjectUrlSource
{
    private readonly SelfUpdateClient client;
    private readonly string releaseId;

    /// <summary>
    /// Neither argument is checked here; both are stored as passed.
    /// </summary>
    public LauncherObjectUrls(SelfUpdateClient client, string releaseId)
    {
        this.client = client;
        this.releaseId = releaseId;
    }

    /// <summary>
    /// Every batch is requested under the single release id given at construction, so URLs for
    /// another launcher release need a new instance.
    /// </summary>
    public Task<ApiResult<IReadOnlyList<DownloadUrl>>> GetAsync(
        IReadOnlyList<string> objects, CancellationToken cancellationToken)
        => client.GetDownloadUrlsAsync(releaseId, objects, cancellationToken);
}
