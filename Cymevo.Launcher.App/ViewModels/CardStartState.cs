namespace Cymevo.Launcher.App.ViewModels;

/// <summary>What a card's start button shows: ready to start, starting, or running.</summary>
public enum CardStartState
{
    Ready,
    Starting,
    Running,
}
