/*
 * Builds the display state of one license card from a LicenseView, almost all of it once, in the
 * constructor: name, status chip, usage, installed version, validity, the offline window, the
 * offer row and a single detail message chosen by DetailFor. The start button is the exception.
 * Its state is read live, from the shell engine's view of the install directory plus a local click
 * flag, and RefreshStartState re-raises every property that depends on it. Commands hand the work
 * to HomeViewModel and the shell, and their can-execute checks read the shell's busy flag, so
 * RefreshCommands must be called when that flag changes.
 */
using System.Globalization;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// One license card on the Home screen. The Pro card
/// is <see cref="IsLarge"/>; the Basic and Lite cards are compact rows.
/// </summary>
public sealed class LicenseCardViewModel : Observable
{
    /// <summary>
    /// The owning home screen: the commands call back into it, and its Shell supplies the busy flag
    /// and the engine that StartState asks.
    /// </summary>
    readonly HomeViewModel _home;
    readonly bool _showFlow;
    readonly string _readyLabel;
    readonly int? _startYear;
    /// <summary>
    /// Set only through SetClicked; while true, StartState reports Starting even if the engine has
    /// not yet seen the program, until SetClicked(false) clears it.
    /// </summary>
    bool _clicked;

    public LicenseCardViewModel(
        HomeViewModel home,
        LicenseView card,
        bool large,
        bool showFlow,
        Formats formats,
        DateTimeOffset now)
    {
        _home = home;
        Card = card;
        IsLarge = large;
        _showFlow = showFlow;

        Name = Formats.Product(card.Edition);
        Title = card.IncludedYear is int year
            ? Loc.Format("Card.NameYear", Name, year)
            : Name;

        // Start is allowed only while StartState is Ready, so a program that is starting or
        // running disables the button as well as a busy shell.
        StartCommand = new Command(
            () => _home.StartAsync(this),
            () => Card.CanStart && !_home.Shell.IsBusy && StartState == CardStartState.Ready);
        ActivateCommand = new Command(
            () => _home.ActivateAsync(this),
            () => Card.CanActivate && !_home.Shell.IsBusy);
        OfferCommand = new Command(
            () => _home.Shell.OpenOffer(Card),
            () => Card.Offer is { Kind: not OfferKind.None } && !_home.Shell.IsBusy);

        // The offer texts are filled only when the offer carries a release; without one,
        // OfferText, OfferDate, OfferLabel and InstallLabel stay null.
        if (card.Offer is { Release: { } release } offer)
        {
            OfferText = offer.Kind == OfferKind.Update
                ? Loc.Format("Card.Offer.Update", release.Version)
                : Loc.Format("Card.Offer.NewYear", release.Version);
            OfferDate = Loc.Format("Card.Offer.Released", Formats.Day(release.ReleaseDate));
            OfferLabel = Loc.Get(offer.Kind == OfferKind.Update ? "Action.Update" : "Action.Install");
            InstallLabel = Loc.Format("Action.InstallYear", release.Year);
        }

        // Active is the only lime chip; NotActivated and any status not listed fall to the neutral
        // default. RateLimited reads "skipped" only while the stored file is still valid at now,
        // otherwise it asks for a check-in.
        var (label, kind) = card.ThisPc switch
        {
            ThisPcStatus.Active => (Loc.Get("Chip.Active"), ChipKind.Lime),
            ThisPcStatus.ActiveOffline => (Loc.Get("Chip.Offline"), ChipKind.Warn),
            ThisPcStatus.CheckInPassed => (Loc.Get("Chip.CheckIn"), ChipKind.Warn),
            ThisPcStatus.Released => (Loc.Get("Chip.Released"), ChipKind.Warn),
            ThisPcStatus.Revoked => (Loc.Get("Chip.Revoked"), ChipKind.Warn),
            ThisPcStatus.Expired => (Loc.Get("Chip.Expired"), ChipKind.Warn),
            ThisPcStatus.FingerprintMismatch => (Loc.Get("Chip.Changed"), ChipKind.Warn),
            ThisPcStatus.ActivationUnknown => (Loc.Get("Chip.Unknown"), ChipKind.Warn),
            ThisPcStatus.NoReleaseCovered => (Loc.Get("Chip.NotCovered"), ChipKind.Warn),
            ThisPcStatus.RateLimited => (Loc.Get(card.File?.IsValidAt(now) == true ? "Chip.Skipped" : "Chip.CheckIn"), ChipKind.Warn),
            ThisPcStatus.Refused => (Loc.Get("Chip.Refused"), ChipKind.Warn),
            _ => (Loc.Get("Chip.NotActivated"), ChipKind.Neutral)
        };
        ChipText = label;
        ChipKind = kind;

        // Counts appear only for server data with a known limit; for example, a limit of 2 with 1
        // in use takes the plural form with 1 and 2, and anything else reads as offline.
        Usage = card is { FromServer: true, PcLimit: { } limit }
            ? Loc.Format(limit == 1 ? "Card.Usage.One" : "Card.Usage.Many", card.PcsInUse, limit)
            : Loc.Get("Card.Usage.Offline");

        // With no installed version, the label says Classic when the offer replaces a classic
        // install, and "not installed" otherwise.
        InstalledValue = card.Installed?.Version
            ?? Loc.Get(card.Offer is { ReplacesClassic: true } ? "Card.Classic" : "Card.NotInstalled");

        // The EditionYear model never ends; other models show their end date, or a dash when none
        // is known.
        ValidUntil = card.Model == LicenseModel.EditionYear
            ? Loc.Get("Card.NoEndDate")
            : card.ValidUntil is { } until ? formats.Day(until) : "–";

        // OfflineGood needs both a valid file and a status that runs on the stored file, while
        // OfflineBad depends only on the file having lapsed; with no file both stay false.
        if (card.File is { } file)
        {
            var usable = file.IsValidAt(now);
            OfflineLabel = usable ? Loc.Get("Card.OfflineUntil") : Loc.Get("Card.CheckInWasDue");
            OfflineValue = formats.When(file.CheckInBy);
            OfflineGood = usable && LicenseView.RunsOnStoredFile(card.ThisPc);
            OfflineBad = !usable;
        }
        else
        {
            OfflineLabel = Loc.Get("Card.OfflineUntil");
            OfflineValue = "–";
        }

        // The year of the install the start plan would launch; it is reused later for the
        // "running" label.
        _startYear = card.Start.Install?.Year;
        _readyLabel = _startYear is int startYear
            ? Loc.Format("Action.StartYear", startYear)
            : Loc.Get("Action.Start");

        // CompactFor reads ChipText and Usage, so this must stay after both are set.
        Detail = DetailFor(card, formats, now);
        CompactLine = CompactFor(card, formats);
    }

