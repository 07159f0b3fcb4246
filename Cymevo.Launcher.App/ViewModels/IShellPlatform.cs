namespace Cymevo.Launcher.App.ViewModels;

/// <summary>What the screens ask of the desktop around them.</summary>
public interface IShellPlatform
{
    /// <summary>Opens the address in the user's browser.</summary>
    void OpenInBrowser(Uri address);
}
