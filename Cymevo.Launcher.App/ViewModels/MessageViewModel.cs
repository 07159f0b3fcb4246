/*
 * Builds message screens (a title, text, next step, up to two commands and an optional detail)
 * through static factories. Each factory hands a private builder to Rebuilt, so Relocalized can
 * rerun that same builder against the shell and produce a fresh screen in the current language.
 * The Result line is filled in later through SetResult with a notice factory that is re-read on
 * every get. On the outdated-launcher screen, Result instead falls back to the shell's
 * UpdateWaitText and is re-raised whenever that property changes. CymeVoStopped turns a stop's
 * gate status into text and an action, and downgrades a repair to a fresh check when the license
 * no longer includes the install.
 */
using System.Globalization;
using System.Threading.Tasks;

using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.SelfUpdate;
using Cymevo.Launcher.Session;
using Cymevo.Launcher.Startup;

using System.Linq;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// A message screen: a title, the text, the one next step and up to two actions.
/// </summary>
public sealed class MessageViewModel : ScreenViewModel
{
    private Func<Notice>? _result;
    private readonly bool _showsUpdateWait;

    /// <summary>
    /// Defaults to NotConfigured, so a screen that never passed through Rebuilt would relocalize
    /// into the not-configured screen; every public factory goes through Rebuilt and replaces this.
    /// </summary>
    private Func<ShellViewModel, MessageViewModel> _rebuild = NotConfigured;

