using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary>The small dot beside a line that is live.</summary>
public sealed class LiveDot : Control
{
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<LiveDot, IBrush?>(nameof(Fill), Brushes.YellowGreen);

    static LiveDot() => AffectsRender<LiveDot>(FillProperty);

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(10, 10);

    public override void Render(DrawingContext context) =>
        context.DrawEllipse(Fill, null, new Rect(Bounds.Size).Deflate(1));
}
