namespace Cymevo.Launcher.App.Hosting;

/// <summary>Why the window's place and scale are decided again. <see cref="Moved"/> is the default a pending refit falls back to.</summary>
public enum RefitCause
{
    Moved,
    Shown,
    ScreensChanged,
}
