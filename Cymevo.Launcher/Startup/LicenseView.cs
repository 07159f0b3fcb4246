using Cymevo.Launcher.Api;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// Everything the window and its action buttons need in one immutable snapshot - the server's truth, what
/// this machine has, what is offered, and the error something failed with.
/// </summary>
public sealed record LicenseView
{
    /// <summary>Creates an empty snapshot with no activations and nothing pending removal.</summary>
    public LicenseView() { }

    public required string LicenseId { get; init; }
    public required string Edition { get; init; }

    /// <summary>True for the validated server response; false for a license file that has no server state yet.</summary>
    public required bool FromServer { get; init; }

    /// <summary>
    /// Left unset, Status is the enum's default value. CanActivate requires it to be Active and
    /// FromServer to be true.
    /// </summary>
    public LicenseStatus Status { get; init; }
    public string? CustomerName { get; init; }
    public int? PcLimit { get; init; }
    /// <summary>
    /// Defaults to empty, so PcsInUse is 0 when no activations are set.
    /// </summary>
    public IReadOnlyList<ActivationInfo> Activations { get; init; } = [];
    public ReleaseAllowance? Releases { get; init; }
    public CalendarDate MaintenanceEnd { get; init; }

    /// <summary>When the license ends; <c>null</c> for a perpetual one.</summary>
    public DateTimeOffset? ValidUntil { get; init; }

    public LicenseModel Model { get; init; }

    /// <summary>The year the license includes, if any.</summary>
    public int? IncludedYear { get; init; }

    /// <summary>What is still waiting to be removed.</summary>
    public IReadOnlyList<RemovableInstallation> RemovalPending { get; init; } = [];

    /// <summary>What this machine makes of the license right now.</summary>
    public required ThisPcStatus ThisPc { get; init; }

    /// <summary>
    /// Null when there is no stored license. Includes is then false for every installation, and
    /// RepairTarget depends on the start decision alone.
    /// </summary>
    public StoredLicense? File { get; init; }
    public ApiProblem? Problem { get; init; }
    public StoreResult? StoreFailure { get; init; }

    /// <summary>What starting CymeVo would mean.</summary>
    public required StartDecision Start { get; init; }

    /// <summary>The installation found on this machine.</summary>
    public InstalledCymeVo? Installed { get; init; }
    public ReleaseOffer? Offer { get; init; }

    /// <summary>
    /// What Repair and Remove act on: the installation the start decision names, or else the installed one
    /// when the stored license includes it.
    /// </summary>
    public InstalledCymeVo? RepairTarget => Start.Install ?? (Installed is { } i && Includes(i) ? i : null);

    /// <summary>Whether the stored license file includes this installation's edition and year.</summary>
    public bool Includes(InstalledCymeVo install) => File?.Includes(install.Edition, install.Year) == true;

    /// <summary>
    /// Counts listed activations only and is not compared with PcLimit here.
    /// </summary>
    public int PcsInUse => Activations.Count;

    /// <summary>Whether this stored file alone permits the launch.</summary>
    public static bool RunsOnStoredFile(ThisPcStatus status) =>
        status is ThisPcStatus.Active or ThisPcStatus.ActiveOffline or ThisPcStatus.Released or ThisPcStatus.RateLimited;

    /// <summary>
    /// Both conditions must hold. The stored file's status has to permit a run, and RateLimited
    /// counts as permitting one. The start decision must also allow starting by itself.
    /// </summary>
    public bool CanStart => RunsOnStoredFile(ThisPc) && Start.CanStart;

    /// <summary>
    /// Activation needs the server's word on the license - a license file alone does not know the PC limit.
    /// </summary>
    public bool CanActivate => FromServer && Status == LicenseStatus.Active && ThisPc is ThisPcStatus.NotActivated
        or ThisPcStatus.Released or ThisPcStatus.FingerprintMismatch or ThisPcStatus.ActivationUnknown;

    /// <summary>
    /// Whether a subscription will lapse within a fortnight. A perpetual license never does.
    /// </summary>
    public bool SubscriptionEndsSoon(DateTimeOffset now) =>
        ValidUntil is { } end && end > now && end - now <= TimeSpan.FromDays(14);
}
