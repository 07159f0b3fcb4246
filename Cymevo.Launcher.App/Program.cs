using System.Globalization;
using Avalonia;
using Cymevo.Launcher.App.Hosting;
using Cymevo.Launcher.Platform;
using Cymevo.Launcher.Session;

namespace Cymevo.Launcher.App;

/// <summary>The launcher's start: the decisions of <see cref="LauncherEntry"/> over the real seams,
/// then the desktop application for a start that goes on.</summary>
internal static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		EntryDecision decision = LauncherEntry.Start(args, Seams());
		if (decision.ExitCode is { } exitCode)
			return exitCode;
		// The lock is held until the application has ended, or until an installer asks for it.
		using IDisposable? instance = decision.Instance;
		return BuildAvaloniaApp(decision).StartWithClassicDesktopLifetime(args);
	}

	public static AppBuilder BuildAvaloniaApp(EntryDecision decision) =>
		AppBuilder.Configure(() => new App(decision.Arguments, decision.Instance))
			.UsePlatformDetect()
			.WithInterFont();

	/// <summary>The outside of the start, each member the real thing for this PC.</summary>
	internal static EntrySeams Seams() => new()
	{
		// Off Windows there is no split token: the plain kind.
		Elevation = () => OperatingSystem.IsWindows() ? ProcessElevation.OfThisProcess() : TokenElevationKind.Default,
		MessageBox = NativeMessageBox.Show,
		WindowsLanguage = CultureInfo.CurrentUICulture,
		StartWithWindows = () => new PreferencesStore(SessionStore.DefaultFolder()).ReadStartWithWindows(),
		AcquireInstance = SingleInstance.Acquire,
		SignalFirst = SingleInstance.SignalFirst,
		HasSession = () => new SessionStore(SessionStore.DefaultFolder()).Read() is not null,
		RunProbe = AnswerProbe,
	};

	/// <summary>The answer the update helper reads from a newly installed launcher started with
	/// <c>--probe &lt;nonce&gt;</c>: one line on standard output, the nonce and this launcher's
	/// version. Nothing is shown, sent or read.</summary>
	internal static bool AnswerProbe(string? nonce)
	{
		Console.Out.WriteLine(nonce + " " + App.Version);
		Console.Out.Flush();
		return true;
	}
}
