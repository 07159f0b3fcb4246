namespace Cymevo.Launcher.SelfUpdate;

public enum SelfUpdatePrecondition
{
    /// <summary>
    /// Holds is zero, so an unset precondition reads as satisfied.
    /// </summary>
    Holds,
    NotChecked,
    DebugBuild,
    NotRunningFromLauncherFolder,
    InstalledLauncherNotVerified,
    InstalledVersionDiffers,
    HelperMissing,
}
