namespace Cymevo.Launcher.SelfUpdate;

/// <summary>What the update decision says — one flat answer for every screen, as <see cref="SelfUpdateStatus"/>.</summary>
/// <remarks>The launcher HELPER's twin: there is one copy of the wording and of the rules, even though the
/// two updates keep separate state.</remarks>
public sealed record LauncherUpdateStatus
{
    /// <summary>The launcher's own version — what every message says.</summary>
    public required string OwnVersion { get; init; }

    /// <summary>The version this launcher would install now — null when nothing is on offer.</summary>
    public string? Version { get; init; }

    /// <summary>It must be taken, even when <see cref="ShowBanner"/> is false.</summary>
    public bool Mandatory { get; init; }

    /// <summary>The version other launchers are not allowed to sit below.</summary>
    public string? MinSupportedVersion { get; init; }

    /// <summary>The launcher version the release the user holds needs — when known locally.</summary>
    public string? NeededByRelease { get; init; }

    /// <summary>It installs again although no newer version is on offer.</summary>
    public bool Reinstall { get; init; }

    /// <summary>One prominent offer on the start screen, dismissable.</summary>
    public bool ShowBanner { get; init; }

    /// <summary>A menu entry that starts the same install — with auto-update off, the only way.</summary>
    public bool ShowMenuEntry { get; init; }

    /// <summary>The file is taken, the start of a new launcher has not been written down yet.</summary>
    public bool UnfinishedUpdate { get; init; }

    /// <summary>What the update has to wait for on this start.</summary>
    public LauncherUpdateWait Wait { get; init; }

    public LauncherCheckKind Check { get; init; }

    /// <summary>True when there is something to take and nothing blocks it on this start — the menu entry's own test.</summary>
    public bool CanUpdateNow => Version != null && Wait == LauncherUpdateWait.None;

    /// <summary>What the banner says — null when there is no offer (<see cref="ShowBanner"/>).</summary>
    public SelfUpdateText? BannerText =>
        ShowBanner ? new SelfUpdateText(SelfUpdateTexts.Offer, Version!, OwnVersion) : null;

    public SelfUpdateText? BannerTitle =>
        ShowBanner ? new SelfUpdateText(SelfUpdateTexts.OfferTitle, Version!, OwnVersion) : null;

    public SelfUpdateText? BannerDetail =>
        ShowBanner ? new SelfUpdateText(SelfUpdateTexts.OfferDetail, Version!, OwnVersion) : null;

    /// <summary>The menu entry's text — null without one (<see cref="ShowMenuEntry"/>).</summary>
    public SelfUpdateText? MenuText =>
        ShowMenuEntry ? new SelfUpdateText(SelfUpdateTexts.MenuUpdateLauncher, Version!) : null;

    /// <summary>"Then the login window opens" — or "the version X is installed again" for a reinstall.</summary>
    public SelfUpdateText NextText => Reinstall
        ? new SelfUpdateText(SelfUpdateTexts.Reinstall)
        : new SelfUpdateText(SelfUpdateTexts.OutdatedNext);

    /// <summary>"Try again once CymeVo has ended" and its kin — null when the update need not wait.</summary>
    public SelfUpdateText? WaitText => Wait switch
    {
        LauncherUpdateWait.CymeVoRunning => new SelfUpdateText(SelfUpdateTexts.WaitCymeVo),
        LauncherUpdateWait.UpdateRunning => new SelfUpdateText(SelfUpdateTexts.UpdateRunning),
        LauncherUpdateWait.UnfinishedUpdate => new SelfUpdateText(SelfUpdateTexts.Recover),
        _ => null,
    };

    /// <summary>For the log and the tests — never shown.</summary>
    public override string ToString() =>
        $"own={OwnVersion} version={Version ?? "-"} mandatory={Mandatory} reinstall={Reinstall} " +
        $"banner={ShowBanner} menu={ShowMenuEntry} unfinished={UnfinishedUpdate} wait={Wait} check={Check}";
}

/// <summary>The inputs of the decision — all local facts, no network (start-order.md §4).</summary>
internal sealed record LauncherUpdateFacts
{
    /// <summary>The own version — a local fact, read from the build (app-update.md §14).</summary>
    public required string OwnVersion { get; init; }

    /// <summary>Whether the update may take place right now.</summary>
    public required SelfUpdateReadiness Readiness { get; init; }

    /// <summary>What release.json answered — see <see cref="LauncherCheck"/>.</summary>
    public required LauncherCheck Check { get; init; }

