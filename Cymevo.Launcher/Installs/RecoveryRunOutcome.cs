/*
 * Result kinds for a recovery attempt, where Recovered is value 0 and the default.
 */
namespace Cymevo.Launcher.Installs;

public enum RecoveryRunOutcome
{
    Recovered,
    Declined,
    HelperMissing,
    Failed,
}
