using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Startup;
using Cymevo.Launcher.Releases;
using Cymevo.Updater;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// Updating, installing or repairing a release. The same list in all three modes:
/// check, download, verify, install, done. Only the download shows a speed.
/// The target comes from the server; there is no "find a version" here.
/// </summary>
public sealed class UpdateViewModel : ScreenViewModel
{
    /// <summary>
    /// Starts in Checking, so the primary action stays disabled until the first check has finished.
    /// </summary>
    private UpdatePhase _phase = UpdatePhase.Checking;
    private InstallStep _failedAt = InstallStep.Check;
    private InstallProgress _progress = new(InstallStep.Check, 0, 0, 0, 0, null);
    private PreparedInstall? _prepared;
    private UpdateFacts? _facts;
    /// <summary>
    /// Held as a function so the notice is rebuilt on each read. Localized text, the product name,
    /// the facts and the shell's update status are read at display time, not when the failure was
    /// recorded.
    /// </summary>
    private Func<(Notice, NextAction)>? _failure;
    private IReadOnlyList<RemovalReport> _removals = Array.Empty<RemovalReport>();
    private CancellationTokenSource? _cancel;
    private LauncherSnapshot? _after;

    private readonly LicenseView _card;
    private readonly InstallMode _mode;
    private readonly string _releaseId;
    private readonly string _version;
    private readonly int _year;
    private readonly RepairReason _reason;
    private readonly int _damaged;
    private readonly string? _gateCode;

    /// <summary>The run now under way in the background. Only <see cref="Begin"/> starts it.</summary>
    public Task Flow { get; private set; } = Task.CompletedTask;

    public UpdateViewModel(ShellViewModel shell, LicenseView card, InstallMode mode,
        string releaseId, string version, int year,
        RepairReason reason = RepairReason.Menu, int damaged = 0, string? gateCode = null)
        : base(shell)
    {
        _card = card;
        _mode = mode;
        _releaseId = releaseId;
        _version = version;
        _year = year;
        _reason = reason;
        _damaged = damaged;
        _gateCode = gateCode;

        // Disabled while checking. On the Ready screen it is enabled only when there is something
        // prepared to install, or when this is a sample.
        PrimaryCommand = new Command(PrimaryAsync, () => HasPrimary && _phase != UpdatePhase.Checking
            && (_phase != UpdatePhase.Ready || _prepared is not null || IsSample));
        SecondaryCommand = new Command(Secondary, () => HasSecondary);
    }

    /// <summary>Only the design preview builds this view another way.</summary>
    public bool IsSample { get; init; }

    public UpdatePhase Phase => _phase;
    public InstallMode Mode => _mode;
    public LicenseView Card => _card;

    /// <summary>The licence's product name.</summary>
    private string Product => Formats.Product(_card.Edition);

    public string Title => _phase is UpdatePhase.Done
        ? Loc.Format(_failure is not null ? "Install.Title.Intact" : _mode switch
        {
            InstallMode.Update => "Install.Title.Updated",
            InstallMode.Repair => "Install.Title.Repaired",
            _ => "Install.Title.Installed",
        }, Shown)
        : Loc.Format(_mode switch
        {
            InstallMode.Update => "Install.Title.Update",
            InstallMode.Repair => "Install.Title.Repair",
            _ => "Install.Title.Install",
        }, Shown);

    /// <summary>What the title names: when updating, the new version, even before it is installed; otherwise the year.</summary>
    private string Shown => _mode == InstallMode.Update
        ? "CymeVo " + (_facts?.Version ?? _version)
        : "CymeVo " + _year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A quick-check or gate reason takes precedence over the mode, and the gate code falls back to
    /// "-".
    /// </summary>
    public string Subtitle => _reason switch
    {
        RepairReason.QuickCheck => Loc.Format("Install.Sub.QuickCheck", _damaged, Product),
        RepairReason.Gate => Loc.Format("Install.Sub.Gate", _gateCode ?? "-", Product),
        _ => Loc.Format(_mode switch
        {
            InstallMode.Update => "Install.Sub.Update",
            InstallMode.Repair => "Install.Sub.Repair",
            _ => "Install.Sub.Install",
        }, Product, Shell.Engine?.PcName ?? Environment.MachineName),
    };

