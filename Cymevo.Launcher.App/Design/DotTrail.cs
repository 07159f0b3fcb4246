using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary>The trail from a PC that holds the licence to this one on the PC limit screen: six dots
/// and an arrowhead pointing to this PC. With motion on the dots light up one after another from
/// the holder's side in 1.2 s, stay lit <see cref="StillSeconds"/>, and start over; with motion off
/// all are lit.</summary>
public sealed class DotTrail : Control
{
    public static readonly StyledProperty<double> StillSecondsProperty =
        AvaloniaProperty.Register<DotTrail, double>(nameof(StillSeconds));

    private const int Dots = 6;

    private readonly Motion.Clock _clock;

    public DotTrail() => _clock = new Motion.Clock(this);

    public double StillSeconds
    {
        get => GetValue(StillSecondsProperty);
        set => SetValue(StillSecondsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(64, 12);

    public override void Render(DrawingContext context)
    {
        var y = Bounds.Height / 2;
        // The arrowhead takes the last 10 px; the dots share the rest evenly.
        var step = (Bounds.Width - 10) / Dots;
        var lime = this.FindResource("LimeBrush") as IBrush;
        var dim = this.FindResource("DashedLineBrush") as IBrush;
        var lit = _clock.IsRunning ? (int)(Math.Min(_clock.Pass(1.2, StillSeconds), 1) * Dots) : Dots;
        for (var i = 0; i < Dots; i++)
            context.DrawEllipse(i < lit ? lime : dim, null, new Point(step * (i + 0.5), y), 2.5, 2.5);

        var tip = Bounds.Width - 2;
        var arrow = new Pen(lit == Dots ? lime : dim, 2, lineCap: PenLineCap.Round);
        context.DrawLine(arrow, new Point(tip - 5, y - 5), new Point(tip, y));
        context.DrawLine(arrow, new Point(tip - 5, y + 5), new Point(tip, y));
    }
}
