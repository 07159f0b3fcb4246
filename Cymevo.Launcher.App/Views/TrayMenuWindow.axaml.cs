using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Cymevo.Launcher.App.Design;
using Cymevo.Launcher.App.Hosting;

namespace Cymevo.Launcher.App.Views;

/// <summary>
/// One concern: the small menu that opens from the notification-area icon — <c>Open</c>
/// first above a separator, then <c>Quit</c>. A transparent, borderless, always-on-top
/// window sized to its own content, so the rounded card floats free of the flat rectangle
/// a light window would leave against the desktop.
///
/// A click anywhere outside takes the activation from the window and closes it; Escape
/// closes it from the keyboard. The keyboard moves with the pointer: arrows, Home and End
/// walk the two rows round and round, Enter picks one, and the pointer entering a row
/// gives that row keyboard focus at once.
/// </summary>
public partial class TrayMenuWindow : Window
{
    /// <summary>How long the menu waits after being shown before checking that it holds the
    /// foreground.</summary>
    public static readonly TimeSpan ForegroundCheckDelay = TimeSpan.FromMilliseconds(400);

    private PixelPoint? _anchor;
    /// <summary>
    /// Set once by whichever of Choose, Dismiss or CheckForeground runs first, so the menu raises
    /// at most one of its outcome events.
    /// </summary>
    private bool _done;
    private bool _closed;
    private bool _opensUpwards = true;

    /// <summary>Raised when the user picks Open.</summary>
    public event Action? OpenRequested;

    /// <summary>Raised when the user picks Quit.</summary>
    public event Action? QuitRequested;

    /// <summary>Raised once when the menu is gone without picking one — an outside click or
    /// Escape. <c>byKeyboard</c> is true for Escape.</summary>
    public event Action<bool>? Dismissed;

    /// <summary>Raised once when the menu never took the foreground. The window has already
    /// closed, without running <see cref="Dismissed"/>.</summary>
    public event Action? NotActivated;

    /// <summary>The menu's actions, in order.</summary>
    public IReadOnlyList<Button> Items => [OpenItem, QuitItem];

    /// <summary>The point the menu was last anchored to — the tray icon. Null until the
    /// first <see cref="ShowAt"/>.</summary>
    public PixelPoint? Anchor => _anchor;

    /// <summary>Whether this window is the screen's foreground window. Injected where a test
    /// needs the outcome without managing an unrelated window's foreground state.</summary>
    internal Func<bool> IsForeground { get; set; }

    public TrayMenuWindow()
    {
        InitializeComponent();

        // Windows draws no corners under a borderless window: the card's own rounded corners
        // would sit against a straight rectangle of the window's fill. A transparent window
        // gives the card's corners the desktop behind them instead.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        OpenItem.Click += (_, _) => Choose(OpenRequested);
        QuitItem.Click += (_, _) => Choose(QuitRequested);

        // Keyboard focus follows the pointer onto the row it enters.
        foreach (var item in Items)
            item.PointerEntered += (_, _) => item.Focus(NavigationMethod.Pointer);

        // Window-level and tunnelling, so Escape and the arrows are seen before the focused
        // button's own handling.
        AddHandler(KeyDownEvent, OnKeyDownFirst, RoutingStrategies.Tunnel);

        Deactivated += (_, _) => Dismiss(byKeyboard: false);

        // The panel appears from the direction the menu opened in.
        Opened += (_, _) => Motion.Appear(MenuPanel, _opensUpwards ? 4 : -4);
        Closed += (_, _) => _closed = true;

        // Only a Windows handle can be compared with the foreground window; elsewhere the menu
        // counts as foreground, so the check never closes it.
        IsForeground = () =>
            TryGetPlatformHandle() is { HandleDescriptor: "HWND" } h
                ? NativeShell.GetForegroundWindow() == h.Handle
                : true;
    }

