using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary>The progress bar of a download, from 0 to 1: a lime fill over a deep track, 8 px high.
/// A value below 0 (or not a number) shows empty, one above 1 full.</summary>
public sealed class MeterBar : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<MeterBar, double>(nameof(Value));

    static MeterBar() => AffectsRender<MeterBar>(ValueProperty);

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(0, 8);

    public override void Render(DrawingContext context)
    {
        var track = new Rect(Bounds.Size);
        var radius = track.Height / 2;
        context.DrawRectangle(this.FindResource("PanelDeepBrush") as IBrush, null, track, radius, radius);

        // Math.Clamp keeps NaN, so a value that is not a number is taken as 0 first.
        var fraction = Math.Clamp(double.IsNaN(Value) ? 0 : Value, 0, 1);
        if (fraction > 0)
            context.DrawRectangle(this.FindResource("LimeBrush") as IBrush, null,
                new Rect(0, 0, Math.Max(track.Width * fraction, track.Height), track.Height), radius, radius);
    }
}
