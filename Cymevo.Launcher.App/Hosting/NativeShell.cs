using System.Runtime.InteropServices;
using Avalonia;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>The few user32 calls the window code makes itself: the pointer, the default window
/// procedure and the foreground window. Windows only; elsewhere the pointer is unknown.</summary>
internal static partial class NativeShell
{
	/// <summary>The pointer in physical screen pixels, or null where it cannot be read.</summary>
	public static PixelPoint? PointerPosition()
	{
		if (!OperatingSystem.IsWindows())
			return null;
		return GetCursorPos(out CursorPoint point) != 0 ? new PixelPoint(point.X, point.Y) : null;
	}

	[LibraryImport("user32.dll", EntryPoint = "DefWindowProcW")]
	public static partial nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

	[LibraryImport("user32.dll")]
	public static partial nint GetForegroundWindow();

	[LibraryImport("user32.dll")]
	private static partial int GetCursorPos(out CursorPoint point);

	private struct CursorPoint
	{
		public int X;
		public int Y;
	}
}
