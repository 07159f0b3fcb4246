/*
 * Keeps track of which screen the launcher window shows and of the shared top-bar state: the
 * signed-in email, the busy flag, the language and the launcher self-update banner. StartAsync
 * shows a loading screen and awaits the engine's start. Route then picks sign-in, message or Home
 * from the result kind, and every licence refresh goes back through Route as well. Engine events
 * are posted to the UI dispatcher before they change screens. IsBusy gates most commands and holds
 * back a CymeVo-stopped message until work ends. Self-update status is copied from
 * Engine.LauncherUpdate whenever it changes, and a mandatory update replaces Home with the
 * outdated message.
 */
using System.Globalization;
using Avalonia.Threading;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Startup;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Session;
using Cymevo.Launcher.SelfUpdate;

namespace Cymevo.Launcher.App.ViewModels;

public sealed class ShellViewModel : Observable
{
    private readonly PreferencesStore? _preferences;
    private readonly CultureInfo _windowsLanguage;
    private ScreenViewModel _current;
    private string? _email;
    private bool _isBusy;
    private bool _isChecking;
    private LanguageChoice _language;
    /// <summary>
    /// A stop that arrived while IsBusy was true. Only the latest one is kept, and it is replayed
    /// when IsBusy goes back to false.
    /// </summary>
    private CymeVoStop? _pendingStop;
    private LauncherUpdateStatus? _updateStatus;
    /// <summary>
    /// One-shot notice factory built after a restart that follows a launcher update. The first
    /// ShowHome call without its own notice takes it.
    /// </summary>
    private Func<Notice>? _restartNotice;
    /// <summary>
    /// These commands are created lazily by their properties, so they stay null until first read
    /// and every Refresh call on them uses ?.
    /// </summary>
    private Command? _updateBannerCommand;
    private Command? _laterCommand;
    private Command? _updateMenuCommand;
    private Command? _toggleStartWithWindowsCommand;
    private Command? _checkUpdateAgainCommand;

    public event Action? WindowWanted;
    /// <summary>
    /// Passed to the self-update engine by both UpdateLauncherAsync and FinishLauncherUpdate.
    /// </summary>
    internal ILauncherExit LauncherExit { get; set; } = IdleLauncherExit.Instance;

    public ShellViewModel(LauncherEngine? engine, IShellPlatform platform, Formats formats, string launcherVersion, string? configurationProblem = null, PreferencesStore? preferences = null, CultureInfo? windowsLanguage = null)
    {
        Engine = engine;
        Platform = platform;
        Formats = formats;
        LauncherVersion = launcherVersion;
        ConfigurationProblem = configurationProblem;
        _preferences = preferences;
        _windowsLanguage = windowsLanguage ?? CultureInfo.CurrentUICulture;
        // The stored language and the resulting culture are applied before any screen exists, so
        // the first screen is built with the right texts. Without a store, _language keeps its
        // default value.
        if (preferences is not null)
        {
            _language = preferences.ReadLanguage();
            Loc.Culture = Loc.Resolve(_language, _windowsLanguage);
        }
        _current = new LoadingViewModel(this);
        SignOutCommand = new Command(SignOutAsync, () => Email is not null && !IsBusy);
        OpenAccountCommand = new Command(OpenAccount, () => Engine is not null);
        CheckAgainCommand = new Command(CheckAgainFromHomeAsync, () => CanCheckAgainNow);
        SetLanguageCommand = new Command<string>(code => ChangeLanguage(Loc.ParseChoice(code)));
        if (engine is not null)
        {
            // Each engine event is handled through Dispatcher.UIThread.Post, so screen changes run
            // on the UI thread. The start-state and ended-before-window events only reach a Home
            // screen and are dropped on any other screen.
            engine.CymeVoStopped += stop => Dispatcher.UIThread.Post(() => OnCymeVoStopped(stop));
            engine.StartStatesChanged += () => Dispatcher.UIThread.Post(() => (Current as HomeViewModel)?.RefreshStartStates());
            engine.EndedBeforeWindow += ended => Dispatcher.UIThread.Post(() => (Current as HomeViewModel)?.OnEndedBeforeWindow(ended));
        }
        // Also reads the start-with-Windows preference, and does so even when there is no engine.
        WireLauncherUpdate();
    }


    public LauncherEngine? Engine { get; }
    public IShellPlatform Platform { get; }
    public Formats Formats { get; }
    public string LauncherVersion { get; }
    public string? ConfigurationProblem { get; }

