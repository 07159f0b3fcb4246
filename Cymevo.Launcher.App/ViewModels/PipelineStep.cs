namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// One completed, active, failed or pending step in a fixed sequence of steps.
/// </summary>
public sealed record PipelineStep(string Label, bool IsActive, bool IsDone, bool IsFailed)
{
    /// <summary>
    /// A step counts as pending only when none of the three flags is set.
    /// </summary>
    public bool IsPending => !IsActive && !IsDone && !IsFailed;
}
