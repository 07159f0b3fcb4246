namespace Cymevo.Updater;

/// <summary>
/// The result of an update. <c>Outcome</c> mirrors the helper's exit code like the other result
/// types. <see cref="InstallDirectory"/>, <see cref="FilesWritten"/> and <see cref="FilesDeleted"/>
/// describe the installation's plan, and are zero where the updater never reached it, which the
/// message then says.
/// </summary>
public sealed class UpdateResult
{
    /// <summary>The per-installation removals a job requested, in request order. Empty for a job
    /// without removals.</summary>
    public IReadOnlyList<RemovalResult> Removals { get; private init; } = Array.Empty<RemovalResult>();

    /// <summary>
    /// <paramref name="version"/> is the release's own version string; null where the release's
    /// manifest is not in hand.
    /// </summary>
    internal UpdateResult(HelperOutcome outcome, string message, RecoveryReport? recovery,
        string? installDirectory, int filesWritten, int filesDeleted, string? version = null,
        RollbackState rollback = RollbackState.NotNeeded)
    {
        Rollback = rollback;
        Outcome = outcome;
        Message = message;
        Recovery = recovery;
        InstallDirectory = installDirectory;
        FilesWritten = filesWritten;
        FilesDeleted = filesDeleted;
        Version = version;
        // InstallMessage starts equal to Message; WithRemovals later sets it to the install's
        // message alone.
        InstallMessage = message;
    }

    public HelperOutcome Outcome { get; }

    public string Message { get; }

    /// <summary>
    /// The install's own message, kept whole when removals are folded in. Equal to
    /// <see cref="UpdateResult.Message"/> when no removal was requested.
    /// </summary>
    public string InstallMessage { get; private init; }

    /// <summary>The recovery report, where one was made.</summary>
    public RecoveryReport? Recovery { get; }

    public string? InstallDirectory { get; }

    /// <summary>
    /// Whether the tree was returned to its prior content (see <see cref="RollbackState"/>).
    /// Defaults to <see cref="RollbackState.NotNeeded"/>.
    /// </summary>
    public RollbackState Rollback { get; }

    public string? Version { get; }

    public int FilesWritten { get; }

    public int FilesDeleted { get; }

    /// <summary>
    /// Folds removal results into one result: a kept installation sets the job's outcome, a
    /// pending cleanup follows an applied install, otherwise the install's outcome stands.
    /// Removed names are counted, and each kept installation is named with its own verdict.
    /// </summary>
    internal UpdateResult WithRemovals(IReadOnlyList<RemovalResult> removals)
    {
        // Without removals, the same instance is returned unchanged.
        if (removals.Count == 0)
        {
            return this;
        }

        // Any kept installation makes the job an input failure; otherwise a pending cleanup in a
        // removal overrides an applied install's own outcome, and a failed install's stands.
        // Install Ok with removals Ok and CleanupPending gives CleanupPending; adding one kept
        // removal gives BadJob.
        var outcome = removals.Any(r => !r.Removed) ? HelperOutcome.BadJob
            : Outcome.IsApplied() && Outcome != HelperOutcome.CleanupPending
                && removals.Any(r => r.Outcome == HelperOutcome.CleanupPending) ? HelperOutcome.CleanupPending
            : Outcome;
        // Two of three removed and one kept appends '; removed 2 of 3 named installation(s), kept
        // ' followed by the kept release's id with its outcome name.
        var summary = $"; removed {removals.Count(r => r.Removed)} of {removals.Count} named installation(s)";
        var kept = removals.Where(r => !r.Removed).ToList();
        if (kept.Count > 0)
        {
            summary += ", kept " + string.Join(", ", kept.Select(r =>
                $"{r.ReleaseId} ({HelperOutcomeNames.ContractName(r.Outcome)})"));
        }

        // Message gains the summary while InstallMessage keeps the install's wording; the file
        // counts stay the install's own.
        return new UpdateResult(outcome, Message + summary, Recovery, InstallDirectory, FilesWritten, FilesDeleted,
                Version, Rollback)
            { Removals = removals, InstallMessage = Message };
    }
}

/// <summary>
/// The verdict on one named installation of a job. A kept installation carries its own
/// verdict and wording, never folded into the job's.
/// </summary>
public sealed class RemovalResult
{
    internal RemovalResult(string releaseId, HelperOutcome outcome, string message,
        string? installDirectory, int filesDeleted)
    {
        ReleaseId = releaseId;
        Outcome = outcome;
        Message = message;
        InstallDirectory = installDirectory;
        FilesDeleted = filesDeleted;
    }

    public string ReleaseId { get; }

    /// <summary>The removal's outcome: <see cref="HelperOutcome.Ok"/>,
    /// <see cref="HelperOutcome.CleanupPending"/> or a failure.</summary>
    public HelperOutcome Outcome { get; }

    /// <summary>True when the installation was removed, including when only its cleanup is
    /// still pending.</summary>
    public bool Removed => Outcome is HelperOutcome.Ok or HelperOutcome.CleanupPending;

    public string Message { get; }

    public string? InstallDirectory { get; }

    public int FilesDeleted { get; }
}