    public ScreenViewModel Current
    {
        get => _current;
        // Set returns false when the value is unchanged, so the dependent properties and the
        // Check-again command are refreshed only on a real screen change.
        private set { if (!Set(ref _current, value)) return; Raise(nameof(ShowCheckAgain)); Raise(nameof(ShowNotSignedIn)); Raise(nameof(ShowUpdateNotice)); CheckAgainCommand.Refresh(); }
    }

    public string? Email
    {
        get => _email;
        private set { if (!Set(ref _email, value)) return; Raise(nameof(IsSignedIn)); Raise(nameof(ShowNotSignedIn)); Raise(nameof(ShowCheckAgain)); SignOutCommand.Refresh(); CheckAgainCommand.Refresh(); }
    }

    public bool IsSignedIn => Email is not null;
    /// <summary>
    /// Starts true so that the not-signed-in marker is not hidden before StartAsync runs.
    /// StartAsync sets it to false only while the engine is starting.
    /// </summary>
    private bool _startupDecided = true;

    public bool StartupDecided
    {
        get => _startupDecided;
        private set { if (Set(ref _startupDecided, value)) Raise(nameof(ShowNotSignedIn)); }
    }

    /// <summary>
    /// Hidden while a loading screen is shown and while startup is still undecided, so the marker
    /// does not flash before the engine answers.
    /// </summary>
    public bool ShowNotSignedIn => !IsSignedIn && StartupDecided && Current is not LoadingViewModel;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // An unchanged value does nothing, which keeps a repeated false from replaying a
            // pending stop twice.
            if (!Set(ref _isBusy, value)) return;
            SignOutCommand.Refresh();
            CheckAgainCommand.Refresh();
            RefreshUpdateCommands();
            // A Home built while busy read its commands then: its cards' and Repair are asked again.
            if (Current is HomeViewModel home)
            {
                foreach (var card in home.Cards) card.RefreshCommands();
                home.RepairCommand.Refresh();
            }
            // Only the change from busy to idle replays a deferred stop. The field is cleared
            // first, and because IsBusy is now false, OnCymeVoStopped shows the message instead of
            // deferring it again.
            if (value) return;
            if (_pendingStop is { } stop) { _pendingStop = null; OnCymeVoStopped(stop); }
        }
    }

    public string FooterVersion => Loc.Format("Footer.Version", LauncherVersion);

    public Command SignOutCommand { get; }
    public Command OpenAccountCommand { get; }
    public Command CheckAgainCommand { get; }

    public bool ShowCheckAgain => IsSignedIn && Engine is not null && Current is HomeViewModel;
    /// <summary>
    /// Defaults to true and is overwritten from preferences in WireLauncherUpdate.
    /// </summary>
    private bool _startWithWindows = true;

    public bool IsChecking
    {
        get => _isChecking;
        private set { if (!Set(ref _isChecking, value)) return; Raise(nameof(CheckAgainText)); }
    }

    public string CheckAgainText => Loc.Get(IsChecking ? "Action.Checking" : "Action.CheckAgain");

    /// <summary>
    /// Also needs the engine's pacing to allow a new check. ReenableCheckAgainLater re-queries this
    /// once the pacing wait has passed.
    /// </summary>
    private bool CanCheckAgainNow => Engine is not null && !IsBusy && Current is HomeViewModel && Engine.Pacing.CanCheckAgain;

    public Command<string?> SetLanguageCommand { get; }

    public LanguageChoice Language => _language;
    public bool IsAutomatic => _language == LanguageChoice.Automatic;
    public bool IsEnglish => _language == LanguageChoice.English;
    public bool IsGerman => _language == LanguageChoice.German;
    public bool IsFrench => _language == LanguageChoice.French;

    public string SignedInText => Loc.Get("Top.SignedIn");
    public string NotSignedInText => Loc.Get("Top.NotSignedIn");
    public string AccountMenuName => Loc.Get("Top.AccountMenu");
    public string CloseText => Loc.Get("Top.Close");
    public string OpenAccountText => Loc.Get("Action.OpenAccount");
    public string SignOutText => Loc.Get("Action.SignOut");
    public string LanguageHeader => Loc.Get("Menu.Language");
    public string AutomaticText => Loc.Get("Language.Automatic");
    public string EnglishText => Loc.Get("Language.English");
    public string GermanText => Loc.Get("Language.German");
    public string FrenchText => Loc.Get("Language.French");

    public string TrayToolTip => "CymeVo Launcher";
    public string TrayOpenText => Loc.Format("Tray.Open", "CymeVo Launcher");
    public string TrayQuitText => Loc.Get("Tray.Quit");

    public void ChangeLanguage(LanguageChoice choice)
    {
        // The choice is stored and the culture resolved before the notifications, so every raised
        // text reads the new culture.
        _language = choice;
        _preferences?.WriteLanguage(choice);
        Loc.Culture = Loc.Resolve(choice, _windowsLanguage);
        foreach (var name in new[] { nameof(Language), nameof(IsAutomatic), nameof(IsEnglish), nameof(IsGerman), nameof(IsFrench), nameof(SignedInText), nameof(NotSignedInText), nameof(AccountMenuName), nameof(CloseText), nameof(OpenAccountText), nameof(SignOutText), nameof(LanguageHeader), nameof(AutomaticText), nameof(EnglishText), nameof(GermanText), nameof(FrenchText), nameof(FooterVersion), nameof(TrayToolTip), nameof(TrayOpenText), nameof(TrayQuitText), nameof(CheckAgainText) })
            Raise(name);
        RaiseUpdateTexts();
        // Relocalized is read before Current changes, because after the next line _current is the
        // loading screen. Passing through a fresh LoadingViewModel makes Current change even when
        // Relocalized returns the screen already shown.
        var current = _current.Relocalized();
        Current = new LoadingViewModel(this);
        Current = current;
    }

    public async Task StartAsync()
    {
        // With no engine, nothing can start, so the not-configured message is the only screen.
        if (Engine is null) { Show(MessageViewModel.NotConfigured(this)); return; }
        // Hides the not-signed-in marker for the whole start. The finally block restores it even
        // if Engine.StartAsync throws, in which case Route is skipped and the exception
        // propagates.
        StartupDecided = false;
        var loading = new LoadingViewModel(this);
        Show(loading);
        StartupResult result;
        try
        {
            // Each startup stage is reported to the loading screen just shown.
            result = await Engine.StartAsync(new Progress<StartupStage>(loading.OnStage), CancellationToken.None);
        }
        finally
        {
            StartupDecided = true;
        }
        // Runs before Route so that, when Route reaches ShowHome, the restart notice is already
        // waiting to be taken.
        NoteStartedAgainAfterUpdate();
        Route(result, null);
        ReenableCheckAgainLater();
    }

    public void Route(StartupResult result, SignedOutReason? signedOutReason)
    {
        switch (result.Kind)
        {
            case StartupKind.SignedOut:
                Email = null;
                // A null reason becomes the enum's default value.
                ShowSignIn(signedOutReason.GetValueOrDefault());
                break;
            case StartupKind.SessionEnded:
                Email = null;
                ShowSignIn(SignedOutReason.SessionEnded);
                break;
            case StartupKind.LauncherOutdated:
                Email = Engine?.Account?.Email;
                Show(MessageViewModel.LauncherOutdated(this, result.Problem));
                break;
            case StartupKind.AccountNotActive:
                Email = Engine?.Account?.Email;
                Show(MessageViewModel.AccountNotActive(this));
                break;
            default:
                // Every kind not listed above lands here, and the snapshot is taken to be
                // non-null. A mandatory launcher update then replaces this Home at once.
                ShowHome(result.Snapshot!, null);
                EnforceMandatoryUpdate();
                break;
        }
    }

    public void ShowHome(LauncherSnapshot snapshot, Func<Notice>? notice)
    {
        Email = snapshot.Email;
        // A notice given by the caller wins. Otherwise the restart notice is consumed, so it
        // appears on only one Home.
        Show(new HomeViewModel(this, snapshot, notice ?? TakeRestartNotice()));
    }

    public void ShowSignIn(SignedOutReason reason)
    {
        Email = null;
        var screen = new SignInViewModel(this, reason);
        Show(screen);
        // Begin runs after Show, so the sign-in screen is already current when it starts its work.
        screen.Begin();
    }

    public void Show(ScreenViewModel screen) => Current = screen;
    public void SessionEnded() => ShowSignIn(SignedOutReason.SessionEnded);

    /// <summary>
    /// Unlike CheckAgainFromHomeAsync, this sets no busy flag and shows a full loading screen while
    /// the refresh runs.
    /// </summary>
    public async Task CheckAgainAsync()
    {
        if (Engine is null) return;
        Show(new LoadingViewModel(this));
        var result = await Engine.RefreshLicensesAsync(CancellationToken.None);
        Route(result, null);
        ReenableCheckAgainLater();
    }

    private async Task CheckAgainFromHomeAsync()
    {
        // The conditions are checked again because the command can run after state has changed
        // since its CanExecute was last asked.
        if (!CanCheckAgainNow || Current is not HomeViewModel home) return;
        IsBusy = true;
        try
        {
            IsChecking = true;
            home.SetNotice(() => new Notice(Loc.Get("Loading.Licenses"), Loc.Get("Loading.Refresh"), NoticeKind.Info));
            var result = await Engine!.RefreshLicensesAsync(CancellationToken.None);
            Route(result, null);
        }
        finally
        {
            // IsChecking is cleared before IsBusy, so the label is back to normal before a
            // deferred stop may replace the screen. ReenableCheckAgainLater is skipped if the
            // refresh throws.
            IsChecking = false;
            IsBusy = false;
        }
        ReenableCheckAgainLater();
    }

    public async Task<RefreshRunResult?> RefreshWhenShownAsync()
    {
        // Returns null without refreshing when nobody is signed in or when the pacing does not
        // consider the data stale on show.
        if (Engine?.Account is null || !Engine.Pacing.IsStaleWhenShown) return null;
        return await RefreshInBackgroundAsync(CancellationToken.None);
    }

    /// <summary>
    /// Refreshes the Check-again command now and, if the pacing reports a positive wait, once more
    /// after it. For example, a 30 s wait schedules a single refresh at 30.05 s; the extra 50 ms
    /// lets the pacing allow a check by the time CanExecute is asked again. The timer is started on
    /// the UI thread, posted there when called from elsewhere.
    /// </summary>
    private void ReenableCheckAgainLater()
    {
        CheckAgainCommand.Refresh();
        var wait = Engine?.Pacing.CheckAgainIn;
        if (wait is not { } ready || ready <= TimeSpan.Zero) return;
        void refresh() => DispatcherTimer.RunOnce(CheckAgainCommand.Refresh, ready + TimeSpan.FromMilliseconds(50));
        if (Dispatcher.UIThread.CheckAccess()) refresh();
        else Dispatcher.UIThread.Post(refresh);
    }

    public void BackHome(LauncherSnapshot? snapshot = null)
    {
        // Uses the given snapshot or the engine's cached one. With neither, it falls back to a
        // full start that is not awaited.
        if ((snapshot ?? Engine?.Snapshot) is { } show) ShowHome(show, null);
        else _ = StartAsync();
    }

    public void ShowHomeAndStart(LauncherSnapshot? snapshot, string licenseId)
    {
        if ((snapshot ?? Engine?.Snapshot) is not { } show) { _ = StartAsync(); return; }
        var home = new HomeViewModel(this, show, null);
        Email = show.Email;
        Show(home);
        // Starts the card whose licence id matches. If no card matches, nothing starts.
        home.Cards.FirstOrDefault(c => c.Card.LicenseId == licenseId)?.StartCommand.Execute(null);
    }

    public void OpenOffer(LicenseView card)
    {
        // Does nothing when the offer has no release or its kind is None.
        if (card.Offer?.Release is not { } release || card.Offer.Kind == OfferKind.None) return;
        // Only an Update offer updates in place. Any other offer kind is a fresh install.
        var mode = card.Offer.Kind == OfferKind.Update ? InstallMode.Update : InstallMode.Install;
        var update = new UpdateViewModel(this, card, mode, release.ReleaseId, release.Version, release.Year, RepairReason.Menu, 0);
        Show(update);
        update.Begin();
    }

    public void OpenRepair(LicenseView card, RepairReason reason = RepairReason.Menu, int damaged = 0, string? gateCode = null)
    {
        // Does nothing when the card has no repair target.
        if (card.RepairTarget is not { } target) return;
        var update = new UpdateViewModel(this, card, InstallMode.Repair, target.ReleaseId, target.Version, target.Year, reason, damaged, gateCode);
        Show(update);
        update.Begin();
    }

    public void OnCymeVoStopped(CymeVoStop stop)
    {
        // During busy work the stop is parked and shown by the IsBusy setter once the work ends.
        if (IsBusy) { _pendingStop = stop; return; }
        Show(MessageViewModel.CymeVoStopped(this, stop));
        // Asks the host to bring the window forward so the stop message is seen.
        WindowWanted?.Invoke();
    }

    public async Task<RefreshRunResult> RefreshInBackgroundAsync(CancellationToken cancellationToken)
    {
        // Both no engine and busy work report Deferred without calling the engine.
        if (Engine is null) return RefreshRunResult.Deferred;
        if (IsBusy) return RefreshRunResult.Deferred;
        var result = await Engine.RefreshLicensesAsync(cancellationToken);
        if (Current is HomeViewModel home)
        {
            // On Home, a Ready result rebuilds Home with the current notice factory, so a notice
            // that is showing survives the refresh. Any other result is routed as at startup.
            if (result.Kind == StartupKind.Ready) ShowHome(result.Snapshot!, home.NoticeFactory);
            else Route(result, null);
        }
        else if (result.Kind == StartupKind.SessionEnded && Current is not SignInViewModel) SessionEnded();
        ReenableCheckAgainLater();
        return LicenseRefreshSchedule.ResultOf(result);
    }

    public void SetAccount(string? email) => Email = email;
    public void OpenSupport() { if (Engine is not null) Platform.OpenInBrowser(Engine.Options.SupportUrl); }
    private void OpenAccount() { if (Engine is not null) Platform.OpenInBrowser(Engine.Options.AccountUrl); }

    private async Task SignOutAsync()
    {
        if (Engine is null) return;
        IsBusy = true;
        try
        {
            var result = await Engine.SignOutAsync(CancellationToken.None);
            // The reason depends on whether the server confirmed that the session was revoked.
            ShowSignIn(result.RevokedOnServer ? SignedOutReason.SignedOut : SignedOutReason.SignedOutLocally);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Notice Unavailable(ApiProblem? problem) => Messages.ForUnavailable(problem, Formats);

    public LauncherUpdateStatus? UpdateStatus => _updateStatus;

    private void WireLauncherUpdate()
    {
        // Read before the engine check, so the menu toggle works even without an engine.
        _startWithWindows = _preferences?.ReadStartWithWindows() ?? true;
        if (Engine is null) return;
        _updateStatus = Engine.LauncherUpdate.Status;
        Engine.LauncherUpdate.Changed += () => Dispatcher.UIThread.Post(OnLauncherUpdateChanged);
    }

    /// <summary>
    /// Shown when the status asks for a banner or when an update was left unfinished. The
    /// unfinished case switches the banner to recover texts and hides Later.
    /// </summary>
    public bool ShowUpdateBanner => _updateStatus is { } status && (status.ShowBanner || status.UnfinishedUpdate);
    public bool BannerIsRecover => _updateStatus?.UnfinishedUpdate == true;
    public bool ShowBannerLater => ShowUpdateBanner && !BannerIsRecover;
    public bool ShowUpdateNotice => ShowUpdateBanner && Current is HomeViewModel;
    public string UpdateBannerText => Compose(BannerIsRecover ? new SelfUpdateText(SelfUpdateTexts.RecoverTitle) : _updateStatus?.BannerTitle);
    public string UpdateBannerDetail => Compose(BannerIsRecover ? new SelfUpdateText(SelfUpdateTexts.RecoverDetail) : _updateStatus?.BannerDetail);
    public bool HasUpdateBannerDetail => UpdateBannerDetail.Length > 0;
    /// <summary>
    /// Joins title and detail, for example "Title" and "Detail" give "Title. Detail". An empty
    /// detail leaves just the title.
    /// </summary>
    public string UpdateBannerName { get { var text = UpdateBannerText; var detail = UpdateBannerDetail; return detail.Length == 0 ? text : $"{text}. {detail}"; } }
    public string UpdateBannerLabel => Loc.Get(BannerIsRecover ? "Action.FinishUpdate" : "Action.UpdateLauncher");
    public string UpdateLaterLabel => Loc.Get("Action.Later");
    /// <summary>
    /// Text from the status is used only for the CymeVo-running and update-running waits, and
    /// WaitText is taken to be set for those two. Not-available-now uses a fixed text, and every
    /// other case gives an empty string.
    /// </summary>
    public string UpdateWaitText => _updateStatus?.Wait switch { LauncherUpdateWait.CymeVoRunning or LauncherUpdateWait.UpdateRunning => Compose(_updateStatus.WaitText!), LauncherUpdateWait.NotAvailableNow => Loc.Get("SelfUpdate.Unavailable.Text"), _ => "" };
    public bool HasUpdateWaitText => UpdateWaitText.Length > 0;
    public bool UpdateUnavailable => _updateStatus?.Wait == LauncherUpdateWait.NotAvailableNow;
    public Command CheckUpdateAgainCommand => _checkUpdateAgainCommand ??= new Command(CheckUpdateAgainAsync, () => !IsBusy && Engine is not null);
    private async Task CheckUpdateAgainAsync()
    {
        if (Engine is null) return;
        await Engine.LauncherUpdate.CheckAgain();
        RefreshUpdateStatus();
    }
    public string SettingsText => Loc.Get("Top.Settings");
    /// <summary>
    /// In recover mode the banner stays enabled even when the status does not allow updating now.
    /// </summary>
    public Command UpdateBannerCommand => _updateBannerCommand ??= new Command(RunBannerAsync, () => !IsBusy && (BannerIsRecover || _updateStatus?.CanUpdateNow == true));
    public Command LaterCommand => _laterCommand ??= new Command(PutOffUpdate);
    public bool ShowUpdateMenuEntry => _updateStatus?.ShowMenuEntry == true;
    public string UpdateMenuText => Compose(_updateStatus?.MenuText);
    public Command UpdateMenuCommand => _updateMenuCommand ??= new Command(() => UpdateLauncherAsync(), () => !IsBusy && _updateStatus?.CanUpdateNow == true);
    public bool StartWithWindows => _startWithWindows;
    public string StartWithWindowsText => Loc.Get("Menu.StartWithWindows");

    /// <summary>
    /// Flips the flag, stores it, and notifies the bound menu entry.
    /// </summary>
    public Command ToggleStartWithWindowsCommand => _toggleStartWithWindowsCommand ??= new Command(() =>
    {
        _startWithWindows = !_startWithWindows;
        _preferences?.WriteStartWithWindows(_startWithWindows);
        Raise(nameof(StartWithWindows));
    });

    public void WindowShown()
    {
        // Tells the self-update engine that the window opened, then re-checks whether Home must
        // give way to a mandatory update.
        Engine?.LauncherUpdate.WindowOpened();
        EnforceMandatoryUpdate();
    }

    public void WindowClosing()
    {
    }

    private void OnLauncherUpdateChanged()
    {
        RefreshUpdateStatus();
        EnforceMandatoryUpdate();
    }

    /// <summary>
    /// Reached from Route, from WindowShown and from status changes. Only a Home screen is
    /// replaced; other screens stay until the next Home is shown.
    /// </summary>
    private void EnforceMandatoryUpdate()
    {
        RefreshUpdateStatus();
        if (_updateStatus is { Mandatory: true } && Current is HomeViewModel)
            Show(MessageViewModel.LauncherOutdated(this, null));
    }

    /// <summary>
    /// Copies the engine's status and raises every property derived from it. Without an engine, the
    /// old status and values stay.
    /// </summary>
    private void RefreshUpdateStatus()
    {
        if (Engine is null) return;
        _updateStatus = Engine.LauncherUpdate.Status;
        foreach (var name in new[] { nameof(UpdateStatus), nameof(ShowUpdateBanner), nameof(BannerIsRecover), nameof(ShowBannerLater), nameof(ShowUpdateNotice), nameof(UpdateBannerText), nameof(UpdateBannerDetail), nameof(HasUpdateBannerDetail), nameof(UpdateBannerName), nameof(UpdateBannerLabel), nameof(UpdateWaitText), nameof(HasUpdateWaitText), nameof(UpdateUnavailable), nameof(ShowUpdateMenuEntry), nameof(UpdateMenuText) })
            Raise(name);
        RefreshUpdateCommands();
    }

    private void RefreshUpdateCommands()
    {
        _updateBannerCommand?.Refresh();
        _updateMenuCommand?.Refresh();
        _checkUpdateAgainCommand?.Refresh();
    }

    /// <summary>
    /// Raises only the texts, without re-reading the status, so a change of language re-renders the
    /// banner and menu in the new culture.
    /// </summary>
    private void RaiseUpdateTexts()
    {
        foreach (var name in new[] { nameof(UpdateBannerText), nameof(UpdateBannerDetail), nameof(HasUpdateBannerDetail), nameof(UpdateBannerName), nameof(UpdateBannerLabel), nameof(UpdateLaterLabel), nameof(UpdateWaitText), nameof(UpdateMenuText), nameof(StartWithWindowsText), nameof(SettingsText) })
            Raise(name);
    }

    private Task RunBannerAsync()
    {
        // A recover banner finishes the pending update synchronously instead of starting a new
        // download.
        if (BannerIsRecover) { FinishLauncherUpdate(); return Task.CompletedTask; }
        return UpdateLauncherAsync();
    }

    private void PutOffUpdate()
    {
        Engine?.LauncherUpdate.PutOff();
        RefreshUpdateStatus();
    }

    public async Task<LauncherUpdateResult?> UpdateLauncherAsync()
    {
        if (Engine is null) return null;
        // Busy for the whole update, so other commands are disabled. The finally block clears the
        // flag and re-reads the status even if the update throws, and the return is null when
        // there is no engine.
        IsBusy = true;
        try
        {
            var progress = new Progress<InstallProgress>(p =>
            {
                // Only download progress is shown, as a count of files on the current screen, for
                // example 3 of 10.
                if (p.Step == InstallStep.Download)
                    PresentUpdateNotice(() => new Notice(Loc.Get("SelfUpdate.Title"), Loc.Format("Install.Phase.Downloading", p.FilesDone, p.FilesTotal), NoticeKind.Info));
            });
            var result = await Engine.LauncherUpdate.UpdateAsync(LauncherExit, progress, CancellationToken.None);
            ShowLauncherUpdateResult(result);
            return result;
        }
        finally
        {
            IsBusy = false;
            RefreshUpdateStatus();
        }
    }

    public void FinishLauncherUpdate()
    {
        if (Engine is null) return;
        ShowLauncherUpdateResult(Engine.LauncherUpdate.Finish(LauncherExit));
        RefreshUpdateStatus();
    }

    internal void ShowLauncherUpdateResult(LauncherUpdateResult result)
    {
        if (NoticeOf(result) is { } notice) PresentUpdateNotice(notice);
    }

    private Func<Notice>? NoticeOf(LauncherUpdateResult result)
    {
        // A failed download with details becomes an install-failure notice. A DownloadFailed
        // result without details falls through to the text check, and a result with neither gives
        // no notice.
        if (result.Outcome == LauncherUpdateOutcome.DownloadFailed && result.Download is { } download)
            return () => InstallMessages.ForFailure(download.Outcome, download.Problem, download.Helper, download.ExitCode, download.HttpStatus, "CymeVo Launcher", 0, Formats).Notice;
        if (result.Text is { } text)
            return () => new Notice(Loc.Get("SelfUpdate.Title"), Compose(text), NoticeKind.Warn);
        return null;
    }

    private void PresentUpdateNotice(Func<Notice> notice)
    {
        // Only Home, message and update screens can show the notice. On any other screen it is
        // dropped.
        switch (Current)
        {
            case HomeViewModel home: home.SetNotice(notice); break;
            case MessageViewModel message: message.SetResult(notice); break;
            case UpdateViewModel update: update.ShowLauncherUpdateNotice(notice); break;
        }
    }

    private void NoteStartedAgainAfterUpdate()
    {
        var text = Engine?.LauncherUpdate.TakeNoticeAfterRestart();
        if (text is null) return;
        // The done text is shown as a success and any other text after a restart as info. The
        // factory waits in _restartNotice until the next Home takes it.
        var kind = text.Key == "SelfUpdate.Done.Text" ? NoticeKind.Success : NoticeKind.Info;
        _restartNotice = () => new Notice(Loc.Get("SelfUpdate.Title"), Compose(text), kind);
    }

    /// <summary>
    /// Returns the pending restart notice and clears it, so it is shown at most once.
    /// </summary>
    private Func<Notice>? TakeRestartNotice()
    {
        var notice = _restartNotice;
        _restartNotice = null;
        return notice;
    }

    /// <summary>
    /// A null text gives an empty string. Otherwise each argument is cast to object? and spread
    /// into Loc.Format together with the key.
    /// </summary>
    internal static string Compose(SelfUpdateText? text) =>
        text is null ? "" : Loc.Format(text.Key, [.. text.Arguments.Cast<object?>()]);
}
