namespace Cymevo.Launcher.App.ViewModels;

/// <summary>Where an install, update or repair stands on its screen.</summary>
public enum UpdatePhase
{
    Checking,
    Ready,
    Working,
    Installing,
    Done,
    Failed,
}
