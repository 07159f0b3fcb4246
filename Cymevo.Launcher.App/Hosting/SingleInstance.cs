using System.IO;
using System.IO.Pipes;
using Cymevo.Launcher.Session;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>One launcher per user (ADR-0012): a lock file in the user's launcher folder, held
/// open without sharing while the instance runs, and a local pipe on which a second start asks
/// the running instance to bring its window forward. Both work on every desktop the app runs on.</summary>
internal static class SingleInstance
{
	private static string PipeName => "valtelor.CymeVo.Launcher." + Environment.UserName;

	/// <summary>The held lock, or null when another instance holds it.</summary>
	public static IDisposable? Acquire() => Acquire(Path.Combine(SessionStore.DefaultFolder(), "launcher.lock"));

	public static IDisposable? Acquire(string path)
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		}
		catch (IOException)
		{
			return null;
		}
	}

	/// <summary>Asks the running instance to show its window; an instance that does not answer
	/// within two seconds is left alone.</summary>
	public static void SignalFirst()
	{
		// The running instance may only take the foreground when this one, which has it, allows it.
		DesktopHost.AllowOtherToTakeForeground();
		try
		{
			using NamedPipeClientStream client = new(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
			client.Connect(2000);
			client.WriteByte(1);
		}
		catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
		{
		}
	}

	/// <summary>Runs <paramref name="signalled"/> for every second start, until the token ends.</summary>
	public static Task ListenAsync(Action signalled, CancellationToken cancellationToken) => Task.Run(async () =>
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			try
			{
				await using NamedPipeServerStream server = new(PipeName, PipeDirection.In, 1,
					PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
				await server.WaitForConnectionAsync(cancellationToken);
				signalled();
			}
			catch (OperationCanceledException)
			{
				return;
			}
			catch (IOException)
			{
				// A pipe that could not be served is tried again a moment later.
				await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ContinueWith(_ => { });
			}
		}
	});
}
