namespace Cymevo.Launcher.Api;

/// <summary>Výsledek POST release.</summary>
public sealed record ReleaseInfo(
    string ActivationId,
    DateTimeOffset ReleasedAt,
    ReleaseAllowance SelfServiceReleases);
