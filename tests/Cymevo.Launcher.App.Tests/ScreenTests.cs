/*
 * Opens each launcher screen in a headless Avalonia main window with Sample data, then asserts on
 * the visible texts and on whether buttons found by their label are enabled. Sample describes one
 * account: a Pro license active here with an update offered, a Compact license not activated here,
 * and a PC-limit refusal. Its shell has no engine, so screens show only what they are handed.
 * Screen opens the window with motion turned off and runs pending dispatcher jobs before each
 * read. It clicks with synthetic mouse input, and on Dispose it fails the test if any binding
 * warning was logged. Tests change view models directly and then read the screen again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Design;
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Launcher.App.Views;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Startup;
using Cymevo.Licensing;
using Xunit;

namespace Cymevo.Launcher.App.Tests;

/// <summary>One account on one PC, as the engine would hand it to the shell.</summary>
internal static class Sample
{
    /// <summary>
    /// Every sample time is an offset from this UTC instant, so dates and clock texts on screen are
    /// fixed.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Opening a link does nothing, so no test reaches a real browser.
    /// </summary>
    internal sealed class NoBrowser : IShellPlatform
    {
        public void OpenInBrowser(Uri address)
        {
        }
    }

    /// <summary>The shell as the App builds it when no engine could be made: the screens then
    /// show what they are handed and send nothing.</summary>
    public static ShellViewModel Shell() => new(null, new NoBrowser(), new Formats(TimeZoneInfo.Utc), "1.4.0");

    /// <summary>
    /// The path, year, release id and install date all follow from year, so two installs differ
    /// only by year and version.
    /// </summary>
    public static InstalledCymeVo Install(int year, string version) =>
        new("C:/CymeVo/Professional " + year, year, "Professional", version, new CalendarDate(year, 1, 15), "release-" + year, "CymeVo.exe");

    /// <summary>
    /// An update offer for a newer release of the same year and edition, which the Pro card shows
    /// as its update row.
    /// </summary>
    public static readonly ReleaseOffer Update = new(OfferKind.Update,
        new AllowedRelease("release-2026-2", "2026.2", 2026, "Professional", new CalendarDate(2026, 4, 20), new CalendarDate(2026, 4, 20), true),
        null, false);

    /// <summary>Active here and startable, two PCs of two, with an update on offer.</summary>
    public static LicenseView Pro(ThisPcStatus status = ThisPcStatus.Active, DateTimeOffset? checkInBy = null) => new()
    {
        // The engine lets nothing start on a stored license past its check-in date.
        Start = new StartDecision(checkInBy < Now ? StartVerdict.CheckInPassed : StartVerdict.Start, Install(2026, "2026.1")),
        LicenseId = "lic-pro", Edition = "Professional", FromServer = true, Status = LicenseStatus.Active, IncludedYear = 2026,
        PcLimit = 2, Releases = new ReleaseAllowance(2, 0, null), Model = LicenseModel.EditionYear,
        Activations = [new("act-a", "PC-A", Now.AddDays(-30), Now.AddHours(-1)), new("act-b", "PC-B", Now.AddDays(-60), Now.AddDays(-2))],
        ThisPc = status,
        File = new("pro.cymevo", "lic-pro", "act-a", "Professional", new CalendarDate(2027, 1, 1), null, Now.AddDays(-10), checkInBy ?? Now.AddDays(20), [2026]),
        Installed = Install(2026, "2026.1"), Offer = Update,
    };

    /// <summary>Known to the server, not yet activated here.</summary>
    public static readonly LicenseView Compact = new()
    {
        LicenseId = "lic-compact", Edition = "Compact", FromServer = true, Status = LicenseStatus.Active, PcLimit = 1,
        ThisPc = ThisPcStatus.NotActivated, Start = new StartDecision(StartVerdict.NoLicenseFile),
    };

    /// <summary>
    /// CheckedAt is five minutes before Now; this is the time the home prints as the last check.
    /// </summary>
    public static LauncherSnapshot Snapshot(params LicenseView[] licenses) => new()
    {
        Email = "ada@example.com", PcName = "PC-A", Now = Now, CheckedAt = Now.AddMinutes(-5), Offline = OfflineReason.None, Licenses = licenses,
    };

    /// <summary>The 403 an activation gets when both places are taken; one move is left.</summary>
    public static readonly ApiProblem PcLimit = new()
    {
        Status = 403, Code = ProblemCode.PcLimitReached, PcLimit = 2, Releases = new ReleaseAllowance(2, 1, null),
        Activations = [new("act-b", "PC-B", Now.AddDays(-2)), new("act-c", "PC-C", null)],
    };
}

/// <summary>Each screen opened in the main window with its data: what a person sees and can press.</summary>
public sealed class ScreenTests
{
    [AvaloniaFact]
    public void Loading_shows_the_stage_the_start_has_reached()
    {
        // The stage is pushed after the view opens, to show that the view follows a stage change.
        ShellViewModel shell = Sample.Shell();
        LoadingViewModel loading = new(shell);
        shell.Show(loading);
        using Screen screen = Screen.Open<LoadingView>(shell);

        loading.OnStage(StartupStage.RefreshingLicenses);

        Assert.Contains("Getting the latest state from the server…", screen.Texts);
        Assert.Contains("Launcher 1.4.0", screen.Texts);
    }

    [AvaloniaFact]
    public void Sign_in_shows_the_code_and_the_browser_button_then_a_problem_with_try_again()
    {
        ShellViewModel shell = Sample.Shell();
        // The SessionEnded reason sets the explanatory line checked below.
        shell.ShowSignIn(SignedOutReason.SessionEnded);
        SignInViewModel signIn = Assert.IsType<SignInViewModel>(shell.Current);
        using Screen screen = Screen.Open<SignInView>(shell);

        // While waiting, the code and the browser button show. A problem then replaces the code
        // with the notice and a Try again button.
        signIn.ShowWaiting("WDJB-MJHT");

        Assert.Contains("Your session has ended. Please sign in again.", screen.Texts);
        Assert.Contains("WDJB-MJHT", screen.Texts);
        Assert.Contains("Waiting for your confirmation in the browser…", screen.Texts);
        Assert.True(screen.Button("Open browser").IsEffectivelyEnabled);
        Assert.DoesNotContain("Try again", screen.Texts);

        signIn.ShowProblem(new Notice("Code expired", "The code expired before it was confirmed. Get a new one."));

        Assert.Contains("Code expired", screen.Texts);
        Assert.DoesNotContain("WDJB-MJHT", screen.Texts);
        Assert.True(screen.Button("Try again").IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public void Home_shows_each_license_card_with_its_status_and_actions_and_dismisses_a_notice()
    {
        ShellViewModel shell = Sample.Shell();
        // The notice factory gives the status line a notice. Once it is dismissed, the line falls
        // back to the last-checked text.
        shell.ShowHome(Sample.Snapshot(Sample.Pro(), Sample.Compact),
            () => new Notice("Started", "CymeVo Professional 2026.1 is starting.", NoticeKind.Info));
        using Screen screen = Screen.Open<HomeView>(shell);

        Assert.Contains("Ready to start", screen.Texts);
        Assert.Contains("One license is ready on PC-A.", screen.Texts);
        // The large card: name and year, chip, usage, tiles, the start button and the update row.
        Assert.Contains("CymeVo Professional 2026", screen.Texts);
        Assert.Contains("Active", screen.Texts);
        Assert.Contains("2 of 2 PCs", screen.Texts);
        Assert.Contains("2026.1", screen.Texts);
        Assert.Contains("Update 2026.2 is available", screen.Texts);
        Assert.Contains("Released 2026-04-20", screen.Texts);
        Assert.True(screen.Button("Start CymeVo 2026").IsEffectivelyEnabled);
        Assert.True(screen.Button("Update").IsEffectivelyEnabled);
        // The compact card of the license not activated here offers activation.
        Assert.Contains("Not activated · 0 of 1 PC", screen.Texts);
        Assert.True(screen.Button("Activate this PC").IsEffectivelyEnabled);
        Assert.True(screen.Button("Repair CymeVo 2026").IsEffectivelyEnabled);
        Assert.Contains("Last checked 2026-05-04 08:55", screen.Texts);

        // The notice stands in the status line until it is dismissed.
        Assert.Contains("Started", screen.Texts);
        // A real mouse press on the button; Click runs the dispatcher afterwards, so the asserts
        // see the result.
        screen.Click(screen.Button("Dismiss"));
        Assert.Contains("Licenses checked 2026-05-04 08:55.", screen.Texts);
        Assert.DoesNotContain("Dismiss", screen.Texts);

        // Manage PCs must make the shell's current screen the ManagePcsViewModel.
        screen.Click(screen.Button("Manage PCs"));
        Assert.IsType<ManagePcsViewModel>(shell.Current);
    }

    [AvaloniaFact]
    public void A_home_shown_while_the_shell_is_busy_offers_repair_and_start_once_the_shell_is_free()
    {
        ShellViewModel shell = Sample.Shell();
        // IsBusy is set before the home is built, so the test shows the buttons follow later
        // changes to IsBusy and not just its value at construction.
        shell.IsBusy = true;
        shell.ShowHome(Sample.Snapshot(Sample.Pro()), null);
        using Screen screen = Screen.Open<HomeView>(shell);
        Assert.False(screen.Button("Repair CymeVo 2026").IsEffectivelyEnabled);

        shell.IsBusy = false;

        Assert.True(screen.Button("Repair CymeVo 2026").IsEffectivelyEnabled);
        Assert.True(screen.Button("Start CymeVo 2026").IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public void Manage_pcs_lists_each_license_with_its_pcs_and_asks_before_a_release()
    {
        ShellViewModel shell = Sample.Shell();
        shell.Show(new ManagePcsViewModel(shell, Sample.Snapshot(Sample.Pro(), Sample.Compact)));
        using Screen screen = Screen.Open<ManagePcsView>(shell);

        Assert.Contains("CymeVo Professional", screen.Texts);
        // The Pro sample allows 2 moves with 0 used, so 2 are left. The PcLimit sample allows 2
        // with 1 used, which shows as "1" and "of 2".
        Assert.Contains("2 of 2 moves left", screen.Texts);
        Assert.Contains("This PC", screen.Texts);
        // A no-break space keeps the day and the time together on one line.
        Assert.Contains("Last used 2026-05-02\u00A009:00", screen.Texts);
        Assert.Contains("Not active on any PC.", screen.Texts);
        Assert.True(screen.Button("Contact support").IsEffectivelyEnabled);

        // Index 1 is PC-B's button, as the confirmation text shows. While it asks, only one
        // Release button stays visible.
        screen.Click(screen.Buttons("Release")[1]);

        Assert.Contains("Release PC-B? It stops using this license at its next check-in.", screen.Texts);
        Assert.Single(screen.Buttons("Release"));
        screen.Click(screen.Button("Cancel"));
        Assert.DoesNotContain("Release PC-B? It stops using this license at its next check-in.", screen.Texts);
        Assert.True(screen.Button("Back").IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public void Pc_limit_names_the_chosen_pc_the_moves_left_and_goes_home_on_not_now()
    {
        ShellViewModel shell = Sample.Shell();
        LauncherSnapshot snapshot = Sample.Snapshot(Sample.Compact);
        shell.Show(new PcLimitViewModel(shell, snapshot, Sample.Compact, Sample.PcLimit));
        using Screen screen = Screen.Open<PcLimitView>(shell);

        Assert.Contains("2 of 2 PCs in use", screen.Texts);
        Assert.Contains("Choose the PC to release", screen.Texts);
        // The day alone beside each name, so the names keep their room.
        Assert.Contains("2026-05-02", screen.Texts);
        Assert.Contains("Release PC-B", screen.Texts);
        Assert.Contains("1", screen.Texts);
        Assert.Contains("of 2", screen.Texts);

        // Checking the last radio button chooses PC-C; RunJobs lets the bindings update before the
        // texts are read.
        screen.View.GetVisualDescendants().OfType<RadioButton>().Last().IsChecked = true;
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Release PC-C", screen.Texts);
        Assert.Contains("PC-C keeps working until its next check-in.", screen.Texts);
        screen.Click(screen.Button("Not now"));
        Assert.IsType<HomeViewModel>(shell.Current);
    }

    [AvaloniaFact]
    public void Update_walks_its_pipeline_from_ready_to_done_with_sizes_progress_and_the_removal_report()
    {
        ShellViewModel shell = Sample.Shell();
        shell.OpenOffer(Sample.Pro());
        UpdateViewModel update = Assert.IsType<UpdateViewModel>(shell.Current);
        using Screen screen = Screen.Open<UpdateView>(shell);

        // 157286400 bytes is 150 × 1024 × 1024, shown as "150 MB". The 2025 install to be removed
        // is announced before installing.
        update.ShowReady(new UpdateFacts("2026.2", "2026.1", 157286400, 40, 480, RemovesYears: [2025]));

        // Step labels are found by their steplabel class, in visual order.
        Assert.Equal(["Check", "Download", "Verify", "Install", "Done"], screen.View.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.Classes.Contains("steplabel")).Select(t => t.Text));
        Assert.Contains("Ready. 150 MB to download.", screen.Texts);
        Assert.Contains("Installing CymeVo 2026 removes CymeVo 2025.", screen.Texts);
        Assert.NotNull(screen.Button("Install update"));
        Assert.True(screen.Button("Back").IsEffectivelyEnabled);

        // 52428800 of 157286400 bytes shows as "50.0 MB of 150 MB", beside 10 of 40 files.
        update.ShowProgress(new InstallProgress(InstallStep.Download, 52428800, 157286400, 10, 40), UpdatePhase.Working);

        Assert.Contains("Downloading files: 10 of 40", screen.Texts);
        Assert.Contains("50.0 MB of 150 MB", screen.Texts);
        Assert.True(screen.Button("Cancel").IsEffectivelyEnabled);

        // A removal left pending because the old version is still running is reported in the done
        // text.
        update.ShowDone(removals: [new RemovalReport(new RemovableInstallation("C:/CymeVo/Professional 2025", 2025, "2025.3", "release-2025"), RemovalState.PendingRunning)]);

        Assert.Contains("CymeVo 2026 is ready. CymeVo 2025 will be removed later: it is still running.", screen.Texts);
        Assert.True(screen.Button("Start CymeVo 2026").IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public void A_stopped_product_names_its_license_code_and_offers_the_next_step()
    {
        ShellViewModel shell = Sample.Shell();
        // OnCymeVoStopped itself puts up the message screen for code PCL-09.
        shell.OnCymeVoStopped(new CymeVoStop("lic-pro", Sample.Install(2026, "2026.1"), new LicenseStatusReport(LicenseStatusKind.Read, "PCL-09")));
        using Screen screen = Screen.Open<MessageView>(shell);

        Assert.Contains("The license for CymeVo Professional 2026 belongs to another PC.", screen.Texts);
        Assert.Contains("Check the license on your account page.", screen.Texts);
        Assert.Contains("PCL-09 · CymeVo Professional 2026.1", screen.Texts);
        Assert.NotNull(screen.Button("Open account page"));
        Assert.True(screen.Button("Back").IsEffectivelyEnabled);
    }

    [AvaloniaTheory]
    [InlineData("outdated", "Launcher out of date", "Update launcher", "Sign out")]
    [InlineData("account", "Account not active", "Contact support", "Sign out")]
    public void Each_message_shows_its_title_and_actions(string kind, string title, string? primary, string? secondary)
    {
        ShellViewModel shell = Sample.Shell();
        shell.Show(kind switch
        {
            "outdated" => MessageViewModel.LauncherOutdated(shell, new ApiProblem { Status = 426, Code = ProblemCode.LauncherOutdated, MinSupportedVersion = "1.6.0" }),
            _ => MessageViewModel.AccountNotActive(shell),
        });
        using Screen screen = Screen.Open<MessageView>(shell);

        Assert.Contains(title, screen.Texts);
        // Visible button labels are compared in order with primary then secondary, and OfType
        // drops the nulls. A missing action must therefore have no visible button at all.
        Assert.Equal(new[] { primary, secondary }.OfType<string>(), screen.View.GetVisualDescendants().OfType<Button>()
            .Where(b => b.IsEffectivelyVisible).Select(b => b.Content as string));
    }

    [AvaloniaFact]
    public void The_tray_menu_offers_open_and_quit_and_follows_the_keys()
    {
        ShellViewModel shell = Sample.Shell();
        // The tray menu is its own window bound to the shell, opened without the main window.
        TrayMenuWindow menu = new() { DataContext = shell };
        bool opened = false;
        menu.OpenRequested += () => opened = true;
        menu.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(["Open CymeVo Launcher", "Quit"], menu.Items.Select(b => b.Content as string));

        // Focus starts on the first item. Down moves to Quit, Home returns to the first item, and
        // Enter raises OpenRequested.
        menu.Items[0].Focus(NavigationMethod.Directional);
        menu.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        Assert.True(menu.Items[1].IsFocused);
        menu.KeyPress(Key.Home, RawInputModifiers.None, PhysicalKey.Home, null);
        Assert.True(menu.Items[0].IsFocused);
        menu.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(opened);
    }
}

/// <summary>A screen of the shell in the main window, with every binding failure the view met.</summary>
internal sealed class Screen : IDisposable, ILogSink
{
    /// <summary>
    /// Binding warnings collected while the screen is open; Dispose asserts that none were
    /// collected.
    /// </summary>
    private readonly List<string> _failed = [];
    /// <summary>
    /// The field initialiser reads the sink before the constructor replaces it, so Dispose can put
    /// the earlier sink back.
    /// </summary>
    private readonly ILogSink? _before = Logger.Sink;
    private readonly MainWindow _window;

    private Screen(ShellViewModel shell)
    {
        // The sink is set before the window exists, so bindings made while it builds are caught as
        // well.
        Logger.Sink = this;
        // The screen is read and pressed as it stands, not halfway through its entrance.
        MotionSettings.IsEnabled = false;
        _window = new MainWindow { DataContext = shell };
        _window.Show();
    }

    /// <summary>
    /// Fails at once if the current screen is not shown by the expected view type.
    /// </summary>
    public static Screen Open<TView>(ShellViewModel shell) where TView : Control
    {
        Screen screen = new(shell);
        Assert.NotNull(screen.View as TView);
        return screen;
    }

    /// <summary>The view the main window shows for the shell's current screen.</summary>
    public Control View
    {
        get
        {
            // Runs pending layout and binding work, so the view reflects the latest view-model
            // change.
            Dispatcher.UIThread.RunJobs();
            // The shell's screen is hosted in the ContentControl named Screen, and the first
            // UserControl inside it is the view.
            return _window.GetVisualDescendants().OfType<ContentControl>().Single(c => c.Name == "Screen")
                .GetVisualDescendants().OfType<UserControl>().First();
        }
    }

    /// <summary>The texts a person sees on the screen, the accented headings included.</summary>
    public List<string> Texts => [.. View.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible)
        .Select(t => t.Text is { Length: > 0 } text ? text : t.Inlines?.Text ?? "").Where(t => t.Length > 0)];

    /// <summary>
    /// Matches a visible button by any TextBlock inside it whose Text equals the label exactly.
    /// </summary>
    public List<Button> Buttons(string label) => [.. View.GetVisualDescendants().OfType<Button>()
        .Where(b => b.IsEffectivelyVisible && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == label))];

    /// <summary>
    /// Fails unless exactly one visible button carries the label.
    /// </summary>
    public Button Button(string label) => Assert.Single(Buttons(label));

    /// <summary>A press of the left mouse button in the middle of <paramref name="button"/>.</summary>
    public void Click(Button button)
    {
        // The button's centre is converted into window coordinates, because the headless input is
        // sent to the window.
        Point middle = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), _window)!.Value;
        _window.MouseDown(middle, MouseButton.Left, RawInputModifiers.None);
        _window.MouseUp(middle, MouseButton.Left, RawInputModifiers.None);
        // Lets the click's command and any screen change finish before the caller reads the
        // screen.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Every path the views bind must name a member their data has.</summary>
    public void Dispose()
    {
        // Closing and restoring the sink come first, so the earlier sink is back even when the
        // assertion below fails.
        _window.Close();
        Logger.Sink = _before;
        Assert.Empty(_failed);
    }

    /// <summary>
    /// Only warnings and errors from bindings reach Log; all other areas and levels are ignored.
    /// </summary>
    bool ILogSink.IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;

    /// <summary>
    /// With no property values, the message template itself is recorded as the failure.
    /// </summary>
    void ILogSink.Log(LogEventLevel level, string area, object? source, string messageTemplate) => _failed.Add(messageTemplate);

    /// <summary>A path through a value that is null for now (a notice not shown) is no failure.</summary>
    void ILogSink.Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        // The joined values are what the assertion prints, and the null-value suffix is checked on
        // them.
        string text = string.Join(" | ", propertyValues);
        if (!text.EndsWith("Value is null.", StringComparison.Ordinal))
            _failed.Add(text);
    }
}