    /// <summary>Shows the menu at <paramref name="anchor"/>, on the screen the anchor is on.
    /// <paramref name="byKeyboard"/> takes focus onto <c>Open</c> at once, since there is no
    /// pointer over it for a pick to follow.</summary>
    public void ShowAt(PixelPoint anchor, bool byKeyboard)
    {
        // The first position keeps the window on the anchor's screen; the arrange pass then
        // places it against that screen's working area.
        _anchor = anchor;
        // With no screen containing the anchor, a 1×1 screen at the anchor at scale 1 stands in,
        // and Inside then returns the anchor unchanged.
        var screen = ScreenOf(anchor) ?? new FitScreen(
            new PixelRect(anchor.X, anchor.Y, 1, 1), new PixelRect(anchor.X, anchor.Y, 1, 1), 1);
        Position = Inside(anchor, screen.Bounds);
        Show();
        Activate();

        if (byKeyboard)
            OpenItem.Focus(NavigationMethod.Directional);

        // Whether the menu took the foreground is checked once the wait is over.
        DispatcherTimer.RunOnce(CheckForeground, ForegroundCheckDelay);
    }

    /// <summary>The wait's end. A menu that still does not hold the foreground was not
    /// activated; one the user meanwhile dismissed has nothing left to report. Internal so a
    /// test does not have to wait the wait out.</summary>
    internal void CheckForeground()
    {
        if (_done || _closed || IsForeground())
            return;

        // Set before Close, so the Deactivated that closing raises finds the menu done and does
        // not also raise Dismissed.
        _done = true;
        Close();
        NotActivated?.Invoke();
    }

    protected override void ArrangeCore(Rect finalRect)
    {
        base.ArrangeCore(finalRect);

        // Placed after arrange, when the panel's measured size is known. The position is
        // assigned only when it changes, so a window that has settled stops moving.
        if (_anchor is { } anchor && ScreenOf(anchor) is { } screen)
        {
            var scale = screen.Scaling;
            // Rounded up so the window never falls short of its content: 192.5 wide at scale 1.5
            // gives 288.75, so 289 pixels.
            var size = new PixelSize(
                (int)Math.Ceiling(finalRect.Width * scale), (int)Math.Ceiling(finalRect.Height * scale));
            // The 8-unit margin scales with the screen: 10 pixels at 1.25.
            var placed = TrayMenuPlacement.Place(anchor, size, screen.WorkingArea, (int)Math.Round(TrayMenuPlacement.Gap * scale));
            // This direction drives the appear motion; it stays true until the first arrange with
            // a known screen.
            _opensUpwards = placed.Y < anchor.Y;
            if (placed != Position)
                Position = placed;
        }
    }

    private FitScreen? ScreenOf(PixelPoint anchor)
    {
        var screens = new List<FitScreen>();
        screens.AddRange(Screens.All.Select(s => new FitScreen(s.Bounds, s.WorkingArea, s.Scaling)));
        return WindowFit.ScreenAt(anchor, screens);
    }

    /// <summary>
    /// Right and Bottom are exclusive, hence the minus one: with bounds at X 0, width 1920, a point
    /// at X 2000 clamps to 1919.
    /// </summary>
    private static PixelPoint Inside(PixelPoint point, PixelRect bounds) => new(
        Math.Clamp(point.X, bounds.X, bounds.Right - 1),
        Math.Clamp(point.Y, bounds.Y, bounds.Bottom - 1));

    private void OnKeyDownFirst(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Dismiss(byKeyboard: true);
                break;
            case Key.Up or Key.Down or Key.Home or Key.End:
                e.Handled = true;
                Move(e.Key);
                break;
        }
    }

    /// <summary>Arrows, Home and End walk the two actions round in order.</summary>
    private void Move(Key key)
    {
        var items = Items;
        // -1 when neither row has focus: Up then lands on the last row and Down on the first.
        var focused = -1;
        for (var i = 0; i < items.Count; i++)
            if (items[i].IsFocused)
                focused = i;
        var index = key switch
        {
            Key.Home => 0,
            Key.End => items.Count - 1,
            Key.Up => focused < 0 ? items.Count - 1 : (focused + items.Count - 1) % items.Count,
            _ => focused < 0 ? 0 : (focused + 1) % items.Count,
        };
        items[index].Focus(NavigationMethod.Directional);
    }

    private void Choose(Action? choice)
    {
        if (_done) return;
        _done = true;
        // The handler runs before Close and may close the window itself; the closed flag then
        // keeps it from being closed twice.
        choice?.Invoke();
        if (!_closed)
            Close();
    }

    private void Dismiss(bool byKeyboard)
    {
        if (_done) return;
        // Set before Close for the same reason: closing deactivates the window and would re-enter
        // here.
        _done = true;
        Close();
        Dismissed?.Invoke(byKeyboard);
    }
}
