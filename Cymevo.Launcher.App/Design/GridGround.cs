using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Cymevo.Launcher.App.Design;

/// <summary> A ruled grid behind the whole canvas, like graph paper. Thin lines every <see cref="Minor"/>, every fifth (<see cref="Major"/>) stronger; the lines are near-black with alpha over a light grey ground. </summary>
public sealed class GridGround : Control
{
    public const double Minor = 24.0;
    public const double Major = 120.0;

    public override void Render(DrawingContext context)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;

        // The ground is filled first; the translucent lines then blend over it.
        context.DrawRectangle(Ground, null, new Rect(Bounds.Size));

        // Lines are 1-DIP filled rectangles starting on the grid coordinate, not pens centered on
        // it.
        for (double x = 0; x < w; x += Minor)
            context.DrawRectangle(MinorLine, null, new Rect(x, 0, 1, h));
        for (double y = 0; y < h; y += Minor)
            context.DrawRectangle(MinorLine, null, new Rect(0, y, w, 1));

        // Major lines sit on every fifth minor line (120 / 24), so both alphas stack there and
        // those lines come out darker.
        for (double x = 0; x < w; x += Major)
            context.DrawRectangle(MajorLine, null, new Rect(x, 0, 1, h));
        for (double y = 0; y < h; y += Major)
            context.DrawRectangle(MajorLine, null, new Rect(0, y, w, 1));
    }

    private static readonly IBrush Ground =
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#E3E4E1"));

    private static readonly IBrush MinorLine =
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#0B1B1D1A"));

    private static readonly IBrush MajorLine =
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#141B1D1A"));
}
