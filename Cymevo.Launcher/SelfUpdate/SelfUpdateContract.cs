using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Platform;
using Cymevo.Updater;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// One table serves both lookup directions. Each lookup is a linear scan over its 14 rows, so the
/// first row for an outcome or wire string wins.
/// </summary>
public static class SelfUpdateOutcomes
{
    /// <summary>
    /// One table for the return code and the wire string, so a new return code without a wire string
    /// shows at once.
    /// </summary>
    private static readonly (SelfUpdateOutcome Outcome, string Wire)[] Table =
    [
        (SelfUpdateOutcome.Ok, "ok"),
        (SelfUpdateOutcome.CleanupPending, "cleanup_pending"),
        (SelfUpdateOutcome.RemovalPending, "removal_pending"),
        (SelfUpdateOutcome.Busy, "busy"),
        (SelfUpdateOutcome.BadJob, "bad_job"),
        (SelfUpdateOutcome.BadSignature, "bad_signature"),
        (SelfUpdateOutcome.BadManifest, "bad_manifest"),
        (SelfUpdateOutcome.FolderRefused, "folder_refused"),
        (SelfUpdateOutcome.VersionRefused, "version_refused"),
        (SelfUpdateOutcome.FileMissing, "file_missing"),
        (SelfUpdateOutcome.CymevoRunning, "cymevo_running"),
        (SelfUpdateOutcome.VerifyFailed, "verify_failed"),
        (SelfUpdateOutcome.ProbeFailed, "probe_failed"),
        (SelfUpdateOutcome.IoError, "io_error"),
    ];

    /// <summary>
    /// Follows the order of the table rows, not the enum declaration order.
    /// </summary>
    public static IReadOnlyList<SelfUpdateOutcome> All { get; } = [.. Table.Select(t => t.Outcome)];

    /// <summary>
    /// The return code as a wire string.
    /// </summary>
    public static string ContractName(this SelfUpdateOutcome outcome)
    {
        foreach (var (o, wire) in Table)
        {
            if (o == outcome) { return wire; }
        }

        // Reached by an enum value that has no table row, such as a cast integer. It throws
        // instead of inventing a wire name.
        throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Not a helper outcome.");
    }

    /// <summary>
    /// A wire string that is not part of the agreed contract gives <c>null</c>.
    /// </summary>
    public static SelfUpdateOutcome? FromName(string? name)
    {
        foreach (var (outcome, wire) in Table)
        {
            // Ordinal and case-sensitive, so "OK" or "Ok" is not a wire string. A null name never
            // equals any row.
            if (string.Equals(wire, name, StringComparison.Ordinal)) { return outcome; }
        }

        // An unknown, differently cased or null name gives null, never a default outcome.
        return null;
    }

    /// <summary>
    /// The result line after the restart. A probe failure whose journal file is still there counts
    /// as another failure.
    /// </summary>
    /// <param name="outcome">The last return code.</param>
    /// <param name="ownVersion">The version now running.</param>
    /// <param name="journalLeft">The failure's journal file is still there.</param>
    public static SelfUpdateText? NoticeAfterRestart(
        SelfUpdateOutcome outcome, string ownVersion, bool journalLeft = false)
        => outcome switch
        {
            SelfUpdateOutcome.Ok or SelfUpdateOutcome.CleanupPending =>
                new SelfUpdateText(SelfUpdateTexts.Done, ownVersion),
            SelfUpdateOutcome.CymevoRunning => new SelfUpdateText(SelfUpdateTexts.FailedRunning),
            SelfUpdateOutcome.ProbeFailed when !journalLeft =>
                new SelfUpdateText(SelfUpdateTexts.FailedProbe, ownVersion),
            // A reported false start stays silent.
            SelfUpdateOutcome.VersionRefused => null,
            _ => new SelfUpdateText(SelfUpdateTexts.FailedOther, outcome.ContractName()),
        };
}

/// <summary>
/// Why the self-update button is not (yet) active, and what the shown text makes of it.
/// </summary>
public sealed class SelfUpdateReadiness
{
    /// <summary>
    /// The value before the first scan: not "cannot", but "not checked yet".
    /// </summary>
    public static readonly SelfUpdateReadiness NotChecked = new(SelfUpdatePrecondition.NotChecked, null);

    /// <summary>
    /// Internal, so outside code only gets readiness values from the precondition check or from
    /// NotChecked. Every failure built there carries a null Installed.
    /// </summary>
    internal SelfUpdateReadiness(SelfUpdatePrecondition problem, VerifiedRelease? installed)
    {
        Problem = problem;
        Installed = installed;
    }

    public SelfUpdatePrecondition Problem { get; }

    /// <summary>
    /// NotChecked counts as not holding, so the button stays off before the first scan.
    /// </summary>
    public bool Holds => Problem == SelfUpdatePrecondition.Holds;

    /// <summary>
    /// The proven installed launcher. <c>null</c> when the precondition does not hold.
    /// </summary>
    internal VerifiedRelease? Installed { get; }

    /// <summary>
    /// A short form for the accompanying text; the text itself writes the brackets and the capitals.
    /// </summary>
    public string Describe() => Problem switch
    {
        SelfUpdatePrecondition.Holds => "the preconditions hold",
        SelfUpdatePrecondition.NotChecked => "the preconditions were not looked at yet",
        SelfUpdatePrecondition.DebugBuild => "a Debug build never updates itself",
        SelfUpdatePrecondition.NotRunningFromLauncherFolder =>
            "this launcher does not run from its installation folder",
        SelfUpdatePrecondition.InstalledLauncherNotVerified =>
            "the installed launcher's manifest does not verify as a launcher release",
        SelfUpdatePrecondition.InstalledVersionDiffers =>
            "the installed launcher's version is not this launcher's",
        _ => "the update helper is missing from the launcher folder",
    };
}

/// <summary>One of the preconditions of the self-update button.</summary>
public enum SelfUpdatePrecondition
{
    /// <summary>
    /// Holds is 0, the enum's default, so an uninitialised precondition value reads as holding.
    /// </summary>
    Holds,
    NotChecked,
    DebugBuild,
    NotRunningFromLauncherFolder,
    InstalledLauncherNotVerified,
    InstalledVersionDiffers,
    /// <summary>
    /// Describe has no arm of its own for this member. Any precondition without an arm is therefore
    /// described as a missing helper.
    /// </summary>
    HelperMissing,
}