    // ---- Pipeline ----

    public IReadOnlyList<PipelineStep> Steps
    {
        get
        {
            var keys = new[]
            {
                "Step.Check", "Step.Download", "Step.Verify", "Step.Install", "Step.Done",
            };
            var active = ActiveStep;
            var failed = FailedStep;
            var list = new List<PipelineStep>();
            // A failed step is never shown as active. Once the run is done, every step counts as
            // finished.
            list.AddRange(keys.Select((k, i) => new PipelineStep(
                Loc.Get(k),
                !IsComplete && i == active && i != failed,
                IsComplete || i < active,
                i == failed)));
            return list;
        }
    }

    /// <summary>
    /// In the Failed phase the step index is the numeric value of _failedAt. This assumes
    /// InstallStep values line up with the five step positions, and readers of this value clamp it
    /// to the last label.
    /// </summary>
    public int ActiveStep => _phase switch
    {
        UpdatePhase.Checking => 0,
        UpdatePhase.Ready => 1,
        UpdatePhase.Working => _progress.Step switch
        {
            InstallStep.Verify => 2,
            InstallStep.Install => 3,
            _ => 1,
        },
        UpdatePhase.Installing => 3,
        UpdatePhase.Done => 4,
        _ => (int)_failedAt,
    };

    /// <summary>
    /// -1 never equals a step index, so no step is marked failed outside the Failed phase.
    /// </summary>
    public int FailedStep => _phase == UpdatePhase.Failed ? (int)_failedAt : -1;

    public bool IsComplete => _phase == UpdatePhase.Done;

    /// <summary>The icon spins while the run works.</summary>
    public bool IsMoving => _phase is UpdatePhase.Checking or UpdatePhase.Working or UpdatePhase.Installing;

    /// <summary>
    /// Step numbers are shown starting at 1, so the Ready phase reads as step 2 of 5. The index is
    /// clamped to the last label.
    /// </summary>
    public string PipelineName =>
        Loc.Format("Install.Pipeline", ActiveStep + 1, Steps.Count, Steps[Math.Min(ActiveStep, Steps.Count - 1)].Label);

    /// <summary>The one line under the list. While checking, it counts the files once their number is known.</summary>
    public string PhaseText => _phase switch
    {
        UpdatePhase.Checking => _progress.FilesTotal > 0
            ? Loc.Format("Install.Phase.Hashing", _progress.FilesDone, _progress.FilesTotal)
            : Loc.Get("Install.Phase.Checking"),
        UpdatePhase.Ready => _facts is { DownloadBytes: 0 }
            ? Loc.Get("Install.Phase.ReadyNoDownload")
            : Loc.Format("Install.Phase.Ready", Formats.Size(_facts?.DownloadBytes ?? 0)),
        UpdatePhase.Working => _progress.Step == InstallStep.Verify
            ? Loc.Format("Install.Phase.Verifying", _progress.FilesDone, _progress.FilesTotal)
            : Loc.Format("Install.Phase.Downloading", _progress.FilesDone, _progress.FilesTotal),
        UpdatePhase.Installing => Loc.Get("Install.Phase.Installing"),
        UpdatePhase.Done => _failure is not null ? Loc.Get("Install.Phase.NothingFound") : Loc.Get("Install.Phase.Done"),
        _ => Loc.Format("Install.Phase.Failed", Steps[Math.Min((int)_failedAt, Steps.Count - 1)].Label),
    };

    public bool PhaseIsWarn => _phase == UpdatePhase.Failed;
    public bool PhaseIsCalm => !PhaseIsWarn;

    // ---- Display ----

    public bool ShowMeter => _phase == UpdatePhase.Working
        || (_phase == UpdatePhase.Checking && _progress.FilesTotal > 0);

    public double Fraction => _progress.Fraction;

    /// <summary>
    /// A fraction of 0.437 shows as 44 percent.
    /// </summary>
    public string MeterName => Loc.Format("Install.Meter", (int)Math.Round(Fraction * 100));

