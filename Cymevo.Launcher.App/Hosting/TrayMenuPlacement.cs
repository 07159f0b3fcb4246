using System;
using Avalonia;

namespace Cymevo.Launcher.App.Hosting;

/// <summary> Places the tray menu from its anchor point towards the centre of the working area, and keeps it inside with a gap. </summary>
public static class TrayMenuPlacement
{
    public const double Gap = 8.0;

    public static PixelPoint Place(PixelPoint anchor, PixelSize menu, PixelRect work, int gap)
    {
        var centerX = work.X + work.Width / 2;
        var centerY = work.Y + work.Height / 2;
        // The menu opens toward the work area's center: an anchor in the right or lower half puts
        // it left of or above the anchor.
        var x = anchor.X >= centerX ? anchor.X - menu.Width : anchor.X;
        var y = anchor.Y >= centerY ? anchor.Y - menu.Height : anchor.Y;
        return new PixelPoint(
            Clamp(x, work.X + gap, work.Right - gap - menu.Width),
            Clamp(y, work.Y + gap, work.Bottom - gap - menu.Height));
    }

    private static int Clamp(int value, int low, int high) =>
        high >= low ? Math.Min(Math.Max(value, low), high) : low;
}
