using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// Start window: a card for each license, the status and the actions for
/// the card you choose.
/// </summary>
public sealed class HomeViewModel : ScreenViewModel
{
    // The notice belongs to the screen it was shown for, so an opened repair
    // or another window cannot show a leftover start or activation notice.
    private Func<Notice?>? _notice;

    public HomeViewModel(ShellViewModel shell, LauncherSnapshot snapshot, Func<Notice?>? notice)
        : base(shell)
    {
        Snapshot = snapshot;
        _notice = notice;
        var formats = shell.Formats;
        var withStartAction = true;

        var cards = new List<LicenseCardViewModel>();
        foreach (var license in snapshot.Licenses)
        {
            // A card is repairable when a license file is stored here, or when this PC is in none
            // of NotActivated, ActivationUnknown or Released.
            var isRepairable = license.File is not null
                || license.ThisPc is not (ThisPcStatus.NotActivated or ThisPcStatus.ActivationUnknown or ThisPcStatus.Released);
            // Only the first repairable card can be the main one, and only if it can start. Once a
            // repairable card has been passed, a later startable card never becomes main.
            cards.Add(new LicenseCardViewModel(this, license, large: isRepairable,
                showFlow: isRepairable && withStartAction && license.CanStart, formats, snapshot.Now));
            if (isRepairable)
                withStartAction = false;
        }
        Cards = cards;

        (Title, Subtitle) = Heading(snapshot, formats);

        // The PC manager opens as a window of its own on top of this one.
        ManagePcsCommand = new Command(
            () => Shell.Show(new ManagePcsViewModel(Shell, Snapshot)),
            () => Snapshot.IsOnline && Snapshot.Licenses.Count > 0);

        // OrderByDescending is stable, so among cards with the same CanStart the earliest in the
        // list wins.
        RepairCard = Cards.Select(c => c.Card)
                         .Where(c => c.FromServer && c.Status == LicenseStatus.Active && c.RepairTarget is not null)
                         .OrderByDescending(c => c.CanStart)
                         .FirstOrDefault();
        // Opened from the menu, so no damage count is passed.
        RepairCommand = new Command(() => Shell.OpenRepair(RepairCard, RepairReason.Menu, 0), () => RepairCard is not null && !Shell.IsBusy);

        DismissCommand = new Command(() => SetNotice(null));

        Footer = snapshot.CheckedAt is { } checkedAt
            ? Loc.Format("Footer.LastChecked", formats.When(checkedAt))
            : Loc.Get("Footer.NotChecked");
    }

    /// <summary>The snapshot this screen shows.</summary>
    public LauncherSnapshot Snapshot { get; }

    /// <summary>Big, short title above the cards.</summary>
    public string Title { get; }
    public string Subtitle { get; }

    public IReadOnlyList<LicenseCardViewModel> Cards { get; }
    public bool HasCards => Cards.Count > 0;
    public bool HasNoCards => Cards.Count == 0;
    public string EmptyTitle => Snapshot.IsOnline ? Loc.Get("Home.Empty.Title") : Loc.Get("Home.EmptyOffline.Title");
    public string EmptyText => Snapshot.IsOnline ? Loc.Get("Home.Empty.Text") : Loc.Get("Home.EmptyOffline.Text");

    /// <summary>The last-check time in the footer. Not the same as the status text.</summary>
    public string Footer { get; }

    /// <summary>
    /// Notice of this screen's own work: activation, repair or an error from the
    /// last action here.
    /// </summary>
    public Notice? Notice => _notice?.Invoke();

    /// <summary>
    /// Exposed so a rebuilt screen can carry the same notice over.
    /// </summary>
    public Func<Notice?>? NoticeFactory => _notice;

    /// <summary>
    /// Status, HasNotice, StatusIsWarn and StatusName are all derived from Notice. Each must be
    /// raised, or the view keeps stale values.
    /// </summary>
    public void SetNotice(Func<Notice?>? notice)
    {
        _notice = notice;
        Raise(nameof(Notice));
        Raise(nameof(Status));
        Raise(nameof(HasNotice));
        Raise(nameof(StatusIsWarn));
        Raise(nameof(StatusName));
    }

    /// <summary>
    /// The notice is stored as a factory, so the rebuilt screen builds its text again in the
    /// current language instead of keeping the old wording.
    /// </summary>
    public override ScreenViewModel Relocalized() => new HomeViewModel(Shell, Snapshot, _notice);

    /// <summary>
    /// A notice of this screen's own work - activation or repair - that hides the
    /// status line.
    /// </summary>
    public bool HasNotice => Notice is not null;

