using System.Globalization;
using Cymevo.Launcher.Platform;
using Cymevo.Launcher.SelfUpdate;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>The start's outside seams, grouped so every path decision is testable:
/// no process started, no window opened, no message box shown, no session entered — the
/// assembly's one call site passes the real members as method groups.</summary>
internal sealed class EntrySeams
{
	/// <summary>The refusal path is checked before anything else, including the arguments.</summary>
	public required Func<TokenElevationKind> Elevation { get; init; }
	/// <summary>The OS's OK-only message box around the application's own MessageBoxW.</summary>
	public required Action<string, string> MessageBox { get; init; }
	/// <summary>Windows shows the language the message box's text is written in.</summary>
	public required CultureInfo WindowsLanguage { get; init; }
	/// <summary>Whether a start by Windows' autostart should go on.</summary>
	public required Func<bool> StartWithWindows { get; init; }
	/// <summary>The per-user launch mutex; null when another instance holds it.</summary>
	public required Func<IDisposable?> AcquireInstance { get; init; }
	/// <summary>The order that brings the running instance's window to the front.</summary>
	public required Action SignalFirst { get; init; }
	/// <summary>Whether a session is available at all.</summary>
	public required Func<bool> HasSession { get; init; }
	/// <summary>The virtualized-store probe, given its launch nonce.</summary>
	public required Func<string, bool> RunProbe { get; init; }
}

/// <summary>The way a start is decided before anything of the application runs: the elevation
/// refusal, the probe, the redundant second start, the autostart with no session.
/// <see cref="ExitCode"/> ends the process with no window, no icon, and no instance work;
/// <see cref="Instance"/> is the launch mutex the application holds while it runs.</summary>
internal sealed record EntryDecision(int? ExitCode, LauncherArguments Arguments, IDisposable? Instance);

internal static class LauncherEntry
{
	/// <summary>A start needing elevation is refused before anything else runs (ADR-0012). A
	/// start by Windows' autostart ends quietly when it should not go on, when another instance
	/// runs, or when there is no session; any other start hands itself to a running instance,
	/// or becomes the instance.</summary>
	public static EntryDecision Start(IReadOnlyList<string> args, EntrySeams seams)
	{
		// Elevation is checked before the arguments are parsed, so no mode, the probe included,
		// runs elevated.
		if (ProcessElevation.MustRefuse(seams.Elevation()))
		{
			// The message area is written in the app's own languages (ADR-0012).
			CultureInfo previous = Localization.Loc.Culture;
			try
			{
				// Loc.Culture is shared state, so it is swapped only around the box and restored
				// even if the box throws.
				Localization.Loc.Culture = Localization.Loc.For(seams.WindowsLanguage);
				seams.MessageBox("CymeVo Launcher", Localization.Loc.Get("Elevated.Text"));
			}
			finally
			{
				Localization.Loc.Culture = previous;
			}
			// No mutex was taken, so there is none to hand back.
			return new EntryDecision(1, LauncherArguments.None, null);
		}

		LauncherArguments arguments = LauncherArguments.Parse(args);
		switch (arguments.Mode)
		{
			case LauncherStartMode.Probe:
				// The probe takes no mutex, so it can run next to a running instance.
				return new EntryDecision(seams.RunProbe(arguments.ProbeNonce) ? 0 : 1, arguments, null);
			case LauncherStartMode.Background:
				if (!seams.StartWithWindows())
					return new EntryDecision(0, arguments, null);
				// Autostart never signals a running instance, so signing in does not bring the
				// window forward.
				IDisposable? ownInstance = seams.AcquireInstance();
				if (ownInstance is null)
					return new EntryDecision(0, arguments, null);
				if (!seams.HasSession())
				{
					// The mutex is released before ending, so a later manual start can take it.
					ownInstance.Dispose();
					return new EntryDecision(0, arguments, null);
				}
				return new EntryDecision(null, arguments, ownInstance);
		}

		IDisposable? instance = seams.AcquireInstance();
		if (instance is null)
		{
			// The second start ends with 0. The first instance shows its window.
			seams.SignalFirst();
			return new EntryDecision(0, arguments, null);
		}
		return new EntryDecision(null, arguments, instance);
	}
}
