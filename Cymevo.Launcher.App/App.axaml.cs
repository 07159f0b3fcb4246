using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Cymevo.Launcher.App.Hosting;
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Launcher.App.Views;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.SelfUpdate;
using Cymevo.Launcher.Session;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App;

/// <summary>The desktop application: the engine for this PC (or the configuration problem that
/// keeps it from being built), the shell, its window, the host around the window, then the start.</summary>
public sealed partial class App : Application
{
	private readonly LauncherArguments _arguments;
	private readonly IDisposable? _instance;
	private readonly CancellationTokenSource _stop = new();

	public App() : this(LauncherArguments.None, null)
	{
	}

	internal App(LauncherArguments arguments, IDisposable? instance)
	{
		_arguments = arguments;
		_instance = instance;
	}

	/// <summary>This launcher's version, three parts.</summary>
	internal static string Version =>
		typeof(App).Assembly.GetName().Version is { } v ? FormattableString.Invariant($"{v.Major}.{v.Minor}.{v.Build}") : "0.0.0";

	public override void Initialize() => AvaloniaXamlLoader.Load(this);

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			ILauncherLog log = new LauncherLogFile(Path.Combine(SessionStore.DefaultFolder(), LauncherLogFile.FileName));
			ShellViewModel shell = CreateShell(_arguments, log, new ShellPlatform(log), AppContext.BaseDirectory,
				new PreferencesStore(SessionStore.DefaultFolder()));
			MainWindow window = new() { DataContext = shell };
			DesktopHost host = new(shell, log);
			host.Attach(desktop, window);
			shell.LauncherExit = new ProcessExit(host, _instance);
			// A second start asks this instance to show its window.
			_ = SingleInstance.ListenAsync(() => Dispatcher.UIThread.Post(host.ShowWindow), _stop.Token);
			desktop.Exit += (_, _) => _stop.Cancel();
			// A start by Windows' autostart stays in the notification area until something matters.
			if (_arguments.Mode != LauncherStartMode.Background)
				host.ShowWindow();
			host.StartSchedule();
			_ = StartAsync(shell, log);
		}
		base.OnFrameworkInitializationCompleted();
	}

	/// <summary>The shell as the program builds it: with an engine for this PC, or with none and
	/// the configuration problem that kept it from being built. <paramref name="launcherDirectory"/>
	/// holds the launcher, its settings file and the update helper.</summary>
	internal static ShellViewModel CreateShell(LauncherArguments arguments, ILauncherLog log, IShellPlatform platform,
		string launcherDirectory, PreferencesStore preferences)
	{
		LauncherEngine? engine = null;
		string? problem = null;
		try
		{
			// Plain http to this PC is allowed only in a debug build (AddressRules).
			LauncherOptions? options = LauncherOptions.Read(launcherDirectory, Version, LauncherBuild.IsDebug, out problem);
			if (options is not null)
				engine = new LauncherEngine(LauncherEnvironment.ForThisPc(options, log, launcherDirectory, null, arguments));
		}
		catch (Exception ex)
		{
			// Whatever keeps the engine from being built is a configuration problem the window names.
			problem = ex.Message;
			log.Write(LauncherLogLevel.Error, "not configured: " + ex.GetType().FullName);
		}
		return new ShellViewModel(engine, platform, new Formats(TimeZoneInfo.Local), Version, problem,
			preferences, CultureInfo.CurrentUICulture);
	}

	private static async Task StartAsync(ShellViewModel shell, ILauncherLog log)
	{
		try
		{
			await shell.StartAsync();
		}
		catch (Exception ex)
		{
			log.Write(LauncherLogLevel.Error, "start-up failed: " + ex.GetType().FullName);
		}
	}
}
