/*
 * Pins the launcher's decision rules with small, isolated cases: the start verdict and the install
 * it picks, the quick file check, the licence status file, cache eviction, release offers, refresh
 * pacing and scheduling, the not-renewed result, preferences and the settings file. Each test
 * builds its inputs with the File and Install helpers, or writes real files into a per-test
 * temporary folder that Dispose removes. Rules that depend on time run against the fixed Now,
 * either directly or through a FakeTimeProvider that the test advances by hand, so no expectation
 * depends on the real clock.
 */
using System.Text;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Session;
using Cymevo.Launcher.Startup;
using Cymevo.Licensing;
using Microsoft.Extensions.Time.Testing;

namespace Cymevo.Launcher.Tests;

/// <summary>The rules the jobs rest on: start decision, quick check, status file, cache, offers, pacing, preferences.</summary>
public sealed class RulesTests : IDisposable
{
    /// <summary>
    /// Reference time for every case. Licence deadlines, status-file stamps, file ages and fake
    /// clocks are all set relative to it, so the expected verdicts never drift.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder and the file-based
    /// cases never see each other's files.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Builds a stored licence for edition pro with fixed ids. Its check-in deadline defaults to 30
    /// days after Now and its maintenance ends on the last day of maintenanceYear. Passing a
    /// checkInBy earlier than Now gives a lapsed licence.
    /// </summary>
    private static StoredLicense File(int[] years, DateTimeOffset? checkInBy = null, int maintenanceYear = 2026) =>
        new("l.pclic", "lic", "act", "pro", new CalendarDate(maintenanceYear, 12, 31), null, Now.AddDays(-1), checkInBy ?? Now.AddDays(30), years);

    /// <summary>
    /// Folder and entry path are built from year and edition; for example, year 2026 and edition
    /// pro give the folder /cymevo/2026/pro. The rule date is 1 January of ruleYear, or of year
    /// itself when ruleYear is 0.
    /// </summary>
    private static InstalledCymeVo Install(int year, string version, string edition = "pro", int ruleYear = 0) =>
        new("/cymevo/" + year + "/" + edition, year, edition, version, new CalendarDate(ruleYear == 0 ? year : ruleYear, 1, 1), "rel-" + year, "/cymevo/" + year + "/CymeVo.exe");

    /// <summary>
    /// Each row sets exactly one gate and expects that gate's verdict: a held mutex, a leftover
    /// journal, or a check-in deadline already passed. With no gate set, the install may start.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, StartVerdict.Start)]
    [InlineData(true, false, false, StartVerdict.UpdateRunning)]
    [InlineData(false, true, false, StartVerdict.RecoverFirst)]
    [InlineData(false, false, true, StartVerdict.CheckInPassed)]
    public void The_start_decision_ranks_its_gates(bool mutex, bool journal, bool lapsed, StartVerdict expected)
    {
        // Two installs share the newest year and differ only in version, so the pick must compare
        // versions within that year. 1.2 wins over 1.0, and neither loses to 9.9 from the older
        // year.
        var scan = new InstallScan([Install(2025, "9.9"), Install(2026, "1.0"), Install(2026, "1.2")], []);
        // A lapsed licence gets a deadline one second before Now; otherwise File's default
        // deadline of Now plus 30 days applies.
        var decision = StartDecider.Decide(File([2025, 2026], lapsed ? Now.AddSeconds(-1) : null), "pro", Now, scan, mutex, journal);

        Assert.Equal(expected, decision.Verdict);
        // The install pick is checked for every row except the lapsed one, including the mutex and
        // journal rows.
        if (!lapsed) Assert.Equal("1.2", decision.Install!.Version); // newest year, then newest version
    }

    [Fact]
    public void Without_a_covered_install_the_decision_says_why()
    {
        // Each verdict comes from one missing piece: no licence file, an empty scan, an install
        // whose rule year lies past the licence's maintenance year, and finally a scan that holds
        // only a foreign install.
        Assert.Equal(StartVerdict.NoLicenseFile, StartDecider.Decide(null, "pro", Now, InstallScan.Empty, false, false).Verdict);
        Assert.Equal(StartVerdict.NotInstalled, StartDecider.Decide(File([2026]), "pro", Now, InstallScan.Empty, false, false).Verdict);
        var uncovered = new InstallScan([Install(2027, "1.0", ruleYear: 2027)], []);
        Assert.Equal(StartVerdict.NotCovered, StartDecider.Decide(File([2027]), "pro", Now, uncovered, false, false).Verdict);
        // A foreign install of the licensed year and edition gives its own verdict, distinct from
        // the empty scan's NotInstalled.
        var foreign = new InstallScan([], [new ForeignInstall("/x", 2026, "pro", ForeignInstallKind.Classic)]);
        Assert.Equal(StartVerdict.NotInstalledByLauncher, StartDecider.Decide(File([2026]), "pro", Now, foreign, false, false).Verdict);
    }