    /// <summary>"430 of 1432 MB so far", only while downloading.</summary>
    public string BytesText => _phase != UpdatePhase.Working
        || _progress.Step != InstallStep.Download || _progress.BytesTotal <= 0
        ? string.Empty
        : Loc.Format("Install.Bytes", Formats.Size(_progress.BytesDone), Formats.Size(_progress.BytesTotal));

    /// <summary>The speed, only while downloading; empty until one is measured.</summary>
    public string SpeedText => _phase == UpdatePhase.Working && _progress.Step == InstallStep.Download && _progress.BytesPerSecond is { } speed
        ? Formats.Speed(speed)
        : string.Empty;

    // ---- Facts ----

    /// <summary>
    /// At the start, what it is about comes first: the version that is coming, or the one repaired to.
    /// </summary>
    public string VersionLabel => Loc.Get(_mode == InstallMode.Repair ? "Install.Fact.Version" : "Install.Fact.NewVersion");
    public string VersionValue => _facts?.Version ?? _version;

    /// <summary>The second line: when repairing, how many files are replaced; otherwise the installed version.</summary>
    public string SecondLabel => Loc.Get(_mode == InstallMode.Repair ? "Install.Fact.ToReplace" : "Install.Fact.Installed");
    public string SecondValue
    {
        get
        {
            // In repair mode this shows files to write out of total, for example "12 of 480", once
            // facts are known.
            if (_mode == InstallMode.Repair)
            {
                var facts = _facts;
                return facts is null ? "–" : Loc.Format("Install.Fact.FilesOf", facts.FilesToWrite, facts.FilesTotal);
            }
            if (_facts?.InstalledVersion is { } version)
            {
                return version;
            }
            // On a first install there is no version here, but the case.
            if (_mode == InstallMode.Install)
            {
                return Loc.Get(ReplacesClassic ? "Card.Classic" : "Card.NotInstalled");
            }
            return _card.Installed?.Version ?? "–";
        }
    }

    public string SizeLabel => Loc.Get("Install.Fact.Download");
    public string SizeValue => _facts is null ? "–" : Formats.Size(_facts.DownloadBytes);

    // ---- Notice and action ----

    /// <summary>The open notice and its button.</summary>
    private (Notice, NextAction)? Failure => _failure?.Invoke();

    /// <summary>The run replaces a classic installation.</summary>
    public bool ReplacesClassic => _facts?.ReplacesClassic ?? false;

    /// <summary>The notice about the classic installation, while no failure is pending.</summary>
    private bool ShowsClassicNotice => ReplacesClassic && _failure is null && _phase is UpdatePhase.Ready or UpdatePhase.Done;

    /// <summary>The years the run removes, worked out beforehand.</summary>
    public IReadOnlyList<int> RemovesYears => _facts?.RemovesYears ?? Array.Empty<int>();

    /// <summary>Beforehand, the years that are removed; afterwards, what became of them.</summary>
    private string? RemovalText => _failure is not null ? null : _phase switch
    {
        UpdatePhase.Ready when RemovesYears.Count > 0
            => Loc.Format("Install.RemovesOld.Text", _year, LicenseCardViewModel.Years(RemovesYears)),
        UpdatePhase.Done when _removals.Count > 0 => string.Join("\n", _removals.Select(RemovalSentence)),
        _ => null,
    };

    /// <summary>
    /// The window has a text when a notice stands, while installing, when this run replaces
    /// the old year, or when it removes years.
    /// </summary>
    public bool HasNotice => _failure is not null || _phase == UpdatePhase.Installing || ShowsClassicNotice || RemovalText is not null;

    /// <summary>The question while installing, the notice about the classic installation, or the failure.</summary>
    public string NoticeTitle => _phase switch
    {
        UpdatePhase.Installing => Loc.Get("Install.Prompt.Title"),
        _ when ShowsClassicNotice => Loc.Get(_phase == UpdatePhase.Done ? "Install.Classic.Done.Title" : "Install.Classic.Title"),
        _ => Failure?.Item1.Title ?? string.Empty,
    };

