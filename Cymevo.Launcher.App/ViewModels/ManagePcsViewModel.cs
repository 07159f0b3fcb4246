/*
 * Lists the active licenses the server knows about, each with its PCs, and runs the release of a
 * PC. The constructor keeps only licenses that are FromServer and Active, building one
 * ManagedLicenseViewModel per license. Text properties are read from Loc on every access, so
 * Relocalized builds a fresh screen on the same snapshot and carries over the notice and any open
 * confirmations. ReleaseAsync marks the shell busy around the engine call and, on success,
 * replaces the screen with one built from the returned snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Startup;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>The Manage PCs screen: the active licences known to the server, each with
/// its PCs. Every release asks first and names the PC.</summary>
public sealed class ManagePcsViewModel : ScreenViewModel
{
    public ManagePcsViewModel(ShellViewModel shell, LauncherSnapshot snapshot) : base(shell)
    {
        Snapshot = snapshot;
        var cards = new List<ManagedLicenseViewModel>();
        // Offline-only or inactive licenses are left out, so an empty list shows the Empty text.
        foreach (var card in snapshot.Licenses.Where(c => c.FromServer && c.Status == LicenseStatus.Active))
        {
            cards.Add(new ManagedLicenseViewModel(this, card, shell.Formats));
        }
        Licenses = [.. cards];

        BackCommand = new Command(() => Shell.ShowHome(Snapshot, null));
        ContactSupportCommand = new Command(() => Shell.OpenSupport());
    }

    /// <summary>What this screen is built on; the relocalised copy is built on the same one.</summary>
    public LauncherSnapshot Snapshot { get; private set; }

    public IReadOnlyList<ManagedLicenseViewModel> Licenses { get; }
    public bool HasLicenses => Licenses.Count > 0;
    public bool HasNoLicenses => Licenses.Count == 0;

    /// <summary>Evaluated when read, so the screen can be rebuilt in another language.</summary>
    public string Title => Loc.Get("Manage.Title");
    public string Subtitle => Loc.Get("Manage.Sub");
    public string BackLabel => Loc.Get("Action.Back");
    public string Empty => Loc.Get("Manage.Empty");
    public string SideHeading => Loc.Get("Manage.SideHeading");
    public string SideText => Loc.Get("Manage.SideText");
    public string ContactSupportLabel => Loc.Get("Action.ContactSupport");

    /// <summary>This PC is identified by name.</summary>
    public string FooterThisPc => Loc.Format("Footer.ThisPc", Snapshot.PcName);

    /// <summary>
    /// Kept as a function rather than a Notice so its text is produced when read; after
    /// relocalisation the same function yields the new language.
    /// </summary>
    private Func<Notice?>? _notice;
    public Notice? Notice => _notice?.Invoke();
    public void SetNotice(Func<Notice?>? notice)
    {
        _notice = notice;
        Raise(nameof(Notice));
        Raise(nameof(HasNotice));
    }

    /// <summary>In the chosen language and still on this screen, with the notice intact.</summary>
    public override ScreenViewModel Relocalized()
    {
        var screen = new ManagePcsViewModel(Shell, Snapshot);
        screen.SetNotice(_notice);
        foreach (var license in Licenses)
        {
            // The new screen has new row objects, so open confirmations are matched by license id
            // and activation id.
            foreach (var pc in license.Pcs.Where(p => p.Confirming))
            {
                var match = screen.Licenses.SelectMany(l => l.Pcs)
                    .FirstOrDefault(p => p.License.Card.LicenseId == license.Card.LicenseId
                                         && p.Pc.ActivationId == pc.Pc.ActivationId);
                if (match is not null)
                {
                    match.Confirming = true;
                }
            }
        }
        return screen;
    }
    public bool HasNotice => Notice is not null;

    public Command BackCommand { get; }
    public Command ContactSupportCommand { get; }

    public void ShowNotice(Notice notice) => SetNotice(() => notice);

    public async Task ReleaseAsync(ManagedPcViewModel pc)
    {
        // With no engine the call does nothing and sets no notice.
        if (Shell.Engine is null)
        {
            return;
        }

        // SetBusy re-queries every PC's commands, so release and confirm stay disabled during the
        // call; finally clears busy even if the call throws.
        SetBusy(true);
        try
        {
            var result = await Shell.Engine.ReleaseAsync(pc.License.Card.LicenseId, pc.Pc.ActivationId, ReleaseReason.Other);
            switch (result.Outcome)
            {
                case ReleaseOutcome.Released:
                    // Listed again, so the row is gone.
                    var screen = new ManagePcsViewModel(Shell, result.Snapshot ?? Snapshot);
                    var name = pc.Name;
                    screen.SetNotice(() => new Notice(Loc.Get("Done.Released.Title"),
                        Loc.Format("Done.Released.Text", name), NoticeKind.Info));
                    Shell.Show(screen);
                    break;
                case ReleaseOutcome.SessionEnded:
                    Shell.SessionEnded();
                    break;
                case ReleaseOutcome.ReleaseLimitReached:
                case ReleaseOutcome.Problem:
                    // Stays on this screen and says why the server refused.
                    pc.Confirming = false;
                    // These two outcomes are expected to carry a Problem; it is dereferenced
                    // without a check.
                    SetNotice(() => Messages.ForProblem(result.Problem!, Shell.Formats));
                    break;
                default:
                    pc.Confirming = false;
                    // Any other outcome shows the shell's unavailable notice, which may get a null
                    // problem.
                    SetNotice(() => Shell.Unavailable(result.Problem));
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
        Shell.IsBusy = busy;
        foreach (var license in Licenses)
        {
            foreach (var pc in license.Pcs)
            {
                pc.RefreshCommands();
            }
        }
    }
}
