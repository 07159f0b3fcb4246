namespace Cymevo.Launcher.App.ViewModels;

/// <summary>The colour of a card's status chip.</summary>
public enum ChipKind
{
    Neutral,
    Lime,
    Warn,
}
