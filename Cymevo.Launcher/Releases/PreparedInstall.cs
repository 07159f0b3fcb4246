using System.Globalization;
using System.Text.Json;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Startup;
using Cymevo.Licensing;
using Cymevo.Updater;

namespace Cymevo.Launcher.Releases;

/// <summary>
/// What <see cref="ReleaseInstaller.PrepareAsync"/> concluded, and — when it worked — the work all but
/// its final step has already been done for. There is no “Please wait... Installing...” screen and no
/// second round trip. The caller shows the facts in <see cref="Prepared"/>, takes consent, and calls
/// <see cref="ReleaseInstaller.InstallAsync"/> with it.
/// </summary>
public sealed record PrepareResult(
    InstallOutcome Outcome,
    PreparedInstall? Prepared = null,
    ApiProblem? Problem = null)
{
    /// <summary>True if <see cref="Prepared"/> can be committed.</summary>
    public bool IsReady => Outcome == InstallOutcome.Ready && Prepared is not null;

    /// <summary>The manifest's <c>minLauncherVersion</c>, verbatim; <c>null</c> if it did not parse.</summary>
    public string? MinLauncherVersion { get; init; }

    /// <summary>
    /// Diagnostic text only, e.g. the outcome name alone when there is no problem, or the outcome
    /// and then the problem after one space.
    /// </summary>
    public override string ToString() => Outcome + (Problem is null ? "" : " " + Problem);
}

/// <summary>
/// The outcome of an actual installation attempt — one that the helper run (or its pre-flight) has
/// answered. On <see cref="IsInstalled"/> the computer has been changed and re-discovered; otherwise
/// it has not, and the screen shows a helpline, never a layer.
/// </summary>
public sealed record InstallResult(
    InstallOutcome Outcome,
    ApiProblem? Problem = null,
    HelperOutcome? Helper = null,
    int? ExitCode = null,
    int? HttpStatus = null)
{
    /// <summary>The re-discovered snapshot; present only when <see cref="IsInstalled"/>.</summary>
    public LauncherSnapshot? Snapshot { get; init; }

    /// <summary>
    /// Classic installations the helper removed durably while completing the install — having
    /// verified the primary Cymevo mirror and kept it untouched (its plan proves that). The
    /// controller clears them from its persisted pending-removal store once they re-discover under
    /// the public path; a helper that voids its report keeps them queued for the next prepare.
    /// Carried in reports only — never the prepared plan that is handed to another process.
    /// </summary>
    public IReadOnlyList<RemovalReport> Removals { get; init; } = [];

    /// <summary>True when the install worked.</summary>
    public bool IsInstalled => Outcome is InstallOutcome.Installed or InstallOutcome.InstalledCleanupPending;

    /// <summary>True when holding a reinstall ticket to press could plausibly fix this.</summary>
    public bool OffersRepair =>
        Outcome == InstallOutcome.DownloadDamaged
        || (Outcome == InstallOutcome.HelperRefused
            && Helper is HelperOutcome.FileMissing or HelperOutcome.VerifyFailed);

    /// <summary>
    /// Each part appears only when its value is set. Numbers use the invariant culture so logs read
    /// the same on every locale, e.g. "… exit=3 http=503".
    /// </summary>
    public override string ToString() =>
        Outcome + (Problem is null ? "" : " " + Problem)
        + (Helper is null ? "" : " helper=" + HelperOutcomeNames.ContractName(Helper.Value))
        + (ExitCode is null ? "" : " exit=" + ExitCode.Value.ToString(CultureInfo.InvariantCulture))
        + (HttpStatus is null ? "" : " http=" + HttpStatus.Value.ToString(CultureInfo.InvariantCulture));
}

/// <summary>
/// A plan that has been made and checked, but not yet executed. It is every screen-relevant fact
/// about the install — what this launcher would install, how much will be downloaded, what leaves the
/// disk with it — and nothing else. The launch action is not here; that is a separate decision, taken
/// after a successful install, and it is not offered for rollbacks.
/// </summary>
public sealed class PreparedInstall
{
    /// <summary>
    /// Internal, so only this assembly creates prepared plans; the public way to record consent is
    /// WithReplacementConfirmed.
    /// </summary>
    internal PreparedInstall(
        string licenseId,
        InstallPlan plan,
        bool replacesClassic = false,
        bool replacementConfirmed = false,
        IReadOnlyList<RemovableInstallation>? removals = null)
    {
        // Stored as given; LicenseId is expected to be the authority-validated id.
        LicenseId = licenseId;
        Plan = plan;
        ReplacesClassic = replacesClassic;
        // Confirmation only counts when there is a classic replacement to confirm. On a plan that
        // replaces nothing, WithReplacementConfirmed still yields false.
        ReplacementConfirmed = replacesClassic && replacementConfirmed;
        // A null list becomes empty, so Removals is never null and ToString can read its Count.
        Removals = removals ?? [];
    }

