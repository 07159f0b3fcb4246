/*
 * Tests how LauncherEntry.Start handles the command line and the platform checks it is given: an
 * elevated start, the probe mode, an autostart, and a second start while a first one runs. Each
 * EntrySeams delegate writes what it was asked into a Probe, so the asserts can read the message
 * box shown, how often the lock was asked for, whether the first instance was signalled and
 * whether the lock was given back. The last test plugs in SingleInstance's real lock file and
 * signal. Its order matters: the first start must hold the lock before the listener and the second
 * start run.
 */
using System.Globalization;
using System.IO;
using Cymevo.Launcher.App.Hosting;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Platform;
using Xunit;

namespace Cymevo.Launcher.App.Tests;

public sealed class LauncherEntryTests
{
    /// <summary>
    /// Passed after --probe. The probe test expects this exact string echoed back, followed by a
    /// space and the version.
    /// </summary>
    private const string Nonce = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Serves both as the record of seam calls and as the IDisposable that AcquireInstance hands
    /// back as the held lock. Dispose setting Released therefore shows that the entry gave the lock
    /// back.
    /// </summary>
    private sealed class Probe : IDisposable
    {
        public (string Title, string Text)? Box;
        public int Acquired;
        public int Signalled;
        public bool Released;
        public void Dispose() => Released = true;
    }

    /// <summary>
    /// The defaults describe a normal start: not elevated, start with Windows on, no other
    /// instance, and a session present. AcquireInstance counts each call and returns the probe as
    /// the lock, or null when otherInstance says the lock is held elsewhere. RunProbe throws unless
    /// a probe is supplied, so a test that reaches the probe by accident fails.
    /// </summary>
    private static EntrySeams Seams(Probe seen, TokenElevationKind elevation = TokenElevationKind.Default,
        bool startWithWindows = true, bool otherInstance = false, bool session = true, Func<string, bool>? probe = null,
        Func<IDisposable?>? acquire = null, Action? signal = null) => new()
    {
        Elevation = () => elevation,
        MessageBox = (title, text) => seen.Box = (title, text),
        WindowsLanguage = CultureInfo.GetCultureInfo("de-DE"),
        StartWithWindows = () => startWithWindows,
        AcquireInstance = acquire ?? (() => { seen.Acquired++; return otherInstance ? null : seen; }),
        SignalFirst = signal ?? (() => seen.Signalled++),
        HasSession = () => session,
        RunProbe = probe ?? (_ => throw new InvalidOperationException("no probe expected")),
    };

    [Fact]
    public void An_elevated_start_is_refused_in_the_windows_language_before_any_mode_runs()
    {
        Probe seen = new();
        // Captured to show that the refusal is worded in the Windows language without switching
        // the launcher's own culture.
        CultureInfo before = Loc.Culture;

        // --probe is passed on purpose: the refusal must come before any mode, and the default
        // RunProbe would throw if the probe ran.
        EntryDecision decision = LauncherEntry.Start(["--probe", Nonce], Seams(seen, TokenElevationKind.Full));

        Assert.Equal(1, decision.ExitCode);
        Assert.Equal(("CymeVo Launcher", Loc.Exact("Elevated.Text", CultureInfo.GetCultureInfo("de"))!), seen.Box);
        Assert.Same(before, Loc.Culture);
        // No acquisition proves the lock is never touched before the refusal.
        Assert.Equal(0, seen.Acquired);
    }

    [Fact]
    public void The_probe_answers_its_nonce_and_version_without_taking_the_lock()
    {
        Probe seen = new();
        // Program.AnswerProbe writes its answer to standard output. The finally puts the real
        // writer back even if Start throws.
        TextWriter console = Console.Out;
        StringWriter output = new();
        Console.SetOut(output);
        EntryDecision decision;
        try
        {
            decision = LauncherEntry.Start(["--probe", Nonce], Seams(seen, probe: Program.AnswerProbe));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Equal(0, decision.ExitCode);
        // Trim drops the line ending of the written answer.
        Assert.Equal(Nonce + " " + App.Version, output.ToString().Trim());
        Assert.Equal(0, seen.Acquired);
    }

    /// <summary>
    /// Row fields are: preference, lock held elsewhere, session, expected exit code (null means the
    /// start goes on), lock requests, and released. For example, row two has the preference on and
    /// the lock held elsewhere, so AcquireInstance returns null, the exit code is 0, there is one
    /// request and nothing is released.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, 0, 0, false)]  // start with Windows is off: nothing is taken
    [InlineData(true, true, true, 0, 1, false)]    // another instance runs: ends without signalling it
    [InlineData(true, false, false, 0, 1, true)]   // no session: the lock is given back before ending
    [InlineData(true, false, true, null, 1, false)] // a session: this start becomes the instance
    public void An_autostart_goes_on_only_with_the_preference_the_lock_and_a_session(
        bool startWithWindows, bool otherInstance, bool session, int? exitCode, int acquired, bool released)
    {
        Probe seen = new();

        EntryDecision decision = LauncherEntry.Start(["--background"], Seams(seen, startWithWindows: startWithWindows,
            otherInstance: otherInstance, session: session));

        Assert.Equal(exitCode, decision.ExitCode);
        Assert.Equal(acquired, seen.Acquired);
        Assert.Equal(released, seen.Released);
        // A background start never signals a running instance, whatever the row.
        Assert.Equal(0, seen.Signalled);
        // The decision carries the held lock (the probe) only when the start continues; otherwise
        // it carries null.
        Assert.Equal(exitCode is null ? seen : null, decision.Instance);
    }

    [Fact]
    public async Task A_second_start_brings_the_first_instance_forward_and_ends()
    {
        // A fresh temp folder per run keeps this lock apart from other runs and from any launcher
        // on the machine.
        string lockFile = Path.Combine(Path.GetTempPath(), "cymevo-app-tests-" + Guid.NewGuid().ToString("N"), "launcher.lock");
        Probe seen = new();
        EntrySeams seams = Seams(seen, acquire: () => SingleInstance.Acquire(lockFile), signal: SingleInstance.SignalFirst);
        // Keeps the test's continuation from running inline inside the listener's callback.
        TaskCompletionSource signalled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenSource stop = new();

        EntryDecision first = LauncherEntry.Start([], seams);
        // The listener starts only after the first start holds the lock, so the second start finds
        // the lock taken and signals instead.
        Task listening = SingleInstance.ListenAsync(() => signalled.TrySetResult(), stop.Token);
        EntryDecision second = LauncherEntry.Start([], seams);

        Assert.Null(first.ExitCode);
        Assert.Equal(0, second.ExitCode);
        Assert.Null(second.Instance);
        await signalled.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
        // Disposing the first instance frees the lock file, so a third Acquire must succeed.
        first.Instance!.Dispose();
        using IDisposable? third = SingleInstance.Acquire(lockFile);
        Assert.NotNull(third);
        // Cancelling ends the listener; awaiting it surfaces any exception it threw.
        stop.Cancel();
        await listening;
    }
}
