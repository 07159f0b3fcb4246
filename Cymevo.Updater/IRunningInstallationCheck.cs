namespace Cymevo.Updater;

/// <summary>
/// Finds running processes in an installation folder.
/// </summary>
public interface IRunningInstallationCheck
{
    /// <summary>
    /// The refusal checks pass this the folder about to be changed.
    /// </summary>
    IReadOnlyList<RunningProcess> FindProcessesUnder(string installDirectory);
}