    /// <summary>
    /// Connection and license status in words - clock, offline, server, license
    /// that is not renewed or ending subscription - and in front
    /// of them the notice of this screen's own last action.
    /// </summary>
    public Notice Status => Notice ?? StatusOf(Snapshot, Shell.Formats);

    public bool StatusIsWarn => Status.Kind == NoticeKind.Warn;

    public string StatusName => Loc.Format("Status.Dot", Status.Title);

    public Command ManagePcsCommand { get; }

    /// <summary>
    /// The card whose install can be repaired - opened with
    /// <see cref="RepairCommand"/>. It is an active license from the server
    /// with a repair target; a card that can start is preferred.
    /// </summary>
    public LicenseView? RepairCard { get; }

    public bool HasRepair => RepairCard is not null;

    public string RepairLabel
    {
        get
        {
            var target = RepairCard?.RepairTarget;
            return target is null ? Loc.Get("Action.Repair") : Loc.Format("Action.RepairYear", target.Year);
        }
    }

    public Command RepairCommand { get; }

    /// <summary>Account page opens in the browser - the action lives in the shell.</summary>
    public Command OpenAccountCommand => Shell.OpenAccountCommand;

    /// <summary>Dismiss: without an action it would be left over until the start.</summary>
    public Command DismissCommand { get; }

    /// <summary>
    /// Start CymeVo for a license — on an activated PC. If the started install
    /// fails its quick check, the repair window opens instead of a message.
    /// </summary>
    public async Task StartAsync(LicenseCardViewModel card)
    {
        if (Shell.Engine is null)
            return;

        // The button stays in front for as long as it takes the install to come up.
        card.SetClicked(true);
        Busy(true);
        try
        {
            var result = await Shell.Engine.StartCymeVoAsync(card.Card.LicenseId, CancellationToken.None);
            if (result.Outcome == StartOutcome.NeedsRepair)
            {
                // The repairer runs the full check on its own; this one was quick.
                Shell.IsBusy = false;
                // The card copy carries this attempt's verdict and install, so the repairer starts
                // from what was just found.
                Shell.OpenRepair(card.Card with { Start = new StartDecision(result.Verdict, result.Install) },
                    RepairReason.QuickCheck, result.QuickCheck?.Damaged ?? 0);
                return;
            }
            // When ForStart returns nothing, the start counts as a success. The version is blank
            // if no install was reported.
            SetNotice(() => Messages.ForStart(result, card.Edition, Shell.Formats, card.Card.File?.CheckInBy,
                LicenseCardViewModel.IncludedYear(card.Card))
                ?? new Notice(Loc.Get("Start.Started.Title"),
                    Loc.Format("Start.Started.Text", card.Name, result.Install?.Version ?? ""),
                    NoticeKind.Info));
        }
        finally
        {
            // This also runs when the start throws, so the button and the busy state never stay
            // stuck.
            card.SetClicked(false);
            Busy(false);
        }
    }

    /// <summary>
    /// Re-evaluate every card's start state, with no network request.
    /// </summary>
    public void RefreshStartStates()
    {
        foreach (var card in Cards)
            card.RefreshStartState();
    }

    /// <summary>
    /// CymeVo ended early: the screen shows the start problem for the card
    /// of that license.
    /// </summary>
    public void OnEndedBeforeWindow(CymeVoEndedEarly ended)
    {
        // The license may have no card on this screen; then the event is ignored.
        var card = Cards.FirstOrDefault(c => c.Card.LicenseId == ended.LicenseId);
        if (card is null)
            return;
        // An early end is shown as a launch problem with a repair-first verdict, so the start
        // messages are reused.
        var stalled = new StartResult(StartOutcome.ProcessFailed, StartVerdict.Start, ended.Install, null, false);
        SetNotice(() => Messages.ForStart(stalled, card.Edition, Shell.Formats,
            card.Card.File?.CheckInBy, LicenseCardViewModel.IncludedYear(card.Card)));
    }

