/*
 * Classifies a failed network call, where None is value 0 and the default.
 */
namespace Cymevo.Launcher.Http;

public enum NetworkFailure
{
    None,
    Timeout,
    Connection,
}
