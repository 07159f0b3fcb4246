using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>The launcher's entry in the Windows notification area (ADR-0012). A hidden window of
/// its own receives the entry's clicks and Explorer's restart; a click opens the window, the
/// context menu (mouse or keyboard) asks for the open/quit menu at the entry. Windows only:
/// elsewhere the first user32 call fails with <see cref="DllNotFoundException"/>, which the host
/// catches. An entry Explorer refuses at first (as at sign-in, before the taskbar exists) is
/// tried again a few times before <see cref="Failed"/> gives it up.</summary>
internal sealed unsafe partial class NotifyAreaIcon : IDisposable
{
	/// <summary>WM_APP + 1, the message the entry's events arrive in.</summary>
	private const uint CallbackMessage = 0x8001;
	private const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetFocus = 3, NimSetVersion = 4;
	private const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifShowTip = 0x80;
	private const uint NotifyIconVersion4 = 4;
	private const uint NinSelect = 0x400, NinKeySelect = 0x401, WmContextMenu = 0x7B;
	private const int SmCxSmIcon = 49;
	private const uint WsPopup = 0x80000000;
	private const int Attempts = 5;

	private static readonly Dictionary<nint, NotifyAreaIcon> Entries = [];
	private static ushort _class;

	private readonly Action<string> _log;
	private readonly Action<TimeSpan, Action> _later;
	private readonly uint _taskbarCreated;
	private readonly nint _window;
	private readonly nint _icon;
	private string _toolTip;
	private bool _added;
	private bool _disposed;
	private int _attempt;

	public event Action? Clicked;
	public event Action<PixelPoint, bool>? MenuRequested;
	public event Action<Exception>? Failed;

	/// <param name="icon">An .ico file; its frame nearest the small-icon size is shown.</param>
	/// <param name="later">Runs an action after a wait, on this thread.</param>
	public NotifyAreaIcon(byte[] icon, string toolTip, Action<string> log, Action<TimeSpan, Action> later)
	{
		_toolTip = toolTip;
		_log = log;
		_later = later;
		IReadOnlyList<IconFile.Frame> frames = IconFile.Frames(icon);
		int side = GetSystemMetrics(SmCxSmIcon);
		IconFile.Frame frame = IconFile.Pick(frames, side > 0 ? side : 16);
		fixed (byte* bits = &icon[frame.Offset])
			_icon = CreateIconFromResourceEx(bits, (uint)frame.Length, 1, 0x00030000, side, side, 0);
		if (_icon == 0)
			throw new Win32Exception(Marshal.GetLastPInvokeError());
		_taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
		_window = CreateWindow();
		if (_window == 0)
		{
			int error = Marshal.GetLastPInvokeError();
			DestroyIcon(_icon);
			throw new Win32Exception(error);
		}
		Entries[_window] = this;
		Add();
	}

	public string ToolTip
	{
		get => _toolTip;
		set
		{
			_toolTip = value;
			if (_added)
			{
				NotifyIconData data = Data(NifTip | NifShowTip);
				Shell_NotifyIconW(NimModify, &data);
			}
		}
	}

	/// <summary>Gives the keyboard focus back to the entry, as after Escape in its menu.</summary>
	public void ReturnFocus()
	{
		if (!_added)
			return;
		NotifyIconData data = Data(0);
		Shell_NotifyIconW(NimSetFocus, &data);
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		if (_added)
		{
			NotifyIconData data = Data(0);
			Shell_NotifyIconW(NimDelete, &data);
			_added = false;
		}
		Entries.Remove(_window);
		DestroyWindow(_window);
		DestroyIcon(_icon);
	}

	private void Add()
	{
		if (_disposed || _added)
			return;
		NotifyIconData data = Data(NifMessage | NifIcon | NifTip | NifShowTip);
		if (Shell_NotifyIconW(NimAdd, &data) == 0)
		{
			_attempt++;
			if (_attempt >= Attempts)
			{
				Failed?.Invoke(new Win32Exception("the notification area refused the entry " + _attempt + " times"));
				return;
			}
			// Explorer may not be ready yet; the waits grow 1, 2, 4, 8 seconds.
			_log("notification area entry refused, trying again");
			_later(TimeSpan.FromSeconds(1 << (_attempt - 1)), Add);
			return;
		}
		_added = true;
		_attempt = 0;
		data.Version = NotifyIconVersion4;
		Shell_NotifyIconW(NimSetVersion, &data);
	}

	private NotifyIconData Data(uint flags)
	{
		NotifyIconData data = default;
		data.Size = (uint)sizeof(NotifyIconData);
		data.Window = _window;
		data.Id = 1;
		data.Flags = flags;
		data.CallbackMessage = CallbackMessage;
		data.Icon = _icon;
		// The tip holds 127 characters and its terminating zero.
		ReadOnlySpan<char> tip = _toolTip.AsSpan(0, Math.Min(_toolTip.Length, 127));
		tip.CopyTo(new Span<char>(data.Tip, 128));
		return data;
	}

