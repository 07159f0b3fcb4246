using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Launcher.App.Views;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>The desktop host behind the single window (ADR-0012). Closing the window hides it
/// to a resident application with a notification area entry instead of ending the process;
/// the entry opens the window, its menu holds the open/quit pair, and only "Quit" — or an
/// update installer's request through <see cref="SelfUpdate.ILauncherExit"/> — ends it.</summary>
internal sealed partial class DesktopHost
{
	private readonly ShellViewModel _shell;
	private readonly ILauncherLog _log;
	private IClassicDesktopStyleApplicationLifetime? _desktop;
	private MainWindow? _window;
	private WindowSizeKeeper? _keeper;
	private NotifyAreaIcon? _icon;
	private TrayMenuWindow? _menu;
	private LicenseRefreshSchedule? _schedule;
	private bool _quitting;

	public DesktopHost(ShellViewModel shell, ILauncherLog log)
	{
		_shell = shell;
		_log = log;
	}

	/// <summary>Hooks the window, the notification area entry and the refresh schedule into the
	/// lifetime; when the entry cannot be created, the window still works on its own.</summary>
	public void Attach(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
	{
		_desktop = desktop;
		_window = window;
		// The window is hidden rather than closed, so the last window going away must not end the
		// lifetime. Only Shutdown in Quit ends it.
		desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
		_keeper = WindowSizeKeeper.Attach(window, NativeShell.PointerPosition, ex => _log.Write(LauncherLogLevel.Warning, "window message: " + ex.GetType().FullName));
		try
		{
			byte[] icon;
			// The icon is copied whole into a byte array so the asset stream is closed before the
			// entry is built.
			using (Stream resource = AssetLoader.Open(new Uri("avares://CymeVoLauncher/Assets/CymeVo.ico")))
			using (MemoryStream copy = new())
			{
				resource.CopyTo(copy);
				icon = copy.ToArray();
			}
			_icon = new NotifyAreaIcon(icon, _shell.TrayToolTip, line => _log.Write(LauncherLogLevel.Information, line), (wait, action) => DispatcherTimer.RunOnce(action, wait));
			_icon.Clicked += ShowFromNotificationArea;
			_icon.MenuRequested += OpenMenu;
			_icon.Failed += ex => _log.Write(LauncherLogLevel.Warning, "notification area: " + ex.GetType().FullName);
		}
		catch (Exception ex) when (ex is Win32Exception or InvalidDataException or IOException or DllNotFoundException or EntryPointNotFoundException)
		{
			_log.Write(LauncherLogLevel.Warning, "notification area icon not created: " + ex.GetType().FullName);
		}
		// The entry is removed and the menu closed however the lifetime ends, not only through
		// Quit.
		desktop.Exit += (_, _) => { _menu?.Close(); _icon?.Dispose(); };
		window.Closing += (_, e) =>
		{
			// Quit and an installer exit set _quitting to let the close through. An OS shutdown is
			// never held back.
			if (_quitting || e.CloseReason == WindowCloseReason.OSShutdown)
				return;
			// Cancelling keeps the same window object alive, so ShowWindow can show it again.
			e.Cancel = true;
			_shell.WindowClosing();
			window.Hide();
			_log.Write(LauncherLogLevel.Debug, "window closed to the notification area");
		};
		_shell.PropertyChanged += OnShellChanged;
		_shell.WindowWanted += ShowWindow;
		window.QuitRequested += Quit;
		// Each refresh hops onto the UI thread, so the shell is only touched there.
		_schedule = new LicenseRefreshSchedule(TimeProvider.System, token => Dispatcher.UIThread.InvokeAsync(() => _shell.RefreshInBackgroundAsync(token)), _log);
	}

	/// <summary>Starts the background license refresh schedule.</summary>
	public void StartSchedule() => _schedule?.Start();

	/// <summary>Hidden window shown, or brought to the front when it was already visible.</summary>
	public void ShowWindow()
	{
		if (_window is null)
			return;
		_window.Show();
		// Show alone does not restore a minimized window.
		if (_window.WindowState == WindowState.Minimized)
			_window.WindowState = WindowState.Normal;
		// The window is placed on a screen before it is activated, so it is visible when it gets
		// the focus.
		_keeper?.BringOntoScreen();
		_window.Activate();
		_shell.WindowShown();
	}

	/// <summary>Closes the window for good at an installer's request (ADR-0012): the close is
	/// let through instead of hiding the window to the notification area.</summary>
	public void CloseWindowForExit()
	{
		// This is set before Close, so the Closing handler lets this close through instead of
		// hiding the window.
		_quitting = true;
		_schedule?.Dispose();
		_menu?.Close();
		_window?.Close();
	}

	/// <summary>Removes the notification area entry — for upgrade callers, ahead of an update run.</summary>
	public void RemoveIcon()
	{
		_icon?.Dispose();
		_icon = null;
	}

	/// <summary>A click on the entry opens the window and lets the shell resolve the
	/// entitlement again in the background (ADR-0012).</summary>
	private void ShowFromNotificationArea()
	{
		ShowWindow();
		// The task is not awaited. Its own try/catch logs every failure, so none goes unobserved.
		RefreshWhenShownAsync();
	}

	/// <summary>The shell owns the age decisions; any failure is only logged.</summary>
	private async Task RefreshWhenShownAsync()
	{
		try
		{
			// A null result means no refresh ran, and nothing is logged.
			RefreshRunResult? result = await _shell.RefreshWhenShownAsync();
			if (result is { } refreshed)
				_log.Write(LauncherLogLevel.Debug, "window shown from the notification area: refreshed, " + refreshed);
		}
		catch (Exception ex)
		{
			_log.Write(LauncherLogLevel.Warning, "refresh when shown failed: " + ex.GetType().FullName);
		}
	}

	/// <summary>Lets any process bring its window to the foreground, so a running instance can
	/// come to the front when it is signalled; a missing API is ignored.</summary>
	public static void AllowOtherToTakeForeground()
	{
		// The return value is ignored. Only a missing library or entry point is caught.
		try { AllowSetForegroundWindow(AllowAnyProcess); }
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
	}

	/// <summary>The open/quit menu at the entry's location, by pointer or by the keyboard's
	/// context-menu key. An entry while a menu is open replaces it, so the same click
	/// toggles open and closed instead of showing a second menu behind the first.</summary>
	private void OpenMenu(Avalonia.PixelPoint anchor, bool byKeyboard)
	{
		if (_quitting)
			return;
		_menu?.Close();
		TrayMenuWindow menu = new() { DataContext = _shell };
		menu.OpenRequested += ShowFromNotificationArea;
		menu.QuitRequested += Quit;
		menu.Dismissed += withEscape =>
		{
			// An Escape puts the keyboard focus back on the entry; a mouse dismissal leaves
			// the foreground alone.
			if (withEscape)
				_icon?.ReturnFocus();
		};
		// A menu already replaced by a newer one must not clear _menu, or the newer menu would
		// lose its reference.
		menu.Closed += (_, _) => { if (ReferenceEquals(_menu, menu)) _menu = null; };
		menu.NotActivated += () => _log.Write(LauncherLogLevel.Information,
			"notification area menu closed: Windows did not give it the focus");
		_menu = menu;
		menu.ShowAt(anchor, byKeyboard);
	}

	/// <summary>Ends the application from the notification area's menu (ADR-0012): the schedule,
	/// the menu and the entry go, and the lifetime shuts down with exit code 0.</summary>
	private void Quit()
	{
		// This is set first, so OpenMenu and the Closing handler both stand aside during shutdown.
		_quitting = true;
		_log.Write(LauncherLogLevel.Debug, "quit from the notification area");
		_schedule?.Dispose();
		_menu?.Close();
		_icon?.Dispose();
		_desktop?.Shutdown(0);
	}

	private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
	{
		// _icon is null when creation failed or RemoveIcon has run.
		if (_icon is not null && e.PropertyName == nameof(ShellViewModel.TrayToolTip))
			_icon.ToolTip = _shell.TrayToolTip;
	}

	[LibraryImport("user32.dll")]
	private static partial int AllowSetForegroundWindow(uint processId);

	/// <summary>
	/// This is ASFW_ANY: every process may take the foreground.
	/// </summary>
	private const uint AllowAnyProcess = 0xFFFFFFFF;
}

/// <summary>The one size out of a group of images that belongs in a notification area
/// (ADR-0012): the smallest frame that still covers the requested side, or the largest frame
/// of all when none covers it.</summary>
public static class IconFile
{
	/// <summary>Each group's entries as the file itself describes them, in the order the group
	/// lists them — no image data decoded, and a malformed group is refused outright rather
	/// than half-read.</summary>
	public static IReadOnlyList<Frame> Frames(ReadOnlySpan<byte> icon)
	{
		// The group starts idReserved(2) idType(2) idCount(2); entries of 16 bytes follow at once.
		if (icon.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(icon) != 0 ||
			BinaryPrimitives.ReadUInt16LittleEndian(icon[2..]) != 1)
			throw new InvalidDataException("not an icon file");
		int count = BinaryPrimitives.ReadUInt16LittleEndian(icon[4..]);
		// An empty directory is refused. Three entries, for example, need at least 6 + 16 × 3 = 54
		// bytes.
		if (count == 0 || icon.Length < 6 + 16 * count)
			throw new InvalidDataException("icon directory cut short");
		List<Frame> frames = new(count);
		for (int i = 0; i < count; i++)
		{
			ReadOnlySpan<byte> entry = icon.Slice(6 + 16 * i, 16);
			// A width of 0 means 256 — the one size a single byte cannot carry.
			int side = entry[0] == 0 ? 256 : entry[0];
			// Entry layout: size in bytes at offset 8, image offset at offset 12.
			uint bytes = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
			// The offset is checked first, so icon.Length - offset cannot go negative. In a
			// 1000-byte file, offset 900 allows at most 100 bytes.
			uint offset = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
			// An image lives in the same file as the group naming it.
			if (bytes == 0 || offset > (uint)icon.Length || bytes > (uint)(icon.Length - (int)offset))
				throw new InvalidDataException("icon frame outside the file");
			// Both casts fit in an int, because each value is bounded by icon.Length.
			frames.Add(new Frame(side, (int)offset, (int)bytes));
		}
		return frames;
	}

	/// <summary>
	/// With frames 16, 32 and 48, size 20 picks 32 and size 64 picks 48. Frames never returns an
	/// empty list.
	/// </summary>
	public static Frame Pick(IReadOnlyList<Frame> frames, int size)
	{
		Frame? smallest = null;
		foreach (Frame frame in frames)
			if (frame.Size >= size && (smallest is null || frame.Size < smallest.Value.Size))
				smallest = frame;
		return smallest ?? frames.MaxBy(f => f.Size);
	}

	/// <summary>One group entry: the side it is drawn at, and where its image lives in the file.</summary>
	public readonly record struct Frame(int Size, int Offset, int Length);
}
