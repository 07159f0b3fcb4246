using System.ComponentModel;
using System.Diagnostics;
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Launcher.Diagnostics;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>The desktop's own handler for web addresses (the default browser on Windows,
/// xdg-open elsewhere); a browser that cannot be started is only logged.</summary>
internal sealed class ShellPlatform(ILauncherLog log) : IShellPlatform
{
	public void OpenInBrowser(Uri address)
	{
		try
		{
			using Process? browser = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
		}
		catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
		{
			log.Write(LauncherLogLevel.Warning, "browser not started: " + ex.GetType().FullName);
		}
	}
}