	private bool Handle(uint message, nint wParam, nint lParam)
	{
		if (message == _taskbarCreated && message != 0)
		{
			// Explorer restarted and forgot every entry.
			_added = false;
			_attempt = 0;
			Add();
			return true;
		}
		if (message != CallbackMessage)
			return false;
		// Version 4: the event in the low word of lParam, the anchor in wParam.
		uint what = (uint)(lParam.ToInt64() & 0xFFFF);
		PixelPoint anchor = new((short)(wParam.ToInt64() & 0xFFFF), (short)((wParam.ToInt64() >> 16) & 0xFFFF));
		switch (what)
		{
			case NinSelect or NinKeySelect:
				Clicked?.Invoke();
				return true;
			case WmContextMenu:
				// A menu opened by the keyboard has no pointer over the entry.
				bool byKeyboard = NativeShell.PointerPosition() is not { } pointer
					|| Math.Abs(pointer.X - anchor.X) > 4 || Math.Abs(pointer.Y - anchor.Y) > 4;
				// The process owning the foreground window may show a menu that closes on an
				// outside click.
				SetForegroundWindow(_window);
				MenuRequested?.Invoke(anchor, byKeyboard);
				return true;
		}
		return false;
	}

	private static nint CreateWindow()
	{
		nint module = GetModuleHandleW(0);
		fixed (char* name = "CymeVoNotifyArea")
		{
			if (_class == 0)
			{
				WindowClass windowClass = new()
				{
					Size = (uint)sizeof(WindowClass),
					WindowProc = &WindowProc,
					Instance = module,
					ClassName = name,
				};
				_class = RegisterClassExW(&windowClass);
				if (_class == 0)
					throw new Win32Exception(Marshal.GetLastPInvokeError());
			}
			// A hidden top-level window rather than a message-only one, so the TaskbarCreated
			// broadcast reaches it.
			return CreateWindowExW(0, name, null, WsPopup, 0, 0, 0, 0, 0, 0, module, 0);
		}
	}

	[UnmanagedCallersOnly]
	private static nint WindowProc(nint window, uint message, nint wParam, nint lParam)
	{
		if (Entries.TryGetValue(window, out NotifyAreaIcon? entry))
		{
			try
			{
				if (entry.Handle(message, wParam, lParam))
					return 0;
			}
			catch (Exception ex)
			{
				// Nothing may escape into the native window procedure.
				try { entry.Failed?.Invoke(ex); } catch (Exception) { }
				return 0;
			}
		}
		return NativeShell.DefWindowProc(window, message, wParam, lParam);
	}

	private struct NotifyIconData
	{
		public uint Size;
		public nint Window;
		public uint Id;
		public uint Flags;
		public uint CallbackMessage;
		public nint Icon;
		public fixed char Tip[128];
		public uint State;
		public uint StateMask;
		public fixed char Info[256];
		public uint Version;
		public fixed char InfoTitle[64];
		public uint InfoFlags;
		public Guid Item;
		public nint BalloonIcon;
	}

	private struct WindowClass
	{
		public uint Size;
		public uint Style;
		public delegate* unmanaged<nint, uint, nint, nint, nint> WindowProc;
		public int ClassExtra;
		public int WindowExtra;
		public nint Instance;
		public nint Icon;
		public nint Cursor;
		public nint Background;
		public char* MenuName;
		public char* ClassName;
		public nint SmallIcon;
	}

	[LibraryImport("shell32.dll")]
	private static partial int Shell_NotifyIconW(uint message, NotifyIconData* data);

	[LibraryImport("user32.dll")]
	private static partial int GetSystemMetrics(int index);

	[LibraryImport("user32.dll", SetLastError = true)]
	private static partial nint CreateIconFromResourceEx(byte* bits, uint size, int icon, uint version, int width, int height, uint flags);

	[LibraryImport("user32.dll")]
	private static partial int DestroyIcon(nint icon);

	[LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
	private static partial uint RegisterWindowMessageW(string name);

	[LibraryImport("user32.dll", SetLastError = true)]
	private static partial ushort RegisterClassExW(WindowClass* windowClass);

	[LibraryImport("user32.dll", SetLastError = true)]
	private static partial nint CreateWindowExW(uint exStyle, char* className, char* windowName, uint style,
		int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

	[LibraryImport("user32.dll")]
	private static partial int DestroyWindow(nint window);

	[LibraryImport("user32.dll")]
	private static partial int SetForegroundWindow(nint window);

	[LibraryImport("kernel32.dll")]
	private static partial nint GetModuleHandleW(nint moduleName);
}
