using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>The license is activated on more PCs than it allows (<c>pc_limit_reached</c>)
/// — nothing of the product has started yet.</summary>
public sealed class PcLimitViewModel : ScreenViewModel
{
    private readonly LauncherSnapshot _snapshot;
    private ReleaseAllowance? _releases;
    private Func<Notice?> _notice;
    private bool _busy;

    public PcLimitViewModel(ShellViewModel shell, LauncherSnapshot snapshot, LicenseView card, ApiProblem problem)
        : base(shell)
    {
        _snapshot = snapshot;
        Card = card;
        Problem = problem;
        // A PC locked out answers with the allowance; only after an older backend does
        // the card remain — and with it the counter's cold state, which fills in at the
        // next check-in.
        _releases = problem.Releases ?? card.Releases;
        Product = Formats.Product(card.Edition);
        // The limit comes from the problem first, then from the card; failing both, the list
        // itself is taken as full, so three holders give a limit of 3.
        Limit = problem.PcLimit ?? card.PcLimit ?? problem.Activations.Count;
        Holders = problem.Activations
            .Select(a => new HolderViewModel(a,
                a.LastCheckInAt is { } at
                    ? Loc.Format("Limit.LastUsed", shell.Formats.WhenNoBreak(at))
                    : Loc.Get("Limit.NeverUsed"),
                a.LastCheckInAt is { } day ? shell.Formats.Day(day) : "–"))
            .ToList();
        // The first PC is preselected so Release works at once; with an empty list nothing is
        // selected and CanRelease stays false.
        if (Holders.Count > 0) Holders[0].IsSelected = true;
        foreach (var h in Holders)
            h.PropertyChanged += (_, e) =>
            {
                // Only selection changes affect the labels and the command state.
                if (e.PropertyName == nameof(HolderViewModel.IsSelected)) RaiseSelection();
            };
        ReleaseCommand = new Command(ReleaseAsync, () => CanRelease);
        NotNowCommand = new Command(() => Shell.ShowHome(_snapshot, null));
        ContactSupportCommand = new Command(Shell.OpenSupport);
    }

    public LicenseView Card { get; }
    public ApiProblem Problem { get; }
    public string Product { get; }
    public int Limit { get; }
    public IReadOnlyList<HolderViewModel> Holders { get; }
    public bool HasOneHolder => Holders.Count == 1;
    public bool HasManyHolders => Holders.Count > 1;

    public HolderViewModel? Selected => Holders.FirstOrDefault(h => h.IsSelected);

    public string Title => Limit == 1 ? Loc.Get("Limit.Title.One") : Loc.Get("Limit.Title.Many");
    public string Subtitle => Loc.Format(Limit == 1 ? "Limit.Sub.One" : "Limit.Sub.Many", Product, Limit);
    public string MoveHeading => Loc.Get("Limit.Heading");
    public string InUse => Loc.Format("Limit.InUse", Holders.Count, Limit);
    public string ChooseLabel => Loc.Get("Limit.Choose");
    public string ThisPcName => Shell.Engine?.PcName ?? _snapshot.PcName;
    public string ThisPcLabel => Loc.Get("Limit.ThisPc");
    public string FooterThisPc => Loc.Format("Footer.ThisPc", ThisPcName);
    public string WaitingLabel => Loc.Get("Limit.Waiting");
    public string KeepsWorking => Loc.Format("Limit.KeepsWorking", Selected?.Name ?? "–");
    public string ReleaseLabel => Loc.Format("Limit.Release", Selected?.Name ?? "–");
    public string NotNowLabel => Loc.Get("Action.NotNow");

    /// <summary>The move budget — delivered with the 403 from a new backend,
    /// and thereafter with every click.
    /// </summary>
    public ReleaseAllowance? Releases
    {
        get => _releases;
        private set { Set(ref _releases, value); RaiseCounter(); }
    }

    /// <summary>Moves still left this quarter — <c>0</c> until the first answer, like the
    /// count itself.</summary>
    public int MovesLeft => Releases?.Left ?? 0;

    /// <summary>
    /// With no allowance yet, the counter reads 0 of 2 and Release stays disabled, because
    /// MovesLeft is also 0.
    /// </summary>
    public int MovesLimit => Releases?.Limit ?? 2;
    public bool NoMovesLeft => MovesLeft == 0;

    /// <summary>The big counter number — no unit, a stepping change.</summary>
    public string MovesLeftText => MovesLeft.ToString(Loc.Culture);

    /// <summary>The second line of the counter: <c>of {Limit}</c>.</summary>
    public string MovesOf => Loc.Format("Limit.MovesOf", MovesLimit);
    public string MovesHeading => Loc.Get("Limit.MovesHeading");

    /// <summary>The bar row under the counter — <see cref="MovesLimit"/> rounded pills,
    /// the first <see cref="MovesLeft"/> dark, the rest grey.</summary>
    public IReadOnlyList<bool> MoveBars =>
        Enumerable.Range(0, MovesLimit).Select(i => i < MovesLeft).ToList();

    public string MovesText => NoMovesLeft
        ? Releases?.NextAvailableAt is { } next
            ? Loc.Format("Limit.NoMovesUntil", Shell.Formats.Day(next))
            : Loc.Get("Limit.NoMoves")
        : Loc.Get("Limit.MovesText");
    public string ContactSupportLabel => Loc.Get("Action.ContactSupport");

    /// <summary>The accessible name of the counter row — the counter is the third
    /// sentence a screen reader makes of it.</summary>
    public string MovesName => Loc.Format("Limit.MovesName", MovesLeft, MovesLimit);