    [Fact]
    public void The_quick_check_counts_missing_and_wrongly_sized_files()
    {
        // a.dll matches its recorded 5 bytes. b.dll has 1 byte against a recorded 5, and sub/c.dll
        // is never written. That makes one wrong size and one missing file.
        System.IO.File.WriteAllText(Path.Combine(_dir.Path, "a.dll"), "12345");
        System.IO.File.WriteAllText(Path.Combine(_dir.Path, "b.dll"), "1");
        // The with-copy points the install at the temp folder and replaces its file list, so
        // QuickCheck measures real files relative to Directory.
        var install = Install(2026, "1.0") with
        {
            Directory = _dir.Path,
            Files = [new InstalledFile("a.dll", 5), new InstalledFile("b.dll", 5), new InstalledFile("sub/c.dll", 1)],
        };

        var result = QuickCheck.Run(install);
        Assert.Equal((1, 1), (result.Missing, result.WrongSize));
        Assert.False(result.Passed);
    }

    /// <summary>
    /// The rows cover a fresh record, a stale record, an unexpected code, a timestamp written as a
    /// string, a document that is not an object, and no file at all.
    /// </summary>
    [Theory]
    [InlineData("{\"code\":\"PCL-15\",\"at\":1772359200}", LicenseStatusKind.Read, "PCL-15")]
    [InlineData("{\"code\":\"PCL-15\",\"at\":1772359079}", LicenseStatusKind.Stale, "PCL-15")] // 2 min 1 s before the start
    [InlineData("{\"code\":\"PCL-5\",\"at\":1772359200}", LicenseStatusKind.Unreadable, null)]
    [InlineData("{\"code\":\"PCL-15\",\"at\":\"1772359200\"}", LicenseStatusKind.Unreadable, null)]
    [InlineData("[]", LicenseStatusKind.Unreadable, null)]
    [InlineData(null, LicenseStatusKind.Missing, null)]
    public void The_licence_status_file_is_read_after_exit_code_3(string? json, LicenseStatusKind kind, string? code)
    {
        var path = Path.Combine(_dir.Path, LicenseStatusFile.FileName);
        if (json is not null) System.IO.File.WriteAllText(path, json);

        // Read measures age against the time passed in here. The first two rows' stamps differ by
        // 121 seconds: the later stamp is read and the earlier one is stale.
        var report = LicenseStatusFile.Read(path, Now);
        Assert.Equal((kind, code), (report.Kind, report.Code));
        // Repair is offered only for PCL-15 read fresh; a stale PCL-15 offers none.
        Assert.Equal(code == "PCL-15" && kind == LicenseStatusKind.Read, report.OffersRepair);
    }

    [Fact]
    public async Task Starting_runs_the_entry_with_the_licence_waits_for_the_window_and_reads_exit_code_3()
    {
        // The entry is a shell script that writes its arguments to a file and exits with code 3,
        // so this test is skipped on Windows.
        Assert.SkipWhen(OperatingSystem.IsWindows(), "the entry here is a shell script");
        var entry = Path.Combine(_dir.Path, "CymeVo.exe");
        var args = Path.Combine(_dir.Path, "args");
        System.IO.File.WriteAllText(entry, "#!/bin/sh\necho \"$@\" > '" + args + "'\nexit 3\n");
        // The script has to be executable for the starter to launch it.
        System.IO.File.SetUnixFileMode(entry, UnixFileMode.UserRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite);

        // Start's result is nullable; here a running process is expected. The install's directory
        // and entry are redirected to the script.
        var running = new CymeVoProcessStarter().Start(Install(2026, "1.0") with { Directory = _dir.Path, EntryPath = entry }, "lic-1")!;
        await running.WindowShown;   // also ends when the process is gone without a window
        Assert.Equal(3, await running.WaitForExitAsync());
        // The recorded arguments show the licence id passed after the single option
        // -cymevoLicense.
        Assert.Equal("-cymevoLicense lic-1", System.IO.File.ReadAllText(args).Trim());
    }