    /// <summary>
    /// Activation: this PC counts against the license.
    /// </summary>
    public async Task ActivateAsync(LicenseCardViewModel card)
    {
        if (Shell.Engine is null)
            return;
        Busy(true);
        try
        {
            SetNotice(() => new Notice(Loc.Get("Working.Activate.Title"),
                Loc.Format("Working.Activate.Text", card.Name), NoticeKind.Info));
            // Progress captures the synchronization context when it is built, so retry notices are
            // posted back to the context that started activation.
            var retries = new Progress<RetryNotice>(n =>
                SetNotice(() => Retrying(n)));
            var result = await Shell.Engine.ActivateAsync(card.Card.LicenseId, retries);
            switch (result.Outcome)
            {
                case ActivationOutcome.Activated:
                    // Activation returns a new snapshot, so the whole home screen is rebuilt
                    // rather than only its notice.
                    Shell.ShowHome(result.Snapshot,
                        () => new Notice(Loc.Get("Done.Activated.Title"),
                            Loc.Format("Done.Activated.Text", card.Name, Shell.Engine.PcName),
                            NoticeKind.Info));
                    break;
                case ActivationOutcome.PcLimitReached:
                    // A LimitReached result is expected to carry a problem.
                    Shell.Show(new PcLimitViewModel(Shell, Snapshot, card.Card, result.Problem!));
                    break;
                case ActivationOutcome.SessionEnded:
                    Shell.SessionEnded();
                    break;
                case ActivationOutcome.Problem:
                    // Too-old launcher - message screen; others - notice on the start screen.
                    if (result.Problem?.Code == ProblemCode.LauncherOutdated)
                        Shell.Show(MessageViewModel.LauncherOutdated(Shell, result.Problem));
                    else
                        Refresh(result.Snapshot, () => Messages.ForProblem(result.Problem!, Shell.Formats));
                    break;
                case ActivationOutcome.NotStored:
                    Refresh(result.Snapshot, () => Messages.ForStore(result.Store!));
                    break;
                case ActivationOutcome.FingerprintUnavailable:
                    SetNotice(() => Messages.FingerprintUnavailable());
                    break;
                default:
                    SetNotice(() => Shell.Unavailable(result.Problem));
                    break;
            }
        }
        finally
        {
            Busy(false);
        }
    }

    /// <summary>
    /// The screen is rebuilt only when a different snapshot came back. The same snapshot or null
    /// keeps this screen and only swaps the notice.
    /// </summary>
    private void Refresh(LauncherSnapshot? snapshot, Func<Notice?> notice)
    {
        if (snapshot is not null && !ReferenceEquals(snapshot, Snapshot))
            Shell.ShowHome(snapshot, notice);
        else
            SetNotice(notice);
    }

    /// <summary>
    /// The wait rounds up to whole seconds and never shows zero: 2.1 s reads 3.
    /// </summary>
    private static Notice Retrying(RetryNotice notice) => new(Loc.Get("Working.Retry.Title"),
        Loc.Format("Working.Retry.Text", Math.Max(1, (int)Math.Ceiling(notice.Wait.TotalSeconds)), notice.Retry, ApiTransport.MaxRetries),
        NoticeKind.Info);

    /// <summary>
    /// RepairCommand can run only when the shell is not busy, so every card's commands and the
    /// repair command are re-checked after each change.
    /// </summary>
    private void Busy(bool busy)
    {
        Shell.IsBusy = busy;
        foreach (var card in Cards)
            card.RefreshCommands();
        RepairCommand.Refresh();
    }

    private (string, string) Heading(LauncherSnapshot snapshot, Formats formats)
    {
        var cards = snapshot.Licenses;
        var pc = snapshot.PcName;
        // Without licenses, the heading tells an empty account seen online apart from a list that
        // could not be fetched.
        if (cards.Count == 0)
            return snapshot.IsOnline
                ? (Loc.Get("Home.Title.NoLicense"), Loc.Format("Home.Sub.NoLicense", snapshot.Email))
                : (Loc.Get("Home.Title.Unreachable"), Loc.Get("Home.Sub.Unreachable"));

        // The start decision is the machine's single source of truth for whether
        // a license can be launched here; the displayed status must agree with it.
        var startable = cards.FirstOrDefault(c => c.CanStart);

        if (!snapshot.IsOnline)
        {
            if (startable?.File is { } startableFile)
                return (Loc.Get("Home.Title.Offline"),
                    Loc.Format("Home.Sub.Offline", pc, formats.When(startableFile.CheckInBy)));
            // Offline with nothing startable shows the latest check-in deadline among stored
            // files, or a dash when no file is stored.
            var lastCheck = cards.Where(c => c.File is not null).Select(c => (DateTimeOffset?)c.File!.CheckInBy).Max();
            return (Loc.Get("Home.Title.CheckIn"), Loc.Format("Home.Sub.CheckIn", pc, lastCheck is { } m ? formats.When(m) : "–"));
        }

        if (startable is not null)
        {
            // The released heading is used only when every startable card is Released. Its time
            // comes from the first startable card.
            if (cards.Where(c => c.CanStart).All(c => c.ThisPc == ThisPcStatus.Released) && startable.File is { } released)
                return (Loc.Get("Home.Title.Released"), Loc.Format("Home.Sub.Released", pc, formats.When(released.CheckInBy)));
            var ready = cards.Count(c => c.CanStart);
            return (Loc.Get("Home.Title.Ready"), ready == 1 ? Loc.Format("Home.Sub.ReadyOne", pc)
                : Loc.Format("Home.Sub.ReadyMany", pc, ready));
        }
        // After startable cards the checks run in this order: active or not renewed, then
        // activatable, then nothing usable.
        if (cards.Any(c => c.ThisPc is ThisPcStatus.Active or ThisPcStatus.Refused))
            return (Loc.Get("Home.Title.Active"), Loc.Format("Home.Sub.Active", pc));
        if (cards.Any(c => c.CanActivate))
            return (Loc.Get("Home.Title.Activate"), Loc.Format("Home.Sub.Activate", pc));
        return (Loc.Get("Home.Title.NoUsable"), Loc.Format("Home.Sub.NoUsable", pc));
    }