    public string NoticeText
    {
        get
        {
            var classic = ShowsClassicNotice
                ? _phase == UpdatePhase.Done
                    ? Loc.Get("Install.Classic.Done.Text")
                    : Loc.Format("Install.Classic.Text", Product + " " + _year.ToString(CultureInfo.InvariantCulture))
                : null;
            var text = _phase == UpdatePhase.Installing ? Loc.Get("Install.Prompt.Text")
                : classic ?? Failure?.Item1.Text ?? string.Empty;
            var removals = RemovalText;
            // Removal sentences follow the main text on a new line. With no main text, they stand
            // alone.
            return removals is null ? text : text.Length == 0 ? removals : text + "\n" + removals;
        }
    }

    /// <summary>Only a failure warns; the rest of the window stays calm.</summary>
    public bool NoticeIsWarn => _phase == UpdatePhase.Failed;

    /// <summary>The heading is calm; on a failure <see cref="ShowWarnTitle"/> applies.</summary>
    public bool ShowCalmTitle => !NoticeIsWarn && NoticeTitle.Length > 0;
    public bool ShowWarnTitle => NoticeIsWarn && NoticeTitle.Length > 0;

    // ---- Explanation column ----

    public string SideHeading => Loc.Get("Install.Side.Heading");
    public string SideOne => Loc.Get(_mode == InstallMode.Repair ? "Install.Side.Repair" : "Install.Side.Prompt");
    public string SideTwo => Loc.Get(ReplacesClassic ? "Install.Side.Classic" : "Install.Side.Files");
    public string SideThree => Loc.Get("Install.Side.Safe");

    public string FooterThisPc => Loc.Format("Footer.ThisPc", Shell.Engine?.PcName ?? Environment.MachineName);

    /// <summary>
    /// While checking, the label is the same as on the Ready screen, so the button text does not
    /// jump. The button stays disabled until the check is done.
    /// </summary>
    public string PrimaryLabel => _phase switch
    {
        UpdatePhase.Ready => ReplacesClassic ? Loc.Get("Action.ReplaceInstall")
            : Loc.Get(_mode switch
            {
                InstallMode.Update => "Action.InstallUpdate",
                InstallMode.Repair => "Action.RepairNow",
                _ => "Action.DownloadInstall",
            }),
        UpdatePhase.Checking => Loc.Get(_mode switch
        {
            InstallMode.Update => "Action.InstallUpdate",
            InstallMode.Repair => "Action.RepairNow",
            _ => "Action.DownloadInstall",
        }),
        UpdatePhase.Done => Loc.Format("Action.StartYear", _year),
        UpdatePhase.Failed => Failure?.Item2 switch
        {
            NextAction.Repair => Loc.Get("Action.Repair"),
            NextAction.OpenAccount => Loc.Get("Action.OpenAccount"),
            NextAction.ContactSupport => Loc.Get("Action.ContactSupport"),
            NextAction.CheckAgain => Loc.Get("Action.CheckAgain"),
            NextAction.UpdateLauncher => Loc.Get("Action.UpdateLauncher"),
            NextAction.FinishUpdate => Loc.Get("Action.FinishUpdate"),
            _ => Loc.Get("SignIn.TryAgain"),
        },
        _ => string.Empty,
    };

    /// <summary>The button is gone when there is nothing to do.</summary>
    public bool HasPrimary => _phase switch
    {
        UpdatePhase.Checking or UpdatePhase.Ready or UpdatePhase.Done => true,
        UpdatePhase.Failed => Failure?.Item2 is not null and not NextAction.None,
        _ => false,
    };

    /// <summary>
    /// Only a download or verification in progress can be cancelled; every other phase offers going
    /// back.
    /// </summary>
    public string SecondaryLabel => Loc.Get(_phase == UpdatePhase.Working ? "Action.Cancel" : "Action.Back");

    /// <summary>While installing there is no going back.</summary>
    public bool HasSecondary => _phase != UpdatePhase.Installing;

    public Command PrimaryCommand { get; }
    public Command SecondaryCommand { get; }

    // ---- Flow ----

    /// <summary>The run begins only once the view is shown.</summary>
    public void Begin()
    {
        Flow = CheckAsync();
    }