    [Fact]
    public void Cache_eviction_keeps_referenced_objects_and_drops_the_oldest_past_the_limit()
    {
        // The fake clock and the files' last-write times both count from Now, so each file's age
        // in days is exact.
        var time = new FakeTimeProvider(Now);
        // A 20-byte limit leaves room for only two of the 10-byte files.
        var cache = new ReleaseCache(_dir.Path, time, new ListLog(), limitBytes: 20);
        string Sha(char c) => new(c, 64);
        void Put(string name, int bytes, int daysOld)
        {
            var path = Path.Combine(_dir.Path, name);
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            System.IO.File.SetLastWriteTimeUtc(path, Now.AddDays(-daysOld).UtcDateTime);
        }
        Put(Sha('a'), 10, 40);           // referenced: kept whatever its age
        Put(Sha('b') + ".br", 10, 31);   // unused past 30 days
        Put(Sha('c') + ".br.part", 1, 8);// partial past 7 days
        Put(Sha('d'), 10, 3);            // oldest unreferenced within the limit
        Put(Sha('e'), 10, 1);
        Put("stray.tmp", 1, 2);          // not a hash, past a day

        // Only the a file is referenced. b (unused for over 30 days), c (partial for over 7 days)
        // and stray.tmp (not a hash, older than a day) go because of their age. That leaves a, d
        // and e at 30 bytes, so the older unreferenced d goes too. Result: four files deleted,
        // with a and e kept at 10 + 10 = 20 bytes.
        var eviction = cache.Evict(new HashSet<string> { Sha('a') });

        Assert.Equal([Sha('a'), Sha('e')], Directory.GetFiles(_dir.Path).Select(Path.GetFileName).Order());
        Assert.Equal(4, eviction.FilesDeleted);
        Assert.Equal(20, eviction.BytesKept);
    }

    [Fact]
    public void The_offer_is_the_newest_allowed_release_and_a_newer_blocked_one_is_shown()
    {
        AllowedRelease Allowed(int year, string version) =>
            new("r-" + year + version, version, year, "pro", new CalendarDate(year, 1, 1), new CalendarDate(year, 1, 1), true);
        // The list holds an older-year release, three releases of the newer year (one of them in
        // the lite edition), and a blocked release of a later year.
        var releases = new ReleaseList(
            [Allowed(2025, "2.0"), Allowed(2026, "1.0"), Allowed(2026, "1.10"), Allowed(2026, "1.9") with { Edition = "lite" }],
            [new BlockedRelease("1.0", 2027, new CalendarDate(2027, 1, 1))]);

        // With nothing installed, the offer is to install 1.10, the newest pro release of the
        // newer year; the lite 1.9 does not count for pro. The blocked later-year release becomes
        // the shown upgrade.
        var none = ReleaseOffers.For("pro", releases, InstallScan.Empty);
        Assert.Equal((OfferKind.Install, "1.10", 2027), (none.Kind, none.Release!.Version, none.Upgrade!.Year));

        // An installed pro 1.9 gets an update to 1.10. This needs the versions compared part by
        // part, because as plain strings 1.9 would rank above 1.10.
        var update = ReleaseOffers.For("pro", releases, new InstallScan([Install(2026, "1.9")], []));
        Assert.Equal((OfferKind.Update, "1.10"), (update.Kind, update.Release!.Version));

        // Once the newest allowed release is installed, nothing is offered.
        var current = ReleaseOffers.For("pro", releases, new InstallScan([Install(2026, "1.10")], []));
        Assert.Equal(OfferKind.None, current.Kind);

        // A Classic foreign install of the target year is marked to be replaced by the offered
        // release.
        var classic = ReleaseOffers.For("pro", releases, new InstallScan([], [new ForeignInstall("/c", 2026, "pro", ForeignInstallKind.Classic)]));
        Assert.True(classic.ReplacesClassic);

        // Another program's files in the target's folder: nothing to offer, and the card says why.
        var foreign = ReleaseOffers.For("pro", releases, new InstallScan([], [new ForeignInstall("/f", 2026, "pro", ForeignInstallKind.NotInstalledByLauncher)]));
        Assert.Equal((OfferKind.None, true), (foreign.Kind, foreign.ForeignInTheWay));
    }

    [Fact]
    public async Task Pacing_spaces_refreshes_and_the_schedule_runs_and_backs_off()
    {
        var time = new FakeTimeProvider(Now);
        var pacing = new RefreshPacing(time);
        Assert.True(pacing.CanCheckAgain);
        // Refreshed stamps the time. After 40 seconds the remaining wait is 20 seconds, so the
        // spacing is one minute. After a further 15 minutes the shown data counts as stale and a
        // check is allowed again.
        pacing.Refreshed();
        time.Advance(TimeSpan.FromSeconds(40));
        Assert.Equal(TimeSpan.FromSeconds(20), pacing.CheckAgainIn);
        time.Advance(TimeSpan.FromMinutes(15));
        Assert.True(pacing.IsStaleWhenShown && pacing.CanCheckAgain);

        // The queue gives the schedule one result per run, in order: NotRenewed first, then Done.
        // A third run would throw, because Dequeue fails on an empty queue.
        var results = new Queue<RefreshRunResult>([RefreshRunResult.NotRenewed, RefreshRunResult.Done]);
        using var schedule = new LicenseRefreshSchedule(time, _ => Task.FromResult(results.Dequeue()), new ListLog());
        schedule.Start();
        // The first run falls due one Interval after Start, so advancing the fake clock by exactly
        // that triggers it. LastRun is awaited so that Runs and NextDue are read after the run
        // completes.
        time.Advance(LicenseRefreshSchedule.Interval);
        await schedule.LastRun;
        Assert.Equal(1, schedule.Runs);
        // After NotRenewed, the next run is due AfterNotRenewed from now rather than a full
        // Interval later. Advancing by that amount triggers the second run.
        Assert.Equal(time.GetUtcNow() + LicenseRefreshSchedule.AfterNotRenewed, schedule.NextDue);
        time.Advance(LicenseRefreshSchedule.AfterNotRenewed);
        await schedule.LastRun;
        Assert.Equal(2, schedule.Runs);
    }

