/*
 * Result of a fetch. Complete is value 0 and thus default(FetchStatus), so an unset status reads
 * as Complete.
 */
namespace Cymevo.Launcher.Releases;

public enum FetchStatus
{
    Complete,
    UrlRefused,
    Refused,
    Unreachable,
    Oversized,
    DiskFull,
    WriteFailed,
}
