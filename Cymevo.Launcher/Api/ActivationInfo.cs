namespace Cymevo.Launcher.Api;

/// <summary>
/// One activation in a licence's list of activations (<c>activations[]</c> in the answer of the
/// selfservice endpoints).
/// </summary>
public sealed record ActivationInfo(
    string ActivationId,
    string PcName,
    DateTimeOffset FirstCheckInAt,
    DateTimeOffset LastCheckInAt);
