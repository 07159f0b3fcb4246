using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Platform;
using Cymevo.Updater;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// The preconditions of the self-update button, checked in order; the first that does not hold
/// is the reason.
/// </summary>
internal static class SelfUpdatePreconditions
{
    /// <summary>
    /// Joined to the launcher folder and compared with the process's own image path.
    /// </summary>
    public const string LauncherFileName = LauncherReleaseRules.ProgramFile;

    public static SelfUpdateReadiness Check(
        bool releaseBuild, string? ownImagePath, string launcherFolder, string ownVersion,
        KeyTrust releaseTrust, InstallLocations launcherLocations)
    {
        // The checks run in order and the first failure is returned. A Debug build reports
        // DebugBuild even when it runs elsewhere.
        if (!releaseBuild)
        {
            return Fails(SelfUpdatePrecondition.DebugBuild);
        }

        // Case-blind and through the long form: the system may give the short form of the own
        // image path (`RUNNER~1`) and the full form of the folder.
        if (string.IsNullOrEmpty(ownImagePath)
            || !string.Equals(LongPaths.Of(ownImagePath),
                LongPaths.Of(Path.Combine(launcherFolder, LauncherFileName)),
                StringComparison.OrdinalIgnoreCase))
        {
            return Fails(SelfUpdatePrecondition.NotRunningFromLauncherFolder);
        }

        var installed = InstalledRelease.TryLoad(
            launcherFolder, releaseTrust.Keys, releaseTrust.AllowTestKeys, launcherLocations);
        // Product must be exactly "launcher" (ordinal, case-sensitive).
        if (installed is null || installed.Manifest.Product != "launcher")
        {
            return Fails(SelfUpdatePrecondition.InstalledLauncherNotVerified);
        }

        // Exact string match, so "1.2" and "1.2.0" count as different versions.
        if (installed.Manifest.Version != ownVersion)
        {
            return Fails(SelfUpdatePrecondition.InstalledVersionDiffers);
        }

        if (!File.Exists(Path.Combine(launcherFolder, LauncherReleaseRules.HelperFile)))
        {
            return Fails(SelfUpdatePrecondition.HelperMissing);
        }

        // Only success carries the verified installed release.
        return new SelfUpdateReadiness(SelfUpdatePrecondition.Holds, installed);
    }

    private static SelfUpdateReadiness Fails(SelfUpdatePrecondition problem)
        => new(problem, null);
}
