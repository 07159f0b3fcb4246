using Avalonia;

namespace Cymevo.Launcher.App.Hosting;

/// <summary> A monitor in physical pixels: its bounds, its working area and the system's scale. </summary>
public readonly record struct FitScreen(PixelRect Bounds, PixelRect WorkingArea, double Scaling)
{
    /// <summary>
    /// Physical pixels divided by scaling: 2880 px at 1.5 gives 1920 DIPs.
    /// </summary>
    public Size WorkingAreaInDips => new(WorkingArea.Width / Scaling, WorkingArea.Height / Scaling);
}
