using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary>The strip on a licence card that shows the way from the licence to the start: a dotted
/// line from a ring (the licence) to a play mark (the start), along which a lime comet runs in
/// 2.2 s and then rests <see cref="StillSeconds"/>. Dimmed, while the licence cannot start, the
/// strip is grey and still; with motion off the comet stands in the middle.</summary>
public sealed class FlowStrip : Control
{
    public static readonly StyledProperty<bool> IsDimmedProperty =
        AvaloniaProperty.Register<FlowStrip, bool>(nameof(IsDimmed));

    public static readonly StyledProperty<double> StillSecondsProperty =
        AvaloniaProperty.Register<FlowStrip, double>(nameof(StillSeconds));

    private const double Gap = 10;

    private readonly Motion.Clock _clock;

    static FlowStrip() => AffectsRender<FlowStrip>(IsDimmedProperty);

    public FlowStrip() => _clock = new Motion.Clock(this, () => !IsDimmed);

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

    protected override Size MeasureOverride(Size availableSize) => new(0, 14);

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var y = Bounds.Height / 2;
        var dim = this.FindResource("DashedLineBrush") as IBrush;
        var lime = IsDimmed ? dim : this.FindResource("LimeBrush") as IBrush;
        using var faded = context.PushOpacity(IsDimmed ? 0.6 : 1);

        context.DrawEllipse(null, new Pen(lime, 2), new Point(6, y), 4.5, 4.5);
        var play = new StreamGeometry();
        using (var figure = play.Open())
        {
            figure.BeginFigure(new Point(width - 10, y - 6), true);
            figure.LineTo(new Point(width - 1, y));
            figure.LineTo(new Point(width - 10, y + 6));
            figure.EndFigure(true);
        }
        context.DrawGeometry(lime, null, play);

        // The dots run between the two ends, 20 px clear of each.
        var from = 20.0;
        var to = width - 20;
        for (var x = from; x <= to; x += Gap)
            context.DrawEllipse(dim, null, new Point(x, y), 1.75, 1.75);
        if (IsDimmed)
            return;

        var pass = _clock.IsRunning ? _clock.Pass(2.2, StillSeconds) : 0.5;
        if (pass > 1)
            return;

        // A head and a fading tail of five, drawn only where they lie on the line.
        var head = from + pass * (to - from + 5 * Gap);
        for (var i = 0; i < 6; i++)
        {
            var x = head - i * Gap;
            if (x < from || x > to)
                continue;
            using (context.PushOpacity(1 - i / 6.0))
                context.DrawEllipse(lime, null, new Point(x, y), i == 0 ? 3 : 2.25, i == 0 ? 3 : 2.25);
        }
    }
}
