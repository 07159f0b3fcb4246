namespace Cymevo.Launcher.App.ViewModels;

/// <summary>The one thing a failure offers to do next.</summary>
public enum NextAction
{
    None,
    TryAgain,
    CheckAgain,
    Repair,
    OpenAccount,
    ContactSupport,
    UpdateLauncher,
    FinishUpdate,
}
