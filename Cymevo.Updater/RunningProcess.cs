namespace Cymevo.Updater;

using System;
using System.Collections.Generic;
using System.Linq;

// A process running from a checked folder, or a classic uninstaller.
public sealed record RunningProcess(int ProcessId, string ImagePath)
{
    /// <summary>
    /// Defaults to false unless set at creation.
    /// </summary>
    public bool IsUninstaller { get; init; }
}

// The rule of the launcher folder: the processes running from it, uninstallers excluded.
public static class LauncherFolderRule
{
    public static IReadOnlyList<RunningProcess> RunningFrom(IRunningInstallationCheck runningCheck, string launcherDirectory)
    {
        ArgumentNullException.ThrowIfNull(runningCheck);
        List<RunningProcess> running = [];
        // Uninstallers are dropped here only. RefuseRunningInstallation counts them.
        running.AddRange(runningCheck.FindProcessesUnder(launcherDirectory).Where(p => !p.IsUninstaller));
        return [.. running];
    }
}