    /// <summary>Checks what the run must download and write, then shows what is coming.</summary>
    private async Task CheckAsync()
    {
        if (Shell.Engine is not { } engine)
        {
            return;
        }
        // Cancels a check that is still running before starting a new one under a fresh token.
        _cancel?.Cancel();
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        // Drops any earlier plan, so a retry after a failed check can never install an outdated
        // one.
        _prepared = null;
        _failure = null;
        ShowProgress(new InstallProgress(InstallStep.Check, 0, 0, 0, 0, null), UpdatePhase.Checking);

        // Reports that arrive after the phase has left Checking, or after this check was
        // cancelled, are dropped. Otherwise a late report could turn a Ready or Failed screen back
        // into Checking.
        var progress = new Progress<InstallProgress>(p =>
        {
            if (_phase == UpdatePhase.Checking && !token.IsCancellationRequested)
            {
                ShowProgress(p, UpdatePhase.Checking);
            }
        });
        var result = await engine.PrepareInstallAsync(_card.LicenseId, _releaseId, _mode, progress, token);
        // The result is thrown away if a newer check replaced this one or the shell has moved to
        // another screen in the meantime.
        if (token.IsCancellationRequested || Shell.Current != this)
        {
            return;
        }
        switch (result.Outcome)
        {
            // A Ready outcome that carries no prepared install falls through to the default
            // branch and is shown as a failure.
            case InstallOutcome.Ready when result.Prepared is { } prepared:
                _prepared = prepared;
                ShowReady(Facts(prepared));
                break;
            case InstallOutcome.NothingToRepair:
                ShowNothingToRepair();
                break;
            case InstallOutcome.SessionEnded:
                Shell.SessionEnded();
                break;
            case InstallOutcome.LauncherOutdated:
                Shell.Show(MessageViewModel.LauncherOutdated(Shell, result.Problem));
                break;
            default:
                ShowFailed(result.Outcome, result.Problem, null, null, null, InstallStep.Check);
                break;
        }
    }

    private async Task InstallAsync()
    {
        if (Shell.Engine is not { } engine || _prepared is not { } prepared)
        {
            return;
        }
        // A fresh source, so that Secondary's cancel during Working reaches this run.
        _cancel = new CancellationTokenSource();
        var token = _cancel.Token;
        _failure = null;
        Shell.IsBusy = true;
        try
        {
            // Shows the expected total bytes and object count before the first report arrives,
            // starting from 0 of N.
            ShowProgress(new InstallProgress(InstallStep.Download, 0, prepared.DownloadBytes, 0,
                prepared.ObjectsToFetch, null), UpdatePhase.Working);
            var progress = new Progress<InstallProgress>(p =>
            {
                // Install and Done reports switch the phase to Installing, which hides the
                // secondary button so the run cannot be left while files are being replaced.
                if (_phase is UpdatePhase.Working or UpdatePhase.Installing)
                {
                    ShowProgress(p, p.Step is InstallStep.Install or InstallStep.Done
                        ? UpdatePhase.Installing : UpdatePhase.Working);
                }
            });
            var result = await engine.InstallAsync(prepared, progress, token);
            switch (result.Outcome)
            {
                case InstallOutcome.Installed:
                case InstallOutcome.InstalledCleanupPending:
                    _after = result.Snapshot;
                    ShowDone(removals: result.Removals);
                    break;
                case InstallOutcome.SessionEnded:
                    Shell.SessionEnded();
                    break;
                case InstallOutcome.LauncherOutdated:
                    Shell.Show(MessageViewModel.LauncherOutdated(Shell, result.Problem));
                    break;
                default:
                    // This picks the step marked as failed. Helper-related outcomes count as
                    // Install, and ForeignFolder counts as Install only when a helper result
                    // exists. Anything else keeps the last reported step if it was Verify or
                    // Install, and otherwise falls back to Download.
                    var at = result.Outcome switch
                    {
                        InstallOutcome.DownloadDamaged => InstallStep.Verify,
                        InstallOutcome.HelperFailed or InstallOutcome.HelperRefused
                            or InstallOutcome.UpdateRunning or InstallOutcome.CymeVoRunning
                            or InstallOutcome.JobPathRefused or InstallOutcome.ElevationDeclined
                            => InstallStep.Install,
                        InstallOutcome.ForeignFolder when result.Helper is not null
                            => InstallStep.Install,
                        _ => _progress.Step is InstallStep.Verify or InstallStep.Install
                            ? _progress.Step : InstallStep.Download,
                    };
                    ShowFailed(result.Outcome, result.Problem, result.Helper, result.ExitCode, result.HttpStatus, at);
                    break;
            }
        }
        finally
        {
            // Runs even if the engine throws, so the shell is never left marked busy.
            Shell.IsBusy = false;
        }
    }