    /// <summary>
    /// The function runs on every read, so a language switch rewords the notice without re-sending
    /// anything.
    /// </summary>
    public Notice? Notice => _notice?.Invoke();

    /// <summary>Putting the outcome behind a plain function makes a sentence another
    /// subject's — on the instant of the switch, not on the next visit.</summary>
    public void SetNotice(Func<Notice?> notice)
    {
        _notice = notice;
        Raise(nameof(Notice));
        Raise(nameof(HasNotice));
    }

    public override ScreenViewModel Relocalized()
    {
        var copy = new PcLimitViewModel(Shell, _snapshot, Card, Problem);
        // The same holder stays selected — the list is the running server's answer,
        // a switch changes the words and nothing the PC decided.
        var chosen = Holders.ToList().FindIndex(h => h.IsSelected);
        for (var i = 0; i < copy.Holders.Count; i++)
            copy.Holders[i].IsSelected = i == chosen;
        // The allowance is copied because a click may have updated it since the constructor read
        // it from the problem and the card.
        copy.Releases = Releases;
        // The same function is passed on, so the notice is rebuilt in the new language rather than
        // carrying the old text.
        copy.SetNotice(_notice);
        return copy;
    }

    public bool HasNotice => Notice is not null;

    public bool CanRelease => !_busy && !NoMovesLeft && Selected is not null && Shell.Engine is not null;
    public Command ReleaseCommand { get; }
    public Command NotNowCommand { get; }
    public Command ContactSupportCommand { get; }

    private async Task ReleaseAsync()
    {
        var engine = Shell.Engine;
        var holder = Selected;
        if (engine is null || holder is null) return;

        // The busy flag is set before the first await so a second click cannot start another move;
        // finally clears it on every return and on exceptions.
        SetBusy(true);
        try
        {
            SetNotice(() => new Notice(Loc.Get("Working.Move.Title"),
                Loc.Format("Working.Move.Text", holder.Name), NoticeKind.Info));
            // Progress posts back to the context it was created on, here the UI one. The wait is
            // rounded up with a floor of 1, so 0.2 s shows 1 and 2.1 s shows 3.
            var progress = new Progress<RetryNotice>(n => SetNotice(() => new Notice(
                Loc.Get("Working.Retry.Title"),
                Loc.Format("Working.Retry.Text", Math.Max(1, (int)Math.Ceiling(n.Wait.TotalSeconds)), n.Retry, ApiTransport.MaxRetries),
                NoticeKind.Info)));

            var (release, activation) = await engine.MoveHereAsync(Card.LicenseId, holder.Pc.ActivationId, progress);

            // A conflict or a revoked licence ends the session before any other outcome is looked
            // at.
            if (release.Outcome == ReleaseOutcome.SessionEnded ||
                activation is { Outcome: ActivationOutcome.SessionEnded })
            {
                Shell.SessionEnded();
                return;
            }

            if (release.Outcome == ReleaseOutcome.ReleaseLimitReached)
            {
                // Only a failed release brings a new allowance here; the setter also refreshes the
                // counter and the command.
                Releases = release.Releases;
                SetNotice(() => Messages.ForProblem(release.Problem, Shell.Formats));
                return;
            }

            if (activation is null)
            {
                // With no activation attempt, a used-up quota gets its own message and anything
                // else reads as unavailable.
                SetNotice(() => release.Outcome == ReleaseOutcome.Problem
                    ? Messages.ForProblem(release.Problem, Shell.Formats)
                    : Shell.Unavailable(release.Problem));
                return;
            }

            switch (activation.Outcome)
            {
                case ActivationOutcome.Activated:
                    Shell.ShowHome(activation.Snapshot!, () => new Notice(
                        Loc.Get("Done.Moved.Title"),
                        Loc.Format("Done.Moved.Text", Product, ThisPcName), NoticeKind.Info));
                    break;

                case ActivationOutcome.PcLimitReached:
                    // The limit was hit again, so a fresh screen is built from the new problem and
                    // keeps the old snapshot if none came back.
                    Shell.Show(new PcLimitViewModel(Shell, activation.Snapshot ?? _snapshot, Card, activation.Problem!));
                    break;

                case ActivationOutcome.Problem:
                    SetNotice(() => Messages.ForProblem(activation.Problem, Shell.Formats));
                    break;

                case ActivationOutcome.NotStored:
                    SetNotice(() => Messages.ForStore(activation.Store!));
                    break;

                case ActivationOutcome.FingerprintUnavailable:
                    SetNotice(Messages.FingerprintUnavailable);
                    break;

                default:
                    SetNotice(() => Shell.Unavailable(activation.Problem));
                    break;
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Shell.IsBusy = busy;
        // CanRelease reads _busy, so the command must re-query it.
        ReleaseCommand.Refresh();
    }

    public void ShowNotice(Notice notice) => SetNotice(() => notice);

    private void RaiseSelection()
    {
        Raise(nameof(Selected));
        Raise(nameof(KeepsWorking));
        Raise(nameof(ReleaseLabel));
        ReleaseCommand.Refresh();
    }

    private void RaiseCounter()
    {
        Raise(nameof(MovesLeft));
        Raise(nameof(MovesLimit));
        Raise(nameof(NoMovesLeft));
        Raise(nameof(MovesLeftText));
        Raise(nameof(MovesOf));
        Raise(nameof(MoveBars));
        Raise(nameof(MovesText));
        Raise(nameof(MovesName));
        ReleaseCommand.Refresh();
    }
}
