namespace Cymevo.Launcher.Releases;

/// <summary>
/// Asks for the short-lived single-object download URLs one release needs (api.md section 4.30).
/// Own interface so the download can be tested with a fake that never makes an HTTP request.
/// </summary>
internal interface IObjectUrlSource
{
    /// <summary>
    /// Each returned DownloadUrl carries its object name, and ToString shows that name instead of
    /// the URL.
    /// </summary>
    Task<Launcher.Api.ApiResult<IReadOnlyList<Launcher.Api.DownloadUrl>>> GetAsync(
        IReadOnlyList<string> objects,
        CancellationToken cancellationToken);
}