    private Task PrimaryAsync()
    {
        switch (_phase)
        {
            case UpdatePhase.Ready:
                // Pressing the button on the Ready screen is itself the confirmation for replacing
                // a classic installation.
                if (_prepared is { ReplacesClassic: true, ReplacementConfirmed: false } prepared)
                {
                    _prepared = prepared.WithReplacementConfirmed();
                }
                Flow = InstallAsync();
                return Flow;
            case UpdatePhase.Done:
                Shell.ShowHomeAndStart(_after ?? Shell.Engine?.Snapshot, _card.LicenseId);
                return Task.CompletedTask;
            case UpdatePhase.Failed:
                switch (Failure?.Item2)
                {
                    case NextAction.Repair:
                        // A repair offered after a failure starts with the default reason and no
                        // damaged-file count. It targets the version that was found, if one is
                        // known.
                        var next = new UpdateViewModel(Shell, _card, InstallMode.Repair, _releaseId,
                            _facts?.Version ?? _version, _year);
                        Shell.Show(next);
                        // Started only after the screen is shown, as Begin requires.
                        next.Begin();
                        return Task.CompletedTask;
                    case NextAction.OpenAccount:
                        Shell.OpenAccountCommand.Execute(null);
                        return Task.CompletedTask;
                    case NextAction.ContactSupport:
                        Shell.OpenSupport();
                        return Task.CompletedTask;
                    case NextAction.CheckAgain:
                        return Shell.CheckAgainAsync();
                    case NextAction.UpdateLauncher:
                        return Shell.UpdateLauncherAsync();
                    case NextAction.FinishUpdate:
                        Shell.FinishLauncherUpdate();
                        return Task.CompletedTask;
                }
                // ShowFailed leaves _prepared in place. A retry reuses the same prepared install
                // unless the failure happened during the check; otherwise everything is checked
                // again.
                Flow = _prepared is not null && _failedAt != InstallStep.Check
                    ? InstallAsync() : CheckAsync();
                return Flow;
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// While Working, cancelling keeps this screen, and the run's own outcome decides what is shown
    /// next. In any other phase, a running check is cancelled and the screen returns home with the
    /// snapshot taken after installing, or null if nothing was installed.
    /// </summary>
    private void Secondary()
    {
        if (_phase == UpdatePhase.Working)
        {
            _cancel?.Cancel();
        }
        else
        {
            _cancel?.Cancel();
            Shell.BackHome(_after);
        }
    }

    // ---- From the engine: updates without involving the shell ----

    public void ShowProgress(InstallProgress progress, UpdatePhase phase)
    {
        _progress = progress;
        SetPhase(phase);
    }

    public void ShowReady(UpdateFacts facts)
    {
        _facts = facts;
        SetPhase(UpdatePhase.Ready);
    }

    public void ShowDone(UpdateFacts? facts = null, IReadOnlyList<RemovalReport>? removals = null)
    {
        if (facts is not null)
        {
            _facts = facts;
        }
        // With no removals reported, the list is reset to empty, and the removal text disappears.
        _removals = removals ?? Array.Empty<RemovalReport>();
        // Clears a leftover "nothing to repair" notice, so the title reports success.
        _failure = null;
        SetPhase(UpdatePhase.Done);
    }

    /// <summary>A repair that had nothing to replace: a calm notice without a button.</summary>
    public void ShowNothingToRepair()
    {
        // The failure is set while the phase is Done. As a result the title reads "intact", the
        // phase line reads "nothing found", and NextAction.None leaves no follow-up action.
        _failure = () => (new Notice(
            Loc.Get("Install.Nothing.Title"),
            Loc.Format("Install.Nothing.Text", Product, _facts?.Version ?? _version),
            NoticeKind.Info), NextAction.None);
        SetPhase(UpdatePhase.Done);
    }

    public void ShowFailed(InstallOutcome outcome, ApiProblem? problem, HelperOutcome? helper,
        int? exitCode, int? httpStatus, InstallStep at)
    {
        _failedAt = at;
        var product = Product + " " + _year.ToString(CultureInfo.InvariantCulture);
        // The product text is fixed when the failure happens, for example "Product 2024" using
        // invariant digits. Everything else is rebuilt on each read.
        _failure = () => WithLauncherUpdate(InstallMessages.ForFailure(
            outcome, problem, helper, exitCode, httpStatus, product, _facts?.DownloadBytes ?? 0, Shell.Formats));
        SetPhase(UpdatePhase.Failed);
    }

    /// <summary>The run was refused, but the cause is the old launcher: the button offers to update it.</summary>
    public void ShowLauncherUpdateNotice(Func<Notice> notice)
    {
        _failure = () => (notice(), NextAction.UpdateLauncher);
        SetPhase(UpdatePhase.Failed);
    }

    /// <summary>
    /// The run fails on an old launcher that only a reinstall can renew: the notice then says
    /// what to do next, and the button leads to support.
    /// </summary>
    private (Notice, NextAction) WithLauncherUpdate((Notice, NextAction) failure)
    {
        // When the launcher can only be renewed by a reinstall, an offer to update it would lead
        // nowhere. The text is replaced by the shell's next-step text, and the action becomes
        // contacting support.
        if (failure.Item2 == NextAction.UpdateLauncher && Shell.UpdateStatus is { Reinstall: true } status)
        {
            return (new Notice(failure.Item1.Title, ShellViewModel.Compose(status.NextText), NoticeKind.Warn),
                NextAction.ContactSupport);
        }
        return failure;
    }

    private void SetPhase(UpdatePhase phase)
    {
        _phase = phase;
        // Every property whose value follows from phase, progress, facts or failure must be listed
        // here, or the view keeps showing its old value. VersionLabel, SecondLabel, SizeLabel and
        // SideOne depend only on the mode, which never changes, so they are not raised.
        foreach (var name in new[]
        {
            nameof(Phase), nameof(Title), nameof(Subtitle),
            nameof(Steps), nameof(ActiveStep), nameof(FailedStep), nameof(IsComplete), nameof(IsMoving), nameof(PipelineName),
            nameof(PhaseText), nameof(PhaseIsWarn), nameof(PhaseIsCalm),
            nameof(ShowMeter), nameof(Fraction), nameof(MeterName), nameof(BytesText), nameof(SpeedText),
            nameof(VersionValue), nameof(SecondValue), nameof(SizeValue),
            nameof(HasNotice), nameof(NoticeTitle), nameof(NoticeText), nameof(NoticeIsWarn), nameof(ShowCalmTitle), nameof(ShowWarnTitle),
            nameof(PrimaryLabel), nameof(HasPrimary), nameof(SecondaryLabel), nameof(HasSecondary), nameof(SideTwo),
            nameof(RemovesYears),
        })
        {
            Raise(name);
        }
        // Re-evaluates whether each button can run, since both depend on the phase.
        PrimaryCommand.Refresh();
        SecondaryCommand.Refresh();
    }

    /// <summary>The cleanup's close, after the run has removed the old year or while that is still pending.</summary>
    private string RemovalSentence(RemovalReport report) => report.State switch
    {
        RemovalState.Removed => Loc.Format("Remove.Done.Text", report.Installation.Year),
        RemovalState.RemovedLeftovers => Loc.Format("Remove.Done.Leftovers.Text", report.Installation.Year),
        _ => Loc.Format("Remove.Pending.Text", _year, report.Installation.Year,
            Loc.Get(report.State == RemovalState.PendingRunning ? "Remove.Pending.Running" : "Remove.Pending.Other")),
    };

    /// <summary>
    /// The years to be removed are copied into the facts here, so they can be shown before the
    /// install runs.
    /// </summary>
    private static UpdateFacts Facts(PreparedInstall prepared) => new(
        prepared.Version,
        prepared.InstalledVersion,
        prepared.DownloadBytes,
        prepared.FilesToWrite,
        prepared.FilesTotal,
        prepared.ReplacesClassic,
        prepared.Removals.Select(r => r.Year).ToArray());
}
