using Avalonia;
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Design;

/// <summary>The trail from a PC that holds the licence to this one on the PC limit screen.</summary>
public sealed class DotTrail : Control
{
    public static readonly StyledProperty<double> StillSecondsProperty =
        AvaloniaProperty.Register<DotTrail, double>(nameof(StillSeconds));

    public double StillSeconds
    {
        get => GetValue(StillSecondsProperty);
        set => SetValue(StillSecondsProperty, value);
    }
}
