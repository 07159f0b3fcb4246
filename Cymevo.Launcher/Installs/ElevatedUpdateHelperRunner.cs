using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Cymevo.Updater;

namespace Cymevo.Launcher.Installs;

/// <summary>
/// Starts <c>CymeVoUpdateHelper.exe</c> from the launcher's folder elevated (the "runas" verb) and
/// either waits for its exit code, which is a <see cref="HelperOutcome"/>, or hands over without
/// waiting. Windows only: elsewhere nothing is started and the run fails.
/// </summary>
/// <remarks>
/// The command lines are the contract the helper program reads, one verb and its values:
/// <list type="bullet">
/// <item><c>apply "&lt;job path&gt;" &lt;launcher pid&gt;</c>: apply the product job file; the
/// launcher waits for the exit code.</item>
/// <item><c>self-update "&lt;job path&gt;" &lt;launcher pid&gt;</c>: the launcher's own update; the
/// launcher ends once the helper started, the helper waits for that process id to end, applies the
/// job and starts the launcher again with <c>--after-self-update &lt;outcome&gt;</c>.</item>
/// <item><c>recover</c>: finish or roll back interrupted work under the staging root; the launcher
/// waits for the exit code.</item>
/// <item><c>recover &lt;launcher pid&gt;</c>: the same as a hand-over (the last launcher update that did
/// not finish): the helper waits for that process id to end, recovers and starts the launcher again
/// with <c>--after-self-update &lt;outcome&gt;</c>.</item>
/// </list>
/// The job path is absolute and carries no quote; the process id is a positive decimal number.
/// </remarks>
public sealed class ElevatedUpdateHelperRunner : IUpdateHelperRunner, IHelperHandOver
{
    /// <summary>Windows' answer when the user says no to the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>The helper this runner starts.</summary>
    private readonly string _helperPath;

    public ElevatedUpdateHelperRunner(string launcherDirectory)
    {
        _helperPath = Path.Combine(launcherDirectory, LauncherReleaseRules.HelperFile);
    }

    /// <summary>The command line that applies a product job, or null when the values cannot be passed.</summary>
    public static string? ApplyCommandLine(string jobPath, int launcherPid) => JobCommandLine("apply", jobPath, launcherPid);

    /// <summary>The command line of the launcher's self-update, or null when the values cannot be passed.</summary>
    public static string? SelfUpdateCommandLine(string jobPath, int launcherPid) => JobCommandLine("self-update", jobPath, launcherPid);

    /// <summary>The command line of a recovery the launcher waits for.</summary>
    public const string RecoverWaitedCommandLine = "recover";

    /// <summary>The command line of a recovery handed over, or null when the process id cannot be passed.</summary>
    public static string? RecoverCommandLine(int launcherPid) =>
        launcherPid > 0 ? "recover " + launcherPid.ToString(CultureInfo.InvariantCulture) : null;

    public async Task<HelperRun> ApplyAsync(string jobPath, int launcherPid)
    {
        var (start, exitCode) = await RunAsync(ApplyCommandLine(jobPath, launcherPid), CancellationToken.None).ConfigureAwait(false);
        return start switch
        {
            HandOverStart.Started => new HelperRun(HelperRunOutcome.Exited, exitCode),
            HandOverStart.Declined => new HelperRun(HelperRunOutcome.Declined, null),
            HandOverStart.HelperMissing => new HelperRun(HelperRunOutcome.HelperMissing, null),
            _ => new HelperRun(HelperRunOutcome.Failed, exitCode),
        };
    }

    public async Task<RecoveryRun> RecoverAsync(CancellationToken cancellationToken)
    {
        var (start, exitCode) = await RunAsync(RecoverWaitedCommandLine, cancellationToken).ConfigureAwait(false);
        return start switch
        {
            HandOverStart.Started when exitCode is { } code && Enum.IsDefined((HelperOutcome)code)
                && ((HelperOutcome)code).IsApplied() => new RecoveryRun(RecoveryRunOutcome.Recovered, exitCode),
            HandOverStart.Declined => new RecoveryRun(RecoveryRunOutcome.Declined, null),
            HandOverStart.HelperMissing => new RecoveryRun(RecoveryRunOutcome.HelperMissing, null),
            _ => new RecoveryRun(RecoveryRunOutcome.Failed, exitCode),
        };
    }

    public HandOverStart StartWithoutWaiting(string helperPath, string arguments)
    {
        var (start, process) = Start(helperPath, arguments);
        process?.Dispose();
        return start;
    }

    private async Task<(HandOverStart Start, int? ExitCode)> RunAsync(string? arguments, CancellationToken cancellationToken)
    {
        if (arguments is null)
        {
            return (HandOverStart.Failed, null);
        }

        var (start, process) = Start(_helperPath, arguments);
        if (process is null)
        {
            return (start, null);
        }

        using (process)
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return (HandOverStart.Started, process.ExitCode);
        }
    }

    private static (HandOverStart Start, Process? Process) Start(string helperPath, string arguments)
    {
        if (!OperatingSystem.IsWindows())
        {
            return (HandOverStart.Failed, null);
        }

        if (!File.Exists(helperPath))
        {
            return (HandOverStart.HelperMissing, null);
        }

        try
        {
            var process = Process.Start(new ProcessStartInfo(helperPath, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(helperPath)!,
            });
            return process is null ? (HandOverStart.Failed, null) : (HandOverStart.Started, process);
        }
        catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return (HandOverStart.Declined, null);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return (HandOverStart.Failed, null);
        }
    }

    private static string? JobCommandLine(string verb, string jobPath, int launcherPid) =>
        launcherPid > 0 && Path.IsPathFullyQualified(jobPath) && !jobPath.Contains('"')
            ? verb + " \"" + jobPath + "\" " + launcherPid.ToString(CultureInfo.InvariantCulture)
            : null;
}
