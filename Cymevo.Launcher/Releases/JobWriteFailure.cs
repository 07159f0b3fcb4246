/*
 * Why a job file could not be written, where None is value 0 and the default.
 */
namespace Cymevo.Launcher.Releases;

public enum JobWriteFailure
{
    None,
    PathRefused,
    WriteFailed,
}
