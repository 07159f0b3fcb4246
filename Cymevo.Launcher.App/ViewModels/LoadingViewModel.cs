using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// Start-up as a screen. The stage text advances with the engine's progress so no
/// wait is silent.
/// </summary>
public sealed class LoadingViewModel : ScreenViewModel
{
    public LoadingViewModel(ShellViewModel shell) : base(shell)
    {
    }

    /// <summary>
    /// Before OnStage first runs, this holds the enum's default. That default, and any stage not
    /// matched in Stage, reads as the session text.
    /// </summary>
    private StartupStage _stage;

    /// <summary>What is happening right now.</summary>
    public string? Stage => _stage switch
    {
        StartupStage.ListingLicenses => Loc.Get("Loading.Licenses"),
        StartupStage.ReadingLicenseFiles or StartupStage.ScanningInstallations => Loc.Get("Loading.ThisPc"),
        StartupStage.RefreshingLicenses => Loc.Get("Loading.Refresh"),
        StartupStage.CheckingReleases or StartupStage.Done => Loc.Get("Loading.Releases"),
        _ => Loc.Get("Loading.Session")
    };

    /// <summary>
    /// Several stages share one text, but Stage is raised on every call so the view re-reads it.
    /// </summary>
    public void OnStage(StartupStage stage)
    {
        _stage = stage;
        Raise(nameof(Stage));
    }
}
