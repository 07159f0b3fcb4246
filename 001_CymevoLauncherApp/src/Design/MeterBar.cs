using Avalonia;
using Avalonia.Controls;

namespace Cymevo.Launcher.App.Design;

/// <summary>The progress bar of a download, from 0 to 1.</summary>
public sealed class MeterBar : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<MeterBar, double>(nameof(Value));

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}
