namespace Cymevo.Launcher;

/// <summary>
/// What this build of the launcher is: where it puts CymeVo and itself under Program Files, and
/// whether it replaces a classic (pre-launcher) installation when the customer agrees.
/// </summary>
public static class BuildFlavour
{
    /// <summary>This build offers to replace a classic installation in the folder a release goes to.</summary>
    public static bool ReplacesClassicInstallations { get; } = true;

    /// <summary>The CymeVo root: <c>{Program Files}\CymeVo</c>, year folders below it.</summary>
    public static string CymeVoRoot(string programFiles) => Path.Combine(programFiles, "CymeVo");

    /// <summary>The launcher's own folder: <c>{Program Files}\CymeVo\Launcher</c>.</summary>
    public static string LauncherDirectory(string programFiles) => Path.Combine(CymeVoRoot(programFiles), "Launcher");

    /// <summary>The update helper's staging root, on the same volume as what it changes.</summary>
    public static string StagingRoot(string programFiles) => Path.Combine(CymeVoRoot(programFiles), ".staging");
}

/// <summary>How this assembly was compiled.</summary>
public static class LauncherBuild
{
#if DEBUG
    public static bool IsDebug { get; } = true;
#else
    public static bool IsDebug { get; } = false;
#endif
}
