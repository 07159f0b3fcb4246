/*
 * How activating this PC ended, where Activated is value 0 and the default.
 */
namespace Cymevo.Launcher.Startup;

public enum ActivationOutcome
{
    Activated,
    PcLimitReached,
    Problem,
    Unreachable,
    NotStored,
    FingerprintUnavailable,
    SessionEnded,
}