    private MessageViewModel(
        ShellViewModel shell, string title, string text, string next,
        string? primaryLabel, Command? primary, string? secondaryLabel, Command? secondary,
        string? detail = null, bool showsUpdateWait = false)
        : base(shell)
    {
        Title = title;
        Text = text;
        Next = next;
        PrimaryLabel = primaryLabel;
        Primary = primary;
        SecondaryLabel = secondaryLabel;
        Secondary = secondary;
        Detail = detail;
        _showsUpdateWait = showsUpdateWait;

        // Only update-wait screens listen to the shell, because only their Result falls back to
        // UpdateWaitText.
        if (showsUpdateWait) {
            shell.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(ShellViewModel.UpdateWaitText)) {
                    RaiseResult();
                }
            };
        }
    }

    /// <summary>
    /// Filled in after construction, and empty until it is set. On the update wait it
    /// carries <see cref="ShellViewModel.UpdateWaitText"/> until then.
    /// </summary>
    public string Result {
        get {
            // Precedence: a set notice wins, then the shell's wait text on update-wait screens,
            // else an empty string, which makes HasResult false.
            return _result?.Invoke().Text ?? (_showsUpdateWait ? Shell.UpdateWaitText : "");
        }
    }

    public bool HasResult => Result.Length > 0;

    /// <summary>
    /// Only on the update wait while the update is unavailable; the button runs
    /// <see cref="ShellViewModel.CheckUpdateAgainCommand"/>.
    /// </summary>
    public bool HasRetry => _showsUpdateWait && Shell.UpdateUnavailable;

    public Command? Retry => _showsUpdateWait ? Shell.CheckUpdateAgainCommand : null;

    public string RetryLabel => Loc.Get("SignIn.TryAgain");

    public void SetResult(Func<Notice> notice)
    {
        _result = notice;
        RaiseResult();
    }

    private void RaiseResult()
    {
        Raise(nameof(Result));
        Raise(nameof(HasResult));
        // HasRetry is raised here as well, so the retry button is re-evaluated on SetResult and
        // whenever the wait text changes.
        Raise(nameof(HasRetry));
    }

    /// <summary>The server's own word on the failure, when it gave one.</summary>
    public string? Detail { get; }

    public bool HasDetail => Detail is not null;

    public string Title { get; }

    public string Text { get; }

    public string Next { get; }

    public string? PrimaryLabel { get; }

    public Command? Primary { get; }

    public bool HasPrimary => Primary is not null;

    public string? SecondaryLabel { get; }

    public Command? Secondary { get; }

    public bool HasSecondary => Secondary is not null;

    /// <summary>A language change rebuilds the screen in the new language.</summary>
    public override ScreenViewModel Relocalized()
    {
        return _rebuild(Shell);
    }

    public static MessageViewModel LauncherOutdated(ShellViewModel shell, ApiProblem? problem)
        => Rebuilt(s => LauncherOutdatedIn(s, problem), shell);

    public static MessageViewModel AccountNotActive(ShellViewModel shell)
        => Rebuilt(AccountNotActiveIn, shell);

    public static MessageViewModel NotConfigured(ShellViewModel shell)
        => Rebuilt(NotConfiguredIn, shell);

    public static MessageViewModel CymeVoStopped(ShellViewModel shell, CymeVoStop stop)
        => Rebuilt(s => CymeVoStoppedIn(s, stop), shell);

    private static MessageViewModel CymeVoStoppedIn(ShellViewModel shell, CymeVoStop stop)
    {
        // The year is formatted with the invariant culture, so it does not follow the current
        // culture's number formatting.
        var product = $"{Formats.Product(stop.Install.Edition)} {stop.Install.Year.ToString(CultureInfo.InvariantCulture)}";
        var (label, text, next, action) = InstallMessages.ForGate(stop.Status, product);
        var detail = $"{Formats.Product(stop.Install.Edition)} {stop.Install.Version}";
        var code = stop.Status.Code;
        // With code E1 and version 2.1 the detail reads "E1 · <product> 2.1"; without a code it is
        // just the product and version.
        detail = code is null ? detail : $"{code} · {detail}";

        // When the license no longer includes the stopped install a repair cannot restore it, so the screen offers a fresh check instead.
        if (action == NextAction.Repair && !StillIncluded(shell, stop)) {
            next = Loc.Get("Gate.Next.Check");
            action = NextAction.TryAgain;
        }

        var back = new Command(() => shell.BackHome(null));
        // Any action other than the three listed, including TryAgain after the downgrade above,
        // gets the check-again button.
        var (primary, command) = action switch {
            NextAction.Repair => (Loc.Get("Action.Repair"),
                                          new Command(() => RepairAfterStop(shell, stop))),
            NextAction.OpenAccount => (Loc.Get("Action.OpenAccount"), shell.OpenAccountCommand),
            NextAction.ContactSupport => (Loc.Get("Action.ContactSupport"), new Command(shell.OpenSupport)),
            _ => (Loc.Get("Action.CheckAgain"), new Command(() => shell.CheckAgainAsync()))
        };

        return new MessageViewModel(
            shell, label, text, next, primary, command, Loc.Get("Action.Back"),
            back, detail);
    }

    /// <summary>
    /// True when the license still includes the stopped install. Without a snapshot or a matching license there is nothing to check against, so the repair runs as usual.
    /// </summary>
    private static bool StillIncluded(ShellViewModel shell, CymeVoStop stop)
    {
        var license = shell.Engine?.Snapshot?.Licenses.FirstOrDefault(c => c.LicenseId == stop.LicenseId);

        // A missing snapshot or license counts as included, so the repair offer stands.
        return license is null || license.Includes(stop.Install);
    }

    private static Task RepairAfterStop(ShellViewModel shell, CymeVoStop stop)
    {
        // The lookup is repeated at click time against the current snapshot. Unlike StillIncluded,
        // a missing license here leads to a fresh check rather than a repair.
        var license = shell.Engine?.Snapshot?.Licenses.FirstOrDefault(c => c.LicenseId == stop.LicenseId);
        if (license is null || !license.Includes(stop.Install)) {
            return shell.CheckAgainAsync();
        }

        // The copy keeps the license's verdict but points Start at the stopped install, so the
        // repair targets that install; the status code travels with it.
        shell.OpenRepair(
            license with {
                Start = new StartDecision(license.Start.Verdict, stop.Install)
            },
            RepairReason.Gate, 0, stop.Status.Code);
        return Task.CompletedTask;
    }

    private static MessageViewModel LauncherOutdatedIn(ShellViewModel shell, ApiProblem? problem)
    {
        var status = shell.UpdateStatus;
        // The floor comes from the server's problem first, then the update status, and shows "-"
        // when neither has one.
        var floor = problem?.MinSupportedVersion ?? status?.MinSupportedVersion ?? "-";
        var text = Loc.Format("Outdated.Text", shell.LauncherVersion, floor);

        // A launcher that needs reinstalling cannot update itself, so this screen offers support
        // and sign-out and does not show the update wait.
        if (status is { Reinstall: true }) {
            return new MessageViewModel(
                shell, Loc.Get("Outdated.Title"), text, ShellViewModel.Compose(status.NextText), Loc.Get("Action.ContactSupport"),
                new Command(shell.OpenSupport),
                Loc.Get("Action.SignOut"), shell.SignOutCommand);
        }

        // An unfinished update swaps the update button's label and command to finishing it; both
        // variants show the update wait.
        var unfinished = status is { UnfinishedUpdate: true };
        return new MessageViewModel(
            shell, Loc.Get("Outdated.Title"), text, Loc.Get("Outdated.Next"),
            Loc.Get(unfinished ? "Action.FinishUpdate" : "Action.UpdateLauncher"),
            unfinished
                ? new Command(shell.FinishLauncherUpdate)
                : shell.UpdateMenuCommand,
            Loc.Get("Action.SignOut"), shell.SignOutCommand,
            showsUpdateWait: true);
    }

    private static MessageViewModel AccountNotActiveIn(ShellViewModel shell)
    {
        return new MessageViewModel(
            shell, Loc.Get("AccountNotActive.Title"), Loc.Get("AccountNotActive.Text"),
            Loc.Get("AccountNotActive.Next"), Loc.Get("Action.ContactSupport"), new Command(shell.OpenSupport),
            Loc.Get("Action.SignOut"), shell.SignOutCommand);
    }

    private static MessageViewModel NotConfiguredIn(ShellViewModel shell)
    {
        return new MessageViewModel(
            shell, Loc.Get("NotConfigured.Title"), Loc.Get("NotConfigured.Text"),
            Loc.Format("NotConfigured.Next", shell.ConfigurationProblem ?? "-"),
            null, null, null, null);
    }

    /// <summary>Rebuilds the screen in whatever language it is current, wherever it shows.</summary>
    private static MessageViewModel Rebuilt(Func<ShellViewModel, MessageViewModel> build, ShellViewModel shell)
    {
        var screen = build(shell);
        // The stored closure calls Rebuilt again, so every rebuilt screen can itself be
        // relocalized any number of times, reusing the captured arguments such as the problem or
        // stop unchanged.
        screen._rebuild = s => Rebuilt(build, s);
        return screen;
    }
}