    /// <summary>
    /// Priority order: clock, fingerprint, offline, list problem, skipped license, not renewed,
    /// ending subscription, then plain online status.
    /// </summary>
    private static Notice StatusOf(LauncherSnapshot snapshot, Formats formats)
    {
        // The clock lies: answers stop validating, so the clock goes above everything else.
        if (snapshot.ClockSkew is { } skew)
            return new Notice(Loc.Get("Status.Clock.Title"),
                Loc.Format(skew > TimeSpan.Zero ? "Status.Clock.Behind" : "Status.Clock.Ahead", Formats.Span(skew)),
                NoticeKind.Warn);
        if (snapshot.FingerprintUnavailable)
            return Messages.FingerprintUnavailable();
        if (snapshot.Offline == OfflineReason.ServerUnavailable)
            return new Notice(Loc.Get("Status.Offline.Title"), Loc.Get("Status.Offline.Text"), NoticeKind.Warn);
        // These offline reasons expect ListProblem to be set.
        if (snapshot.Offline is OfflineReason.RateLimited or OfflineReason.Problem)
            return Messages.ForProblem(snapshot.ListProblem!, formats);

        // A skipped license with a stored copy on this PC.
        var lost = snapshot.Licenses.FirstOrDefault(c => c.ThisPc == ThisPcStatus.RateLimited && c.File is not null);
        if (lost?.File is { } lostFile)
        {
            // A stored file no longer valid at the snapshot time gets the ended text with a retry
            // wait in minutes, or one minute when the problem gives none.
            var ended = !lostFile.IsValidAt(snapshot.Now);
            var text = ended
                ? Loc.Format("Card.Detail.SkippedEnded", formats.When(lostFile.CheckInBy), Formats.Minutes(lost.Problem?.RetryAfter ?? TimeSpan.FromMinutes(1)))
                : Loc.Format("Status.Skipped.Text", Formats.Product(lost.Edition), formats.When(lostFile.CheckInBy));
            return new Notice(Loc.Get("Status.Skipped.Title"), text, NoticeKind.Warn);
        }

        // The server's verdict on a license stored on this PC that was not renewed.
        var notRenewed = snapshot.Licenses.FirstOrDefault(c => c.FromServer && c.ThisPc == ThisPcStatus.Refused && c.File is not null);
        // A SigningUnavailable problem picks the signing text; any other problem, or none, picks
        // the server text.
        if (notRenewed?.File is { } notRenewedFile)
            return new Notice(Loc.Get("Status.NotRenewed.Title"),
                Loc.Format(notRenewed.Problem is { Code: ProblemCode.SigningUnavailable }
                    ? "Status.NotRenewed.Signing" : "Status.NotRenewed.Server",
                    Formats.Product(notRenewed.Edition), formats.When(notRenewedFile.CheckInBy)),
                NoticeKind.Warn);

        // Soon the subscription will end.
        var ending = snapshot.Licenses.FirstOrDefault(c => c.SubscriptionEndsSoon(snapshot.Now));
        // Only a card with ValidUntil yields this notice, and its date is shown without the time.
        if (ending?.ValidUntil is { } ends)
            return new Notice(Loc.Get("Status.Subscription.Title"),
                Loc.Format("Status.Subscription.Text", Formats.Product(ending.Edition), formats.Day(ends)), NoticeKind.Warn);

        // Without a check time, the snapshot's own time is shown.
        return new Notice(Loc.Get("Status.Online.Title"),
            Loc.Format("Status.Online.Text", formats.When(snapshot.CheckedAt ?? snapshot.Now)), NoticeKind.Info);
    }
}
