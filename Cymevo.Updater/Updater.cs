using System.IO;
using System.Runtime.ExceptionServices;

namespace Cymevo.Updater;

/// <summary>
/// Installs and updates one application: a verified release, placed where the layout
/// permits, or an installation removed. An exception thrown by the caller's step hook is
/// carried out as <see cref="StepHookException"/> and rethrown on the caller's stack.
/// </summary>
public sealed class Updater
{
    private readonly UpdaterOptions _options;
    private readonly IRunningInstallationCheck _runningCheck;
    private readonly Action<UpdateStep>? _stepHook;
    private readonly IClassicRegistration _classicRegistration;
    private readonly ILauncherProbe _launcherProbe;
    private readonly ILauncherRegistration _launcherRegistration;

    public const string NotSupportedMessage = "the updater is not supported on this platform (Windows only)";

    public Updater(UpdaterOptions options, IRunningInstallationCheck runningInstallationCheck,
        Action<UpdateStep>? stepHook = null, IClassicRegistration? classicRegistration = null,
        ILauncherProbe? launcherProbe = null, ILauncherRegistration? launcherRegistration = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(runningInstallationCheck);
        _options = options;
        _runningCheck = runningInstallationCheck;
        // The caller's hook is wrapped so that its exception can be told apart from the
        // updater's own and rethrown unchanged.
        _stepHook = stepHook is null ? null : step =>
        {
            try
            {
                stepHook(step);
            }
            catch (Exception ex)
            {
                throw new StepHookException(ex);
            }
        };
        // Absent collaborators fall back to the shared None and Unavailable instances.
        _classicRegistration = classicRegistration ?? ClassicRegistrations.None;
        _launcherProbe = launcherProbe ?? LauncherProbes.Unavailable;
        _launcherRegistration = launcherRegistration ?? LauncherRegistrations.None;
    }

    public static bool IsPlatformSupported => OperatingSystem.IsWindows();

    public UpdateResult Apply(UpdateJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Off Windows the call reports a failure instead of throwing, and nothing is touched.
        if (!OperatingSystem.IsWindows())
        {
            return new UpdateResult(HelperOutcome.IoError, NotSupportedMessage, null, null, 0, 0, null,
                RollbackState.NotNeeded);
        }

        try
        {
            // A null verified release means the install stopped before a target was verified;
            // named removals are then not attempted, and the install's result stands.
            var install = new UpdateTransaction(_options, Seams()).Run(job, out var verified);
            if (verified is null || job.Removals.Count == 0)
            {
                return install;
            }

            // The removals run whatever the install's verdict; the result names them separately.
            var results = new List<RemovalResult>(job.Removals.Count);
            foreach (var removal in job.Removals)
            {
                // Each removal gets its own transaction and runs in request order, which Removals
                // keeps.
                results.Add(new RemovalTransaction(_options, _runningCheck, _stepHook, _classicRegistration).Run(removal, verified));
            }

            return install.WithRemovals(results);
        }
        catch (StepHookException hook)
        {
            // This rethrows the hook's own exception with its original stack; the bare throw is
            // never reached and only ends the catch block.
            ExceptionDispatchInfo.Throw(hook.InnerException!);
            throw;
        }
    }

    public UpdateResult UninstallLauncher()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new UpdateResult(HelperOutcome.IoError, NotSupportedMessage, null, null, 0, 0, null,
                RollbackState.NotNeeded);
        }

        try
        {
            return new LauncherUninstallTransaction(_options, Seams()).Run();
        }
        catch (StepHookException hook)
        {
            // As in Apply, the hook's exception leaves with its own stack.
            ExceptionDispatchInfo.Throw(hook.InnerException!);
            throw;
        }
    }

    public RecoveryReport Recover()
    {
        if (!OperatingSystem.IsWindows())
        {
            return RecoveryReport.Failed(HelperOutcome.IoError, NotSupportedMessage);
        }

        try
        {
            // The Windows check above is what the recovery engine's platform attribute requires.
            return Seams().Recovery(_options).RecoverAll();
        }
        catch (StepHookException hook)
        {
            ExceptionDispatchInfo.Throw(hook.InnerException!);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable staging root is reported as a failed recovery.
            return RecoveryReport.Failed(HelperOutcome.IoError, "the staging root cannot be read: " + ex.Message);
        }
    }

    /// <summary>
    /// The seams are built per call, but every set shares the same collaborators.
    /// </summary>
    private UpdaterSeams Seams() => new(_runningCheck, _stepHook, _classicRegistration, _launcherProbe, _launcherRegistration);
}

/// <summary>
/// The collaborators every operation of one <see cref="Updater"/> shares: the running
/// installation check, the step hook, the classic and launcher registrations and the
/// launcher probe.
/// </summary>
internal sealed record UpdaterSeams(
    IRunningInstallationCheck RunningCheck,
    Action<UpdateStep>? Hook,
    IClassicRegistration ClassicRegistration,
    ILauncherProbe LauncherProbe,
    ILauncherRegistration LauncherRegistration)
{
    /// <summary>
    /// Builds the recovery engine from these seams.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal RecoveryEngine Recovery(UpdaterOptions options) =>
        new(options, Hook, ClassicRegistration, RunningCheck, LauncherRegistration);
}
