using System.Threading;

using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Startup;
using Cymevo.Launcher.Session;
using Cymevo.Launcher.Api;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// Sign-in as a screen. <see cref="Begin"/> asks the server for a device code, the
/// screen shows the code and opens the verification page in the current language,
/// then waits until the session is held and start-up carries on.
/// </summary>
public sealed class SignInViewModel : ScreenViewModel
{
    private SignInPhase _phase;
    private Func<Notice>? _problem;
    private DeviceCodeOffer? _offer;
    /// <summary>
    /// Begin cancels this token before it replaces it, so the previous run is told to stop before a
    /// new run starts.
    /// </summary>
    private CancellationTokenSource? _flow;

    public SignInViewModel(ShellViewModel shell, SignedOutReason reason)
        : base(shell)
    {
        Reason = reason;
        // Both commands can only run in one phase. The Phase setter refreshes them whenever it
        // changes.
        OpenBrowserCommand = new Command(OpenBrowser, () => Phase == SignInPhase.Waiting);
        TryAgainCommand = new Command(Begin, () => Phase == SignInPhase.Problem);
        PcName = shell.Engine?.PcName ?? Environment.MachineName;
    }

    /// <summary>The flow behind the screen.</summary>
    public Task Flow { get; private set; } = Task.CompletedTask;

    /// <summary>Why the account is being asked for again, so the screen can say so.</summary>
    public SignedOutReason Reason { get; }

    /// <summary>The machine's name, so the code says whose code it is.</summary>
    public string PcName { get; }

    /// <summary>
    /// A short reason this screen arrived unprompted, or nothing on a first run.
    /// </summary>
    public string? Banner => Reason switch
    {
        SignedOutReason.SessionEnded => Loc.Get("SignIn.Banner.SessionEnded"),
        SignedOutReason.SignedOut => Loc.Get("SignIn.Banner.SignedOut"),
        SignedOutReason.SignedOutLocally => Loc.Get("SignIn.Banner.SignedOutLocally"),
        _ => null
    };

    public bool HasBanner => Banner is not null;

    public SignInPhase Phase {
        get => _phase;
        private set {
            // Set returns false when the value is unchanged. The dependent properties and commands
            // are then left alone.
            if (!this.Set(ref _phase, value)) {
                return;
            }

            Raise(nameof(IsWaiting));
            Raise(nameof(IsProblem));
            Raise(nameof(IsRequesting));
            Raise(nameof(ShowsCode));
            Raise(nameof(Status));
            // The commands' can-execute checks read Phase, so without a refresh here their buttons
            // would stay enabled or disabled for the old phase.
            OpenBrowserCommand.Refresh();
            TryAgainCommand.Refresh();
        }
    }

    public bool IsWaiting => Phase == SignInPhase.Waiting;

    public bool IsRequesting => Phase == SignInPhase.Requesting;

    public bool IsProblem => Phase == SignInPhase.Problem;

    /// <summary>The code and its button are on every screen except a problem.</summary>
    public bool ShowsCode => Phase != SignInPhase.Problem;

    public string CodeLabel => Loc.Format("SignIn.CodeFor", PcName);

    /// <summary>
    /// This placeholder shows until a code arrives. RunAsync puts it back at the start of every
    /// run.
    /// </summary>
    private string _userCode = "····-····";

    public string UserCode {
        get => _userCode;
        private set => this.Set(ref _userCode, value);
    }

    /// <summary>One support line, so the two phases never read the same.</summary>
    public string Status => Phase != SignInPhase.Requesting
        ? Loc.Get("SignIn.Waiting")
        : Loc.Get("SignIn.Requesting");

    /// <summary>
    /// Rebuilt in the current language on every read, so a problem reads in the
    /// language on the screen rather than in the one frozen when it was put there.
    /// </summary>
    public Notice? Problem => _problem?.Invoke();

    /// <summary>
    /// Setting it raises the problem along with its title and text.
    /// </summary>
    private Func<Notice>? ProblemFactory {
        set {
            _problem = value;
            Raise(nameof(Problem));
            Raise(nameof(ProblemTitle));
            Raise(nameof(ProblemText));
        }
    }

    public string ProblemTitle => Problem?.Title ?? string.Empty;

    public string ProblemText => Problem?.Text ?? string.Empty;

    public Command OpenBrowserCommand { get; }

    public Command TryAgainCommand { get; }

    public void Begin()
    {
        // A retry through TryAgainCommand comes here too, so any run still in flight is cancelled
        // first.
        _flow?.Cancel();
        _flow = new CancellationTokenSource();
        Flow = RunAsync(_flow.Token);
    }

    /// <summary>
    /// Shows the account's code once it is known.
    /// </summary>
    public void ShowWaiting(string userCode)
    {
        UserCode = userCode;
        ProblemFactory = null;
        Phase = SignInPhase.Waiting;
    }

    public void ShowProblem(Notice notice)
    {
        ShowProblem(() => notice);
    }

    /// <summary>
    /// A language change re-reads the notice, so the problem is re-raised in the
    /// current language.
    /// </summary>
    public void ShowProblem(Func<Notice> notice)
    {
        ProblemFactory = notice;
        Phase = SignInPhase.Problem;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Without an engine nothing is requested, and the phase stays where it was.
        if (Shell.Engine is not { } engine) {
            return;
        }

        // Clearing the offer keeps OpenBrowser from opening a page for an earlier code while a new
        // one is requested.
        _offer = null;
        UserCode = "····-····";
        ProblemFactory = null;
        Phase = SignInPhase.Requesting;

        var code = await engine.RequestSignInCodeAsync(cancellationToken);

        // Every outcome other than Ok is shown as a problem. It is built from a lambda, so the
        // message follows later language changes.
        if (code.Outcome != CodeRequestOutcome.Ok) {
            ShowProblem(() => Messages.ForCodeRequest(code));
            return;
        }

        _offer = code.Offer;
        // An Ok outcome is taken to carry an offer.
        ShowWaiting(_offer!.UserCode);
        // The page opens once by itself. OpenBrowserCommand reopens it while the phase is Waiting.
        OpenBrowser();

        var result = await engine.WaitForSignInAsync(_offer, cancellationToken);

        // A cancelled wait leaves the screen exactly as it is.
        if (result.Outcome == SignInOutcome.Cancelled) {
            return;
        }

        if (result.Outcome == SignInOutcome.SignedIn) {
            // Once the session is held, start-up continues through the shell.
            await Shell.StartAsync();
            return;
        }

        ShowProblem(() => Messages.ForSignIn(result.Outcome));
    }

    private void OpenBrowser()
    {
        if (_offer is { } offer) {
            // The language is read at the moment of opening, so the page follows the current UI
            // culture, for example "de" under a German culture.
            Shell.Platform.OpenInBrowser(offer.VerificationUriFor(Loc.Culture.TwoLetterISOLanguageName));
        }
    }
}
