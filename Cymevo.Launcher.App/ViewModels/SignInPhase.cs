namespace Cymevo.Launcher.App.ViewModels;

/// <summary>Where the sign-in screen stands: asking for a code, waiting for its approval, or showing a problem.</summary>
public enum SignInPhase
{
    Requesting,
    Waiting,
    Problem,
}