    /// <summary>The running launcher is below what CymeVo itself requires of it (<c>version-policy.md</c> §5.4).</summary>
    public bool Outdated { get; init; }

    /// <summary>The minimum that makes the launcher outdated — used when <see cref="Outdated"/> is set.</summary>
    public string? OutdatedMinimum { get; init; }

    /// <summary>The release the user holds needs at least this launcher — null without a release.</summary>
    public string? NeededByRelease { get; init; }

    /// <summary>A deferral is in force — the version it answers for, or null without one.</summary>
    public string? PutOff { get; init; }

    /// <summary>Automatic in the background (<c>background</c> / <c>startup</c>) rather than at the user's own wish.</summary>
    public bool Background { get; init; }

    /// <summary>The own file is taken, the switch has not been written down yet (<c>recovery.md</c>).</summary>
    public bool Unfinished { get; init; }

    /// <summary>CymeVo is running — a foreign process the updater must never touch.</summary>
    public bool CymeVoRunning { get; init; }

    /// <summary>Another helper process holds the helper lock (<c>concurrency.md</c> §5).</summary>
    public bool HelperBusy { get; init; }
}

/// <summary>The update decision (<c>app-update.md</c> §1, §4, §5) — pure, every test drives it directly.</summary>
internal static class LauncherUpdateRules
{
    public static LauncherUpdateStatus Decide(LauncherUpdateFacts f)
    {
        var check = f.Check;

        // The check's own minimum counts only when its answer was verified.
        string? checkMinimum = check.Verified ? check.MinSupportedVersion : null;
        var belowCheckMinimum = checkMinimum is not null
            && VersionText.Compare(f.OwnVersion, checkMinimum) < 0;

        var mandatory = f.Outdated || belowCheckMinimum;

        // A newer launcher is needed — because it is mandatory or because the release the user holds asks for it.
        var updateNeeded = mandatory || f.NeededByRelease is not null;

        // One decision of the launcher's own, whether there is anything to install to — an offer (start-order.md).
        var version = Offer(f.Readiness, check);
        var readyApartFromCompatibility = f.Readiness.Problem is SelfUpdatePrecondition.Holds
            or SelfUpdatePrecondition.NotChecked;
        var unverifiedCompatibility = !readyApartFromCompatibility
            || check.Kind == LauncherCheckKind.NeedsNewerLauncher || check.KeyNotTrusted;
        var reinstall = (updateNeeded && version is null) && unverifiedCompatibility;

        // What holds the update back on this start.
        var wait =
            version is not null ? Block(f)
            : (mandatory && !reinstall) ? LauncherUpdateWait.NotAvailableNow
            : LauncherUpdateWait.None;

        // The deferral hides the banner only while the offer is the same one that was deferred — a newer version breaks through.
        var deferred = version is not null
            && f.PutOff is not null
            && VersionText.Compare(version, f.PutOff) <= 0;

        return new LauncherUpdateStatus
        {
            OwnVersion = f.OwnVersion,
            Version = version,
            Mandatory = mandatory,
            MinSupportedVersion = f.Outdated ? f.OutdatedMinimum ?? checkMinimum : checkMinimum,
            NeededByRelease = f.NeededByRelease,
            Reinstall = reinstall,
            ShowBanner = version is not null && !mandatory && !deferred && !f.Background && !f.Unfinished,
            ShowMenuEntry = version is not null && !f.Background,
            UnfinishedUpdate = f.Unfinished && !f.Background,
            Wait = wait,
            Check = check.Kind,
        };
    }

    /// <summary>The version this launcher would install now — null when nothing is on offer (start-order.md).</summary>
    /// <remarks>Only a ready update and a check answered with <see cref="LauncherCheckKind.Offered"/> offer a version.</remarks>
    private static string? Offer(SelfUpdateReadiness readiness, LauncherCheck check)
    {
        if (!readiness.Holds) return null;
        return check.Kind == LauncherCheckKind.Offered ? check.Version : null;
    }

    /// <summary>What holds the update back on this start (start-order.md).</summary>
    /// <remarks>Order matters — a background run, an unfinished update, a running CymeVo, then a busy helper.</remarks>
    private static LauncherUpdateWait Block(LauncherUpdateFacts f) =>
        f.Background ? LauncherUpdateWait.Background
        : f.Unfinished ? LauncherUpdateWait.UnfinishedUpdate
        : f.CymeVoRunning ? LauncherUpdateWait.CymeVoRunning
        : f.HelperBusy ? LauncherUpdateWait.UpdateRunning
        : LauncherUpdateWait.None;
}
