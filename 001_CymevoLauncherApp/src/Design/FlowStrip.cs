using Avalonia;
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Design;

/// <summary>The strip on a licence card that shows the way from the licence to the start.</summary>
public sealed class FlowStrip : Control
{
    public static readonly StyledProperty<bool> IsDimmedProperty =
        AvaloniaProperty.Register<FlowStrip, bool>(nameof(IsDimmed));

    public static readonly StyledProperty<double> StillSecondsProperty =
        AvaloniaProperty.Register<FlowStrip, double>(nameof(StillSeconds));

    public bool IsDimmed
    {
        get => GetValue(IsDimmedProperty);
        set => SetValue(IsDimmedProperty, value);
    }

    public double StillSeconds
    {
        get => GetValue(StillSecondsProperty);
        set => SetValue(StillSecondsProperty, value);
    }
}
