namespace Cymevo.Launcher.App.ViewModels;

/// <summary>Why the sign-in screen is shown; <see cref="None"/> on a first start.</summary>
public enum SignedOutReason
{
    None,
    SessionEnded,
    SignedOut,
    SignedOutLocally,
}
