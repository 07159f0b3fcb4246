using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary>The line between this PC and the browser on the sign-in screen: a dotted line along
/// which a packet of three lime dots runs from the PC to the browser in 1.3 s, then the line rests
/// <see cref="StillSeconds"/> before the next. With motion off the packet stands in the middle.</summary>
public sealed class PacketLine : Control
{
    public static readonly StyledProperty<double> StillSecondsProperty =
        AvaloniaProperty.Register<PacketLine, double>(nameof(StillSeconds));

    private const double Gap = 9;

    private readonly Motion.Clock _clock;

    public PacketLine() => _clock = new Motion.Clock(this);

    public double StillSeconds
    {
        get => GetValue(StillSecondsProperty);
        set => SetValue(StillSecondsProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(0, 8);

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var y = Bounds.Height / 2;
        var line = this.FindResource("DashedLineBrush") as IBrush;
        for (var x = Gap / 2; x < width; x += Gap)
            context.DrawEllipse(line, null, new Point(x, y), 1.5, 1.5);

        var pass = _clock.IsRunning ? _clock.Pass(1.3, StillSeconds) : 0.5;
        if (pass > 1)
            return;

        // The head enters from before the start and leaves past the end; the two dots behind it
        // fade, so the packet reads as moving towards the browser.
        var lime = this.FindResource("LimeBrush") as IBrush;
        var head = -2 * Gap + pass * (width + 4 * Gap);
        for (var i = 0; i < 3; i++)
        {
            var x = head - i * Gap;
            if (x < 0 || x > width)
                continue;
            using (context.PushOpacity(1 - 0.35 * i))
                context.DrawEllipse(lime, null, new Point(x, y), 3, 3);
        }
    }
}
