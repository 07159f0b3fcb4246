/*
 * Outcome of a helper run; it shares Declined, HelperMissing and Failed with HandOverStart and
 * adds Exited.
 */
namespace Cymevo.Launcher.Installs;

public enum HelperRunOutcome
{
    Exited,
    Declined,
    HelperMissing,
    Failed,
}
