using Avalonia;
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Design;

/// <summary>The line between this PC and the browser on the sign-in screen.</summary>
public sealed class PacketLine : Control
{
    public static readonly StyledProperty<double> StillSecondsProperty =
        AvaloniaProperty.Register<PacketLine, double>(nameof(StillSeconds));

    public double StillSeconds
    {
        get => GetValue(StillSecondsProperty);
        set => SetValue(StillSecondsProperty, value);
    }
}