    public LicenseView Card { get; }

    public string Edition => Card.Edition;
    public string Name { get; }
    public string Title { get; }
    public bool IsLarge { get; }
    public bool IsCompact => !IsLarge;
    /// <summary>
    /// The flow is hidden whenever the offer row takes its place.
    /// </summary>
    public bool ShowFlow => _showFlow && !ShowOfferRow;
    public bool FlowDimmed => !Card.CanStart;

    public string ChipText { get; }
    public ChipKind ChipKind { get; }
    public bool ChipIsLime => ChipKind == ChipKind.Lime;
    public bool ChipIsWarn => ChipKind == ChipKind.Warn;
    public bool ChipIsNeutral => ChipKind == ChipKind.Neutral;

    public string Usage { get; }

    public bool CanStart => Card.CanStart;
    public bool CanActivate => Card.CanActivate;
    /// <summary>
    /// Activate is offered only when the card cannot already start.
    /// </summary>
    public bool ShowActivate => Card.CanActivate && !Card.CanStart;

    public bool ShowInstall =>
        !Card.CanStart && !ShowActivate && Card.Offer is { Kind: OfferKind.Install };

    /// <summary>
    /// An update offer always gets the row; an install offer gets it only when the card can start,
    /// because otherwise ShowInstall shows the install button instead.
    /// </summary>
    public bool ShowOfferRow => Card.Offer is { Kind: OfferKind.Update }
        || (Card.Offer is { Kind: OfferKind.Install } && Card.CanStart);
    public string OfferText { get; }
    public string OfferDate { get; }
    public string OfferLabel { get; }
    public string InstallLabel { get; }
    public Command OfferCommand { get; }

    public CardStartState StartState
    {
        get
        {
            // With no engine, or no answer from it, the state counts as None, leaving only the
            // click flag to decide.
            var state = _home.Shell.Engine?.StartStateOf(Card.Start.Install?.Directory)
                ?? RunningStartState.None;
            // Running wins over the click flag, so once the program appears the label changes even
            // if _clicked is still true.
            if (state == RunningStartState.Running)
                return CardStartState.Running;
            return state == RunningStartState.Starting || _clicked
                ? CardStartState.Starting
                : CardStartState.Ready;
        }
    }