    [Fact]
    public void A_snapshot_running_on_stored_files_is_not_renewed()
    {
        // The card comes from the server and may start, but this PC's status is ActiveOffline.
        var card = new LicenseView
        {
            LicenseId = "lic", Edition = "pro", FromServer = true, ThisPc = ThisPcStatus.ActiveOffline,
            File = File([2026]), Start = new StartDecision(StartVerdict.Start),
        };
        LauncherSnapshot Snapshot(OfflineReason offline, LicenseView view) => new()
        {
            Email = "", PcName = "PC", Now = Now, Offline = offline, Licenses = [view],
        };

        // Three snapshots: online with an ActiveOffline card, offline with an Active card, and
        // online with an Active card. Only the last counts as Done, so either an unreachable
        // server or a card marked offline is enough for NotRenewed.
        Assert.Equal(RefreshRunResult.NotRenewed, LicenseRefreshSchedule.ResultOf(new StartupResult(StartupKind.Ready, Snapshot(OfflineReason.None, card))));
        Assert.Equal(RefreshRunResult.NotRenewed, LicenseRefreshSchedule.ResultOf(new StartupResult(StartupKind.Ready, Snapshot(OfflineReason.ServerUnavailable, card with { ThisPc = ThisPcStatus.Active }))));
        Assert.Equal(RefreshRunResult.Done, LicenseRefreshSchedule.ResultOf(new StartupResult(StartupKind.Ready, Snapshot(OfflineReason.None, card with { ThisPc = ThisPcStatus.Active }))));
        // Not being renewed does not stop the card from starting.
        Assert.True(card.CanStart);
    }

    [Fact]
    public void Preferences_keep_each_setting_when_the_other_is_written()
    {
        var store = new PreferencesStore(_dir.Path);
        // A new store reports the Automatic language and start-with-Windows switched on.
        Assert.Equal((LanguageChoice.Automatic, true), (store.ReadLanguage(), store.ReadStartWithWindows()));

        Assert.True(store.WriteLanguage(LanguageChoice.German));
        Assert.True(store.WriteStartWithWindows(false));
        // Reading the language through a second instance shows it reached the file and survived
        // the later start-with-Windows write.
        Assert.Equal((LanguageChoice.German, false), (new PreferencesStore(_dir.Path).ReadLanguage(), store.ReadStartWithWindows()));

        // A file with version 2 and language fr reads as Automatic instead of failing.
        System.IO.File.WriteAllText(store.FilePath, "{\"version\":2,\"language\":\"fr\"}");
        Assert.Equal(LanguageChoice.Automatic, store.ReadLanguage());
    }

    [Fact]
    public void The_settings_file_must_name_https_addresses()
    {
        var path = Path.Combine(_dir.Path, Cymevo.Updater.LauncherReleaseRules.SettingsFile);
        // Read takes the folder, the launcher version and a flag. With no settings file it returns
        // null and explains why through the out text.
        Assert.Null(LauncherOptions.Read(_dir.Path, "1.0.0", false, out var missing));
        Assert.Contains("missing", missing);

        System.IO.File.WriteAllText(path, "{\"api_base\":\"https://api.test/v\",\"support_url\":\"https://s.test/\",\"account_url\":\"https://a.test/\"}");
        // A base without a trailing slash gets one added, so relative request paths resolve
        // beneath the /v segment instead of replacing it.
        Assert.Equal("https://api.test/v/", LauncherOptions.Read(_dir.Path, "1.0.0", false, out _)!.NormalisedApiBase.AbsoluteUri);

        System.IO.File.WriteAllText(path, "{\"api_base\":\"http://127.0.0.1:5000/\",\"support_url\":\"https://s.test/\",\"account_url\":\"https://a.test/\"}");
        // A plain-http loopback base is rejected with an explanatory message unless the last
        // argument is true.
        Assert.Null(LauncherOptions.Read(_dir.Path, "1.0.0", false, out var http));
        Assert.NotNull(http);
        Assert.NotNull(LauncherOptions.Read(_dir.Path, "1.0.0", true, out _));
    }
}
