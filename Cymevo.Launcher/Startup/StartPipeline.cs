using Cymevo.Launcher.Api;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// Verdict of an activation.
/// </summary>
public sealed record ActivationResult(
    ActivationOutcome Outcome,
    LauncherSnapshot? Snapshot,
    ApiProblem? Problem = null,
    StoreResult? Store = null)
{
    /// <summary>
    /// Text is the outcome name, followed by a space and the problem only when one is set. The
    /// snapshot and stored licence never appear, so the display and log line stays short.
    /// </summary>
    public override string ToString() =>
        Outcome.ToString() + (Problem is null ? "" : " " + Problem);
}

/// <summary>
/// Verdict of an early release; never a start.
/// </summary>
public sealed record ReleaseResult(
    ReleaseOutcome Outcome,
    LauncherSnapshot? Snapshot,
    ApiProblem? Problem = null,
    ReleaseAllowance? Releases = null)
{
    /// <summary>
    /// Same shape as the activation text; the snapshot and release allowance are left out.
    /// </summary>
    public override string ToString() =>
        Outcome.ToString() + (Problem is null ? "" : " " + Problem);
}

/// <summary>
/// CymeVo was started but ended early with the given exit code.
/// </summary>
public sealed record CymeVoEndedEarly(string LicenseId, InstalledCymeVo Install, int ExitCode);

/// <summary>
/// Verdict of the start sequence.
/// </summary>
public sealed record StartResult(
    StartOutcome Outcome,
    StartVerdict Verdict,
    InstalledCymeVo? Install,
    int? HelperExitCode = null,
    bool Recovered = false)
{
    /// <summary>
    /// The quick-check behind the verdict; <c>null</c> where it does not apply.
    /// </summary>
    public QuickCheckResult? QuickCheck { get; init; }

    /// <summary>
    /// Only outcome and verdict, separated by one space. Install, helper exit code, recovery flag
    /// and quick-check never appear in this text.
    /// </summary>
    public override string ToString() => $"{Outcome} {Verdict}";
}

/// <summary>
/// Verdict of a stop, with the licence status at that point.
/// </summary>
public sealed record CymeVoStop(
    string LicenseId,
    InstalledCymeVo Install,
    LicenseStatusReport Status);
