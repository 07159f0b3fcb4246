using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace Cymevo.Launcher.App.Hosting;

/// <summary> Decides which monitor the window lands on, and at what scale, after a move, a show or a change of monitors. The window's own shift (within <see cref="OwnMoveTolerance"/>) does not carry it to another monitor. </summary>
public sealed class RefitPolicy
{
    public const int OwnMoveTolerance = 2;

    private FitScreen? _decided;
    private PixelPoint? _placedAt;

    public FitScreen? Screen => _decided;

    public WindowPlacement? After(RefitCause cause, PixelRect window, IReadOnlyList<FitScreen> screens, double scale, int framePixels)
    {
        // A Moved event landing within OwnMoveTolerance of the last placement counts as the echo
        // of this policy's own Position change, so the window keeps its decided screen.
        var ownMove = cause == RefitCause.Moved
            && _placedAt is { } placedAt
            && Math.Abs(placedAt.X - window.X) <= OwnMoveTolerance
            && Math.Abs(placedAt.Y - window.Y) <= OwnMoveTolerance;

        // The remembered screen is reused only while it is still in the list; after a display
        // change ScreenFor picks afresh.
        var screen = ownMove && _decided is { } decided && screens.Contains(decided)
            ? decided
            : WindowFit.ScreenFor(window, screens);
        if (screen is not { } chosen)
            return null;

        _decided = chosen;
        // After a user move the window is only rescaled, not pushed back inside; shows and screen
        // changes also clamp it.
        var placement = WindowFit.Refit(chosen, window, scale, keepInside: cause != RefitCause.Moved, framePixels);
        // When nothing changes, the last placed point survives only an own move; otherwise it is
        // cleared so the next move is judged afresh.
        _placedAt = placement.HasValue ? placement.Value.Position : ownMove ? _placedAt : null;
        return placement;
    }
}

/// <summary> Where the window stands and how large it is. <c>Scale</c> is a factor from 1.0 down to 0.7 in steps of 0.01 (<see cref="WindowFit.ScaleFor(double,double)"/>); <c>Size</c> is in physical pixels, with the frame if <c>framePixels</c> is given. <c>Fits</c>: on the chosen monitor the window fits the working area without being cut. </summary>
public readonly record struct WindowPlacement(double Scale, PixelSize Size, PixelPoint Position, bool Fits);
