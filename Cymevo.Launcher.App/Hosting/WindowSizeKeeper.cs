/*
 * Keeps the main window sized and placed for its monitor. Attach centres it on the pointer's
 * monitor, hooks its Win32 messages and subscribes to moves, scale changes and monitor changes;
 * every such signal goes through PostRefit, which queues at most one background refit, and Refit
 * asks the RefitPolicy for a placement and applies it. _moving silences position events during a
 * drag, and _settling silences the events that the keeper's own scale or position change raises.
 * The hook also swallows messages that would resize or maximize the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Cymevo.Launcher.App.Views;

namespace Cymevo.Launcher.App.Hosting;

/// <summary> Keeps the window sized for its monitor: places it on first show, fits it again after a move or a change of monitors, and lets no one drag the frame or maximize the window. </summary>
internal sealed class WindowSizeKeeper
{
    /// <summary>
    /// The Win32 values of SPI_SETWORKAREA, WM_NCHITTEST and HTBORDER.
    /// </summary>
    private const int SpiSetWorkArea = 47;
    private const uint WmNcHitTest = 132;
    private const int HtBorder = 18;

    private readonly MainWindow _window;
    private readonly Func<PixelPoint?> _pointer;
    private readonly Action<Exception> _failed;
    /// <summary>
    /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE; a single refit follows the end of the
    /// drag.
    /// </summary>
    private bool _moving;
    /// <summary>
    /// True from applying a placement until a later background pass, so the PositionChanged and
    /// ScalingChanged that placement raises do not queue another refit.
    /// </summary>
    private bool _settling;
    private bool _refitPosted;
    /// <summary>
    /// The cause the queued refit will run with; Moved never overwrites a pending Shown or
    /// ScreensChanged, so keepInside is not lost when a move arrives in the same pass.
    /// </summary>
    private RefitCause _postedCause;
    private readonly RefitPolicy _policy = new();

    private WindowSizeKeeper(MainWindow window, Func<PixelPoint?> pointer, Action<Exception> failed)
    {
        _window = window;
        _pointer = pointer;
        _failed = failed;
    }

    public static WindowSizeKeeper Attach(MainWindow window, Func<PixelPoint?> pointer, Action<Exception> failed)
    {
        var keeper = new WindowSizeKeeper(window, pointer, failed);
        keeper.PlaceForFirstShow();
        Win32Properties.AddWndProcHookCallback(window, keeper.Hook);
        window.PositionChanged += (_, _) => keeper.OnMovedOrScaled();
        window.ScalingChanged += (_, _) => keeper.OnMovedOrScaled();
        window.Screens.Changed += (_, _) => keeper.PostRefit(RefitCause.ScreensChanged);
        return keeper;
    }

    public void BringOntoScreen() => Refit(RefitCause.Shown);

    /// <summary> A double click on the title bar and the system commands "Size" and "Maximize" are refused. </summary>
    public static bool IsRefused(uint message, long wParam) =>
        message == 0x00A3 // WM_NCLBUTTONDBLCLK
        || message == 0x0112 && ((int)wParam & 0xFFF0) is 0xF000 or 0xF030; // WM_SYSCOMMAND: SC_SIZE, SC_MAXIMIZE

    /// <summary> The frame's resize zones and the "Maximize" button become a plain frame. </summary>
    public static int WithoutSizing(int hit) =>
        hit is 4 or 9 or >= 10 and <= 17 ? HtBorder : hit;

    private static FitScreen FitOf(Screen screen) => new(screen.Bounds, screen.WorkingArea, screen.Scaling);

    private List<FitScreen> Screens() => _window.Screens.All.Select(FitOf).ToList();

    private void PlaceForFirstShow()
    {
        var screens = Screens();
        // The monitor under the pointer, else the primary one; with neither known the window keeps
        // its default placement.
        var screen = _pointer() is { } point ? WindowFit.ScreenAt(point, screens) : null;
        if (screen is null && _window.Screens.Primary is { } primary)
            screen = FitOf(primary);
        if (screen is not { } target)
            return;

        var placement = WindowFit.Centered(target, WindowFit.BorderFramePixels);
        _window.ApplyScale(placement.Scale);
        // Manual makes the window use the Position set here instead of its startup location.
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        _window.Position = placement.Position;
    }

    private void OnMovedOrScaled()
    {
        if (!_moving && !_settling)
            PostRefit(RefitCause.Moved);
    }

    private void PostRefit(RefitCause cause)
    {
        if (cause != RefitCause.Moved)
            _postedCause = cause;
        if (_refitPosted)
            return;

        _refitPosted = true;
        // Background priority lets a burst of events coalesce into one refit; the flag and cause
        // are reset before Refit runs, so a signal raised during it queues a fresh pass.
        Dispatcher.UIThread.Post(() =>
        {
            var posted = _postedCause;
            _refitPosted = false;
            _postedCause = RefitCause.Moved;
            Refit(posted);
        }, DispatcherPriority.Background);
    }

    private void Refit(RefitCause cause)
    {
        // Minimized, maximized or hidden windows are left alone.
        if (!_window.IsVisible || _window.WindowState != WindowState.Normal)
            return;

        // FrameSize is in device-independent pixels and may be unknown, in which case the client
        // size stands in; DesktopScaling converts it to the physical pixels the policy works in.
        var frame = _window.FrameSize ?? _window.ClientSize;
        var window = new PixelRect(_window.Position, PixelSize.FromSize(frame, _window.DesktopScaling));
        if (_policy.After(cause, window, Screens(), _window.ContentScale, FramePixels()) is not { } placement)
            return;

        _settling = true;
        // Each change is applied only when it differs, so an unchanged value raises no event.
        if (Math.Abs(placement.Scale - _window.ContentScale) > 0.0001)
            _window.ApplyScale(placement.Scale);
        if (placement.Position != _window.Position)
            _window.Position = placement.Position;
        Dispatcher.UIThread.Post(() => _settling = false, DispatcherPriority.Background);
    }

    private int FramePixels()
    {
        if (_window.FrameSize is not { } frame)
            return WindowFit.BorderFramePixels;

        var border = frame - _window.ClientSize;
        // Example: a frame of 1042 × 682 around a client of 1040 × 680 at scaling 1.5 gives
        // round(2 × 1.5) = 3; zero or no frame falls back to BorderFramePixels.
        var pixels = (int)Math.Round(Math.Max(border.Width, border.Height) * _window.DesktopScaling);
        return pixels <= 0 ? WindowFit.BorderFramePixels : pixels;
    }

    private nint Hook(nint window, uint message, nint wParam, nint lParam, ref bool handled)
    {
        // No exception leaves the window procedure: it goes to the failure callback, and a failure
        // of that callback is dropped.
        try
        {
            if (IsRefused(message, wParam.ToInt64()))
            {
                handled = true;
                return IntPtr.Zero;
            }

            switch (message)
            {
                case WmNcHitTest:
                    // The default hit test decides the zone first; only sizing zones and the
                    // Maximize button are answered as a plain border, so moving by the title bar
                    // still works.
                    var hit = (int)NativeShell.DefWindowProc(window, message, wParam, lParam).ToInt64();
                    if (WithoutSizing(hit) != hit)
                    {
                        handled = true;
                        return HtBorder;
                    }
                    break;
                case 0x0231: // WM_ENTERSIZEMOVE
                    _moving = true;
                    break;
                case 0x0232: // WM_EXITSIZEMOVE
                    _moving = false;
                    PostRefit(RefitCause.Moved);
                    break;
                case 0x007E: // WM_DISPLAYCHANGE
                    PostRefit(RefitCause.ScreensChanged);
                    break;
                case 0x001A: // WM_SETTINGCHANGE
                    if (wParam.ToInt64() == SpiSetWorkArea)
                        PostRefit(RefitCause.ScreensChanged);
                    break;
            }
        }
        catch (Exception exception)
        {
            try
            {
                _failed(exception);
            }
            catch (Exception)
            {
            }
        }

        // Returning zero with handled left false lets the message go on to normal processing.
        return IntPtr.Zero;
    }
}
