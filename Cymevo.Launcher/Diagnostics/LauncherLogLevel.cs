/*
 * Severity passed with each ILauncherLog.Write message, numbered from zero in declaration order.
 */
namespace Cymevo.Launcher.Diagnostics;

public enum LauncherLogLevel
{
    Information,
    Warning,
    Error,
    Debug,
    Notice,
}
