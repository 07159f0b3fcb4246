namespace Cymevo.Launcher.SelfUpdate;

/// <summary>All of <c>release.json</c>, read the way the launcher helper reads it — nothing else.</summary>
/// <remarks>The launcher's own twin of <c>LatestLauncher</c> in the helper — one record can never be shared,
/// the projects share nothing. The two are read differently on purpose (<see cref="SelfUpdateClient.Latest"/>).</remarks>
public sealed class LatestLauncher
{
    /// <summary>The id of this launcher release.</summary>
    public required string ReleaseId { get; init; }

    /// <summary>The launcher version this release installs.</summary>
    public required string Version { get; init; }

    /// <summary>The version nobody below it is allowed to use.</summary>
    public string? MinSupportedVersion { get; init; }

    /// <summary>The manifest and its signature, exactly as the server delivered them — checked before anything else.</summary>
    public required Api.SignedManifest Signed { get; init; }

    /// <summary>For the log — never shown.</summary>
    public override string ToString() => $"launcher release {Version} ({Signed})";
}
