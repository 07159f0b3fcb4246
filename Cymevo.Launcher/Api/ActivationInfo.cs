namespace Cymevo.Launcher.Api;

/// <summary>
/// Jedna aktivace v seznamu aktivací licence (<c>activations[]</c> v odpovědi
/// selfservice endpointů).
/// </summary>
public sealed record ActivationInfo(
    string ActivationId,
    string PcName,
    DateTimeOffset FirstCheckInAt,
    DateTimeOffset LastCheckInAt);
