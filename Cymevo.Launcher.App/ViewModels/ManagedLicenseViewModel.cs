/*
 * Turns one LicenseView into a Manage PCs entry: its usage, its remaining moves and one
 * ManagedPcViewModel per activation. Every PC row holds the shared screen, which performs the
 * actual release. A row's Release button only opens a confirmation step, and Confirm calls the
 * screen's ReleaseAsync.
 */
using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>One license on the Manage PCs screen, and the PCs it is active on.</summary>
public sealed class ManagedLicenseViewModel
{
    public LicenseView Card { get; }
    public string Edition => Card.Edition;

    public ManagedLicenseViewModel(ManagePcsViewModel screen, LicenseView card, Formats formats)
    {
        Card = card;
        Name = Formats.Product(card.Edition);

        // A missing PcLimit counts as 1; for example 1 in use then takes the singular form.
        var limit = card.PcLimit ?? 1;
        Usage = Loc.Format(limit == 1 ? "Card.Usage.One" : "Card.Usage.Many", card.PcsInUse, limit);

        // Without release data, moves count as 0, which keeps every Release button disabled, and
        // Moves is empty.
        MovesLeft = card.Releases?.Left ?? 0;
        // With none left and a known next date, the date is shown; otherwise the text reads "left
        // of limit".
        Moves = card.Releases is { } moves
            ? moves.Left == 0 && moves.NextAvailableAt is { } next
                ? Loc.Format("Manage.NoMovesUntil", formats.Day(next))
                : Loc.Format("Manage.MovesLeft", moves.Left, moves.Limit)
            : string.Empty;

        var pcs = new List<ManagedPcViewModel>();
        // A row is this PC when its activation id matches the stored file's and the card's status
        // is not Released.
        pcs.AddRange(card.Activations.Select(a => new ManagedPcViewModel(
            screen,
            this,
            a,
            a.ActivationId == card.File?.ActivationId && card.ThisPc != ThisPcStatus.Released,
            formats)));
        Pcs = pcs.AsReadOnly();
    }

    public string Name { get; }

    /// <summary>"1 of 2 PCs".</summary>
    public string Usage { get; }

    /// <summary>The PC moves the license still has.</summary>
    public int MovesLeft { get; }
    public string Moves { get; }

    public IReadOnlyList<ManagedPcViewModel> Pcs { get; }
    public bool HasPcs => Pcs.Count > 0;
    public bool HasNoPcs => Pcs.Count == 0;
    public string NoPcs => Loc.Get("Manage.NoPcs");

    public string MarkName => Loc.Format("Mark.Edition", Name);
}

/// <summary>
/// One slot of a license: a PC that is using it.
/// </summary>
public sealed class ManagedPcViewModel : Observable
{
    readonly ManagePcsViewModel _screen;
    bool _confirming;

    public ManagedPcViewModel(
        ManagePcsViewModel screen,
        ManagedLicenseViewModel license,
        ActivationInfo pc,
        bool isThisPc,
        Formats formats)
    {
        _screen = screen;
        License = license;
        Pc = pc;
        IsThisPc = isThisPc;

        LastUsed = Loc.Format("Limit.LastUsed", formats.WhenNoBreak(pc.LastCheckInAt));

        // Release only opens the confirmation and requires at least one move left; ConfirmCommand
        // is the one that calls the server.
        ReleaseCommand = new Command(
            () => Confirming = true,
            () => !_screen.Shell.IsBusy && License.MovesLeft > 0);
        ConfirmCommand = new Command(() => _screen.ReleaseAsync(this), () => !_screen.Shell.IsBusy);
        CancelCommand = new Command(() => Confirming = false);
    }

    /// <summary>The license this PC is an activation of — the same object the card shows.</summary>
    public ManagedLicenseViewModel License { get; }

    public ActivationInfo Pc { get; }
    public string Name => Pc.PcName;

    /// <summary>"Last seen 5 May".</summary>
    public string LastUsed { get; }

    /// <summary>True for the PC this is running on — releasing it needs a note.</summary>
    public bool IsThisPc { get; }
    public string ThisPcLabel => Loc.Get("Manage.ThisPc");

    public string ReleaseLabel => Loc.Get("Action.Release");

    public string ConfirmText => Loc.Format(IsThisPc ? "Manage.ConfirmThis" : "Manage.Confirm", Name);
    public string ConfirmLabel => Loc.Format("Manage.ConfirmRelease", Name);
    public string CancelLabel => Loc.Get("Action.Cancel");

    public bool Confirming
    {
        get => _confirming;
        set
        {
            // NotConfirming is raised only when the value actually changed.
            if (Set(ref _confirming, value))
                Raise(nameof(NotConfirming));
        }
    }

    public bool NotConfirming => !Confirming;

    public Command ReleaseCommand { get; }
    public Command ConfirmCommand { get; }
    public Command CancelCommand { get; }

    /// <summary>
    /// CancelCommand has no can-execute condition, so only these two depend on the busy flag.
    /// </summary>
    public void RefreshCommands()
    {
        ReleaseCommand.Refresh();
        ConfirmCommand.Refresh();
    }
}
