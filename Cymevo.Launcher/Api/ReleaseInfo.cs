namespace Cymevo.Launcher.Api;

/// <summary>The result of POST release.</summary>
public sealed record ReleaseInfo(
    string ActivationId,
    DateTimeOffset ReleasedAt,
    ReleaseAllowance SelfServiceReleases);
