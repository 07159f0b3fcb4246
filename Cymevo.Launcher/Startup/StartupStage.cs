/*
 * Start-up stages, numbered 0 to 6 in declaration order from LoadingSession to Done.
 */
namespace Cymevo.Launcher.Startup;

public enum StartupStage
{
    LoadingSession,
    ListingLicenses,
    ReadingLicenseFiles,
    ScanningInstallations,
    RefreshingLicenses,
    CheckingReleases,
    Done
}
