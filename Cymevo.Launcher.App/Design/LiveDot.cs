using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary>The small dot beside a line that is live. With motion on, a ring breathes out of it
/// every 1.6 s; with motion off it is a plain dot.</summary>
public sealed class LiveDot : Control
{
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<LiveDot, IBrush?>(nameof(Fill));

    private readonly Motion.Clock _clock;

    static LiveDot() => AffectsRender<LiveDot>(FillProperty);

    public LiveDot() => _clock = new Motion.Clock(this);

    /// <summary>The dot's colour; unset, the theme's lime (<c>LimeBrush</c>).</summary>
    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(12, 12);

    public override void Render(DrawingContext context)
    {
        var fill = Fill ?? this.FindResource("LimeBrush") as IBrush;
        var centre = new Rect(Bounds.Size).Center;
        // The ring grows from the dot's edge to the control's and fades out as it goes.
        if (_clock.IsRunning)
        {
            var t = _clock.Pass(1.6, 0);
            using (context.PushOpacity(0.5 * (1 - t)))
                context.DrawEllipse(fill, null, centre, 3.5 + 2.5 * t, 3.5 + 2.5 * t);
        }

        context.DrawEllipse(fill, null, centre, 3.5, 3.5);
    }
}