    /// <summary>The licence this was prepared for — the authority-validated id.</summary>
    public string LicenseId { get; }

    /// <summary>
    /// <b>Design §13 row 5.</b> Classic installations that <i>would leave</i> the computer with this
    /// install (design §4 names at most one, so one under the public path at most), so the dialog can
    /// say what is about to happen before asking. They are removed — survivable — while the commit
    /// completes the install: a user who allowed the install and cancelled on the helper's
    /// route prompt keeps their classic installation, and retrying removes and cancels again.
    /// <para>
    /// These are <b>planning evidence only</b>. The helper re-derives every removal
    /// itself, in one mode-4 process, from the plan it receives; what travels to the updater is a
    /// digest of this exact plan over its whole inventory.
    /// </para>
    /// </summary>
    public IReadOnlyList<RemovableInstallation> Removals { get; }

    /// <summary>True when this prepared plan makes a first-time classic installation leave.</summary>
    public bool ReplacesClassic { get; }

    /// <summary>True once the user has accepted exactly this replacement (fresh dialog, same nonce).</summary>
    public bool ReplacementConfirmed { get; }

    /// <summary>The same prepared plan once consent has been given — offered line, transaction and plan unchanged.</summary>
    public PreparedInstall WithReplacementConfirmed() =>
        new(LicenseId, Plan, ReplacesClassic, replacementConfirmed: true, Removals);

    /// <summary>First install, version change, or in-place completion.</summary>
    public InstallMode Mode => Plan.Mode;

    /// <summary>The release to be installed.</summary>
    public string ReleaseId => Plan.Release.Manifest.ReleaseId;

    /// <summary>Its dotted version.</summary>
    public string Version => Plan.Release.Manifest.Version;

    /// <summary>Its edition.</summary>
    public string Edition => Plan.Release.Manifest.Edition;

    /// <summary>The programme year.</summary>
    public int Year => Plan.Release.Manifest.Year!.Value;

    /// <summary>When the release was released.</summary>
    public CalendarDate ReleaseDate => CalendarDate.Parse(Plan.Release.Manifest.ReleaseDate!);

    /// <summary>Where it will be installed.</summary>
    public string InstallDirectory => Plan.Release.InstallDirectory;

    /// <summary>The installed version being replaced, or <c>null</c> on a fresh install.</summary>
    public string? InstalledVersion => Plan.Installed?.Manifest.Version;

    /// <summary>Objects that have to come over the network (0 if it is all already here).</summary>
    public int ObjectsToFetch => Plan.Fetch.Count;

    /// <summary>The size of those objects, in bytes.</summary>
    public long DownloadBytes => Plan.ObjectBytes;

    /// <summary>Files the helper will write (new, changed, or missing — identity checked).</summary>
    public int FilesToWrite => Plan.FilesToWrite;

    /// <summary>Files in the release.</summary>
    public int FilesTotal => Plan.FilesTotal;

    /// <summary>
    /// Stays internal so callers see only the screen facts. Year and ReleaseDate require the
    /// manifest to carry both values: Year reads Value on a nullable and throws if it is absent.
    /// </summary>
    internal InstallPlan Plan { get; }

    /// <summary>
    /// Log form. Removal years are joined with commas in the invariant culture, e.g. "
    /// removes=2023". The removes part is left out when the list is empty.
    /// </summary>
    public override string ToString() =>
        $"{Mode} {Version} fetch={ObjectsToFetch} write={FilesToWrite}"
        + (ReplacesClassic ? " replaces-classic" : "")
        + (Removals.Count > 0
            ? " removes=" + string.Join(",", Removals.Select(r => r.Year.ToString(CultureInfo.InvariantCulture)))
            : "");
}
