/*
 * Picks a monitor for the window by largest overlap or by nearest distance, takes a scale from
 * that monitor's working area in device-independent pixels, turns the design size into physical
 * pixels at that scale, and places the window centred or around its old centre, pushed into the
 * working area. ScaleFor feeds SizeAt, and Centered and Refit join both with KeepInside and
 * Inside; all methods are pure and keep no state.
 */
using System;
using System.Collections.Generic;
using Avalonia;

namespace Cymevo.Launcher.App.Hosting;

/// <summary> Picks the monitor, the scale and the position of a window whose nominal size is <see cref="DesignWidth"/> × <see cref="DesignHeight"/>. </summary>
public static class WindowFit
{
    /// <summary>
    /// The nominal size at scale 1.0 in device-independent pixels; Margin is left free on each side
    /// of the working area when the scale is chosen.
    /// </summary>
    public const double DesignWidth = 1040.0;
    public const double DesignHeight = 680.0;
    public const double Margin = 16.0;
    public const double LowestScale = 0.7;
    public const int BorderFramePixels = 2;

    /// <summary> The monitor nearest to the point. </summary>
    public static FitScreen? ScreenAt(PixelPoint point, IReadOnlyList<FitScreen> screens)
    {
        FitScreen? best = null;
        var bestDistance = long.MaxValue;
        foreach (var screen in screens)
        {
            // The distance from the point to the monitor's rectangle, zero inside it; Right and
            // Bottom are exclusive, hence the minus one, and long keeps the squares from
            // overflowing int.
            long dx = Math.Max(0, Math.Max(screen.Bounds.X - point.X, point.X - (screen.Bounds.Right - 1)));
            long dy = Math.Max(0, Math.Max(screen.Bounds.Y - point.Y, point.Y - (screen.Bounds.Bottom - 1)));
            var distance = dx * dx + dy * dy;
            // A strict comparison keeps the earlier monitor on a tie; an empty list gives null.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = screen;
            }
        }

        return best;
    }

    /// <summary> The monitor that holds the largest part of the window; if the window is on none, the one nearest to its centre. </summary>
    public static FitScreen? ScreenFor(PixelRect window, IReadOnlyList<FitScreen> screens)
    {
        FitScreen? best = null;
        var bestArea = 0L;
        foreach (var screen in screens)
        {
            // Only a positive overlap counts, so a window on no monitor leaves best null and falls
            // back to the centre's nearest monitor.
            var overlap = screen.Bounds.Intersect(window);
            var area = (long)overlap.Width * overlap.Height;
            if (area > bestArea)
            {
                bestArea = area;
                best = screen;
            }
        }

        return best ?? ScreenAt(window.Center, screens);
    }

    public static double ScaleFor(double width, double height)
    {
        var fit = Math.Min((width - 2 * Margin) / DesignWidth, (height - 2 * Margin) / DesignHeight);
        if (fit >= 1.0)
            return 1.0;

        // Example: a working area of 1280 × 680 gives min(1248 / 1040, 648 / 680) = 0.9529,
        // floored to 0.95; the small addend keeps a product landing just below a whole hundredth
        // from dropping one step.
        var stepped = Math.Floor(fit * 100.0 + 1e-9) / 100.0;
        return Math.Max(LowestScale, stepped);
    }

    public static double ScaleFor(FitScreen screen) =>
        ScaleFor(screen.WorkingAreaInDips.Width, screen.WorkingAreaInDips.Height);

    public static PixelSize SizeAt(double scale, double scaling, int framePixels = 0) =>
        new(WholePixels(DesignWidth * scale * scaling) + framePixels,
            WholePixels(DesignHeight * scale * scaling) + framePixels);

    /// <summary>
    /// Rounds up, but a product a rounding error above a whole number, such as 1235.0000001, stays
    /// 1235.
    /// </summary>
    private static int WholePixels(double pixels) => (int)Math.Ceiling(pixels - 1e-6);

    public static WindowPlacement Centered(FitScreen screen, int framePixels = 0)
    {
        var scale = ScaleFor(screen);
        var size = SizeAt(scale, screen.Scaling, framePixels);
        var work = screen.WorkingArea;
        var wanted = new PixelPoint(work.X + (work.Width - size.Width) / 2, work.Y + (work.Height - size.Height) / 2);
        return new WindowPlacement(scale, size, KeepInside(work, size, wanted), Inside(work, size));
    }

    /// <summary> The window's new place on the monitor, or <c>null</c> if nothing needs to change. </summary>
    public static WindowPlacement? Refit(FitScreen screen, PixelRect window, double currentScale, bool keepInside, int framePixels = 0)
    {
        var scale = ScaleFor(screen);
        var work = screen.WorkingArea;
        // With an unchanged scale the size stays; the window only moves if asked to keep inside
        // and it is not already within the working area.
        if (Math.Abs(scale - currentScale) < 0.001)
        {
            if (!keepInside || work.Contains(window))
                return null;

            var moved = KeepInside(work, window.Size, window.Position);
            return moved == window.Position
                ? null
                : new WindowPlacement(scale, window.Size, moved, Inside(work, window.Size));
        }

        var size = SizeAt(scale, screen.Scaling, framePixels);
        var center = window.Center;
        // A new scale keeps the old centre, so the window grows or shrinks around it.
        var wanted = new PixelPoint(center.X - size.Width / 2, center.Y - size.Height / 2);
        return new WindowPlacement(scale, size, KeepInside(work, size, wanted), Inside(work, size));
    }

    public static PixelPoint KeepInside(PixelRect work, PixelSize size, PixelPoint wanted)
    {
        // A window larger than the working area ends with its right edge and its top edge inside:
        // x yields to the right bound, y to the top bound.
        var x = Math.Min(Math.Max(wanted.X, work.X), work.Right - size.Width);
        var y = Math.Max(Math.Min(wanted.Y, work.Bottom - size.Height), work.Y);
        return new PixelPoint(x, y);
    }

    private static bool Inside(PixelRect work, PixelSize size) =>
        size.Width <= work.Width && size.Height <= work.Height;
}