    public string StartLabel => StartState switch
    {
        CardStartState.Starting => Loc.Get("Action.Starting"),
        CardStartState.Running => _startYear is int year
            ? Loc.Format("Action.RunningYear", year)
            : Loc.Get("Action.Running"),
        _ => _readyLabel
    };

    public bool StartShowsState => StartState != CardStartState.Ready;

    public bool StartIsReady => StartState == CardStartState.Ready;

    /// <summary>
    /// Records a click so the button shows it is working. The actual program
    /// shows up a second or two later, on its own, so the button has to keep
    /// that for a moment instead of being clickable again at once.
    /// </summary>
    public void SetClicked(bool clicked)
    {
        _clicked = clicked;
        RefreshStartState();
    }

    /// <summary>
    /// Asks the page to read <see cref="StartState"/> again — when a click
    /// starts the wait, and when the page finds a program already running.
    /// </summary>
    public void RefreshStartState()
    {
        Raise(nameof(StartState));
        Raise(nameof(StartShowsState));
        Raise(nameof(StartIsReady));
        Raise(nameof(StartLabel));
        // StartCommand's can-execute reads StartState, so the command has to be re-queried too,
        // not just the bound properties.
        StartCommand.Refresh();
    }
    public string ActivateLabel => Loc.Get("Action.Activate");

    public string InstalledLabel => Loc.Get("Card.Installed");
    public string InstalledValue { get; }
    public string ValidLabel => Loc.Get("Card.ValidUntil");
    public string ValidUntil { get; }
    public string OfflineLabel { get; }
    public string OfflineValue { get; }
    public bool OfflineGood { get; }
    public bool OfflineBad { get; }

    public string? Detail { get; }
    public bool HasDetail => Detail is not null;
    public string CompactLine { get; }

    public Command StartCommand { get; }
    public Command ActivateCommand { get; }

    public string MarkName => Loc.Format("Mark.Edition", Name);

    /// <summary>Re-evaluates the buttons after something else changed them.</summary>
    public void RefreshCommands()
    {
        StartCommand.Refresh();
        ActivateCommand.Refresh();
        OfferCommand.Refresh();
    }

    /// <summary>
    /// Checks run in a fixed order: subscription ending, a foreign install in the way, a classic
    /// install to replace, then the per-status cases. Statuses that break out or are not listed
    /// fall through to the card's problem, then to revoked or expired text, and finally to the
    /// refused text.
    /// </summary>
    static string? DetailFor(LicenseView card, Formats formats, DateTimeOffset now)
    {
        var product = Formats.Product(card.Edition);

        // The "subscription ends" note is only shown while the card can still start.
        if (card.SubscriptionEndsSoon(now) && card.ValidUntil is { } until && card.CanStart)
            return Loc.Format("Card.Detail.SubscriptionEnds", formats.Day(until));

        if (card.Offer is { ForeignInTheWay: true, Release: { } release } && !card.CanStart)
            return Loc.Format("Card.Detail.Foreign", "CymeVo " + release.Year.ToString(CultureInfo.InvariantCulture));

        if (card.Offer is { ReplacesClassic: true, Kind: OfferKind.Install, Release: { } replaces } && !card.CanStart)
            return Loc.Format("Card.Detail.Classic", "CymeVo " + replaces.Year.ToString(CultureInfo.InvariantCulture));

        switch (card.ThisPc)
        {
            case ThisPcStatus.Active:
            case ThisPcStatus.ActiveOffline:
                if (card.Start.CanStart)
                    return Starts(card);
                if (card.Start.Verdict == StartVerdict.NotCovered)
                    return NotCovered(card, formats);
                // An install offer combined with a NotInstalled verdict gets a plain install hint
                // instead of the generic verdict message.
                if (card.Offer is { Kind: OfferKind.Install } && card.Start.Verdict == StartVerdict.NotInstalled)
                    return Loc.Format("Card.Detail.Install", product);
                return Messages.ForVerdict(card.Start.Verdict, product, formats, card.File?.CheckInBy, IncludedYear(card)).Text;

            case ThisPcStatus.CheckInPassed:
                return Loc.Get("Card.Detail.CheckInPassed");

            case ThisPcStatus.Released:
                if (card.File is { } file)
                    return file.IsValidAt(now)
                        ? Loc.Format("Card.Detail.Released", formats.When(file.CheckInBy))
                        : Loc.Format("Card.Detail.ReleasedEnded", formats.When(file.CheckInBy));
                break;

            case ThisPcStatus.RateLimited:
                if (card.File is { } stored)
                {
                    // When the stored file has already lapsed, the message names the server's
                    // retry delay, or one minute if no problem gives one.
                    if (!stored.IsValidAt(now))
                        return Loc.Format("Card.Detail.SkippedEnded", formats.When(stored.CheckInBy), Formats.Minutes(card.Problem?.RetryAfter ?? TimeSpan.FromMinutes(1)));
                    if (card.Start.CanStart)
                        return Starts(card);
                    if (card.Start.Verdict == StartVerdict.NotCovered)
                        return NotCovered(card, formats);
                    return Messages.ForVerdict(card.Start.Verdict, product, formats, stored.CheckInBy, IncludedYear(card)).Text;
                }
                break;

            case ThisPcStatus.Refused:
                if (card.StoreFailure is { } failure)
                    return Messages.ForStore(failure).Text;
                break;

            // Not activated means no detail line at all, so HasDetail is false.
            case ThisPcStatus.NotActivated:
                return null;
        }

        if (card.Problem is { } problem)
            return Messages.ForProblem(problem, formats).Text;

        return card.ThisPc switch
        {
            ThisPcStatus.Revoked => Loc.Get("Problem.license_revoked.TextNoFact"),
            ThisPcStatus.Expired => card.ValidUntil is { } which
                ? Loc.Format("Problem.license_expired.Text", formats.Day(which))
                : Loc.Get("Problem.license_expired.TextNoFact"),
            _ => Loc.Get("Card.Detail.Refused")
        };
    }

