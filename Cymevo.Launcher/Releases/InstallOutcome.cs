/*
 * Each way an install, update or repair can end, ranging from readiness through download, disk and
 * helper failures to launcher-update problems.
 */
namespace Cymevo.Launcher.Releases;

public enum InstallOutcome
{
    /// <summary>
    /// Ready is value 0 and therefore default(InstallOutcome).
    /// </summary>
    Ready,
    Installed,
    InstalledCleanupPending,
    NothingToRepair,
    Cancelled,
    LicenseNotUsable,
    SessionEnded,
    LauncherOutdated,
    NoConnection,
    DownloadRefused,
    PackageInvalid,
    NotCovered,
    LauncherTooOld,
    ForeignFolder,
    ReplacementNotConfirmed,
    DownloadDamaged,
    DiskFull,
    CacheNotWritable,
    JobPathRefused,
    UpdateRunning,
    CymeVoRunning,
    ElevationDeclined,
    HelperMissing,
    HelperFailed,
    HelperRefused,
    LauncherUpdateUnfinished,
}
