using Cymevo.Launcher.Releases;
using Cymevo.Updater;

namespace Cymevo.Launcher.Installs;

/// <summary>One recovery helper run and what it ended as.</summary>
public sealed record RecoveryRun(RecoveryRunOutcome Outcome, int? ExitCode);

/// <summary>One recommended helper run — everything the UI needs to say what happened.</summary>
public sealed record HelperRun(HelperRunOutcome Outcome, int? ExitCode)
{
    /// <summary>What the helper itself reported (only on <see cref="HelperRunOutcome.Exited"/>).</summary>
    public HelperOutcome? Helper => Outcome == HelperRunOutcome.Exited && ExitCode is int code
        && HelperOutcomeNames.All.Any(o => (int)o == code)
            ? (HelperOutcome)code : null;
}