    /// <summary>
    /// The years the license covers: from the server reply, or — offline — the
    /// newest year in the stored file.
    /// </summary>
    public static int? IncludedYear(LicenseView card) =>
        card.IncludedYear ?? card.File?.NewestYear;

    /// <summary>
    /// Years as one joined list, oldest first: "2025, 2026".
    /// </summary>
    public static string Years(IEnumerable<int> years) =>
        string.Join(", ", years.Distinct().Order().Select(y => y.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// A pending removal is checked first and needs Start.Install, whose year the message names;
    /// after that comes an upgrade note for EditionYear cards with no offer, and otherwise null.
    /// </summary>
    static string? Starts(LicenseView card)
    {
        if (card.RemovalPending is { Count: > 0 } removable && card.Start.Install is not null)
        {
            return Loc.Format(
                "Card.RemovePending.Text",
                Years(removable.Select(r => r.Year)),
                card.Start.Install.Year);
        }

        if (card.Model == LicenseModel.EditionYear && card.Offer is { Kind: OfferKind.None, Upgrade: { } upgrade })
            return Loc.Format("Card.Detail.Upgrade", upgrade.Year);
        return null;
    }

    /// <summary>
    /// The license does not cover the year the install program is of.
    ///
    /// If a newer program of the same edition has been
    /// released, installing it is the fix, and the card says so.
    /// </summary>
    static string? NotCovered(LicenseView card, Formats formats)
    {
        // Without any known included year, the generic NotCovered verdict text is used.
        if (IncludedYear(card) is not { } included)
            return Messages.ForVerdict(StartVerdict.NotCovered, Formats.Product(card.Edition), formats, card.File?.CheckInBy).Text;

        // Example: included 2026, install offer for 2026, installed 2025, which gives the upgraded
        // text naming 2026 and 2025.
        if (card.Offer is { Kind: OfferKind.Install, Release: { Year: var released } }
            && released == included
            && card.Installed is { } installed
            && installed.Year != included)
        {
            return Loc.Format("Start.NotCovered.Upgraded.Text", included, installed.Year);
        }

        return Loc.Format("Start.NotCovered.Text", included);
    }

    /// <summary>
    /// Revoked, expired and not-activated cards get their own compact wording; every other status
    /// reuses ChipText.
    /// </summary>
    string CompactFor(LicenseView card, Formats formats)
    {
        var chip = card.ThisPc switch
        {
            ThisPcStatus.Revoked => Loc.Get("Card.Compact.Revoked"),
            ThisPcStatus.Expired => card.ValidUntil is { } until
                ? Loc.Format("Card.Compact.ExpiredOn", formats.Day(until))
                : Loc.Get("Card.Compact.Expired"),
            ThisPcStatus.NotActivated => Loc.Get("Card.Compact.NotActivated"),
            _ => ChipText
        };
        // The status and the Usage text are joined with a middle dot into one row line.
        return chip + " · " + Usage;
    }
}
