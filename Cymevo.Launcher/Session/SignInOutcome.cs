/*
 * How a whole sign-in attempt ended, where SignedIn is value 0 and the default.
 */
namespace Cymevo.Launcher.Session;

public enum SignInOutcome
{
    SignedIn,
    Denied,
    TimedOut,
    Unreachable,
    Failed,
    Cancelled,
}
