using System.Runtime.InteropServices;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>The OS's own message box (ADR-0008) — an OK-only dialog out before the window
/// exists, where no Avalonia dialog would be in a position to show.</summary>
internal static partial class NativeMessageBox
{
	private const uint MbOk = 0;
	/// <summary>
	/// 0x40 with MbOk (0) gives an information icon and a single OK button.
	/// </summary>
	private const uint MbIconInformation = 0x40;

	/// <summary>Blocks until dismissed; a caption from the application, never from the OS.</summary>
	public static void Show(string title, string text) =>
		MessageBoxW(IntPtr.Zero, text, title, MbIconInformation);

	/// <summary>
	/// UTF-16 marshalling matches the W entry point's wide strings.
	/// </summary>
	[LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
	private static partial int MessageBoxW(IntPtr window, string text, string caption, uint type);
}
