namespace Cymevo.Launcher.App.ViewModels;

/// <summary>What opened a repair: the menu, a failed quick check before a start, or the product's licence gate.</summary>
public enum RepairReason
{
    Menu,
    QuickCheck,
    Gate,
}
