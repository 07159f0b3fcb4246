using Avalonia.Threading;
using Cymevo.Launcher.SelfUpdate;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>What an installer's ProcessExit asks of a running instance (ADR-0012, ADR-0015),
/// hopped to the UI thread every step the window touches.</summary>
internal sealed class ProcessExit(DesktopHost host, IDisposable? instance, Action<int>? exit = null) : ILauncherExit
{
	public void CloseWindow() => OnUiThread(host.CloseWindowForExit);

	public void RemoveIcon() => OnUiThread(host.RemoveIcon);

	/// <summary>
	/// This disposes the launch mutex directly, without a hop to the UI thread.
	/// </summary>
	public void ReleaseSingleInstance() => instance?.Dispose();

	public void Exit(int exitCode)
	{
		if (exit is not null)
		{
			// An injected exit replaces Environment.Exit, so the process is not ended here.
			exit(exitCode);
			return;
		}
		// Take the process down now.
		Environment.Exit(exitCode);
	}

	private static void OnUiThread(Action action)
	{
		// Invoke blocks until the action has run, so the installer's steps keep their order.
		if (Dispatcher.UIThread.CheckAccess())
			action();
		else
			Dispatcher.UIThread.Invoke(action);
	}
}
