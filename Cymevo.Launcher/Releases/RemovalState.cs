/*
 * States of a removal, finished or pending, where Removed is value 0 and the default.
 */
namespace Cymevo.Launcher.Releases;

public enum RemovalState
{
    Removed,
    RemovedLeftovers,
    PendingRunning,
    PendingOther,
}
