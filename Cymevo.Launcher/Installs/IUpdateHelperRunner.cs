namespace Cymevo.Launcher.Installs;

/// <summary>Hands jobs to the signed platform helper (platform_update.md 5.10).</summary>
public interface IUpdateHelperRunner
{
    /// <summary>
    /// Only recovery takes a cancellation token; applying a job takes none.
    /// </summary>
    Task<RecoveryRun> RecoverAsync(CancellationToken cancellationToken);
    Task<HelperRun> ApplyAsync(string jobPath, int launcherPid);
}
