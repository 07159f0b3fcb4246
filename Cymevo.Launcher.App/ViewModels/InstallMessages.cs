using System.Globalization;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Updater;
using Loc = Cymevo.Launcher.App.Localization.Loc;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>
/// Plain language for the install and update failures and for the licence gate.
/// </summary>
public static class InstallMessages {
    /// <summary>Every install and update failure the launcher shows, named from code so a test can walk it.</summary>
    public static IReadOnlyList<InstallOutcome> Failures { get; } = [
        InstallOutcome.NoConnection,
        InstallOutcome.PackageInvalid,
        InstallOutcome.DownloadRefused,
        InstallOutcome.LicenseNotUsable,
        InstallOutcome.DiskFull,
        InstallOutcome.HelperMissing,
        InstallOutcome.HelperFailed,
        InstallOutcome.NotCovered,
        InstallOutcome.Cancelled,
        InstallOutcome.ReplacementNotConfirmed,
        InstallOutcome.ForeignFolder,
        InstallOutcome.LauncherOutdated,
        InstallOutcome.JobPathRefused,
        InstallOutcome.HelperRefused,
        InstallOutcome.DownloadDamaged,
        InstallOutcome.LauncherTooOld,
        InstallOutcome.CacheNotWritable,
        InstallOutcome.UpdateRunning,
        InstallOutcome.CymeVoRunning,
        InstallOutcome.ElevationDeclined,
        InstallOutcome.LauncherUpdateUnfinished
    ];

    /// <summary>Every helper verdict that is a refusal.</summary>
    public static IReadOnlyList<HelperOutcome> HelperRefusals { get; } = [
        HelperOutcome.FolderRefused,
        HelperOutcome.BadJob,
        HelperOutcome.VersionRefused,
        HelperOutcome.BadManifest,
        HelperOutcome.BadSignature,
        HelperOutcome.FileMissing,
        HelperOutcome.VerifyFailed
    ];

    /// <summary>The failure itself and the one thing to do about it.</summary>
    public static (Notice Notice, NextAction Action) ForFailure(InstallOutcome outcome, ApiProblem? problem, HelperOutcome? helper, int? exitCode, int? httpStatus, string product, long downloadBytes, Formats formats) {
        // The one outcome whose words are the header's, not a row's.
        if (outcome == InstallOutcome.HelperMissing) return (new Notice(Loc.Get("Start.HelperMissing.Title"), Loc.Get("Start.HelperMissing.Text"), NoticeKind.Warn), NextAction.None);
        // The launcher has replaced itself and should start again on the installed copy.
        if (outcome == InstallOutcome.LauncherUpdateUnfinished) return (new Notice(Loc.Get("SelfUpdate.Title"), Loc.Get("SelfUpdate.Recover.Text"), NoticeKind.Warn), NextAction.FinishUpdate);
        // Only the two outcomes above skip the rule table.
        return RuleFor(outcome, problem, helper, exitCode, httpStatus, product, downloadBytes, formats);
    }

    /// <summary>
    /// What a licence gate says: title, text, the line for the next step, and the step itself.
    /// </summary>
    public static (string Title, string Text, string Next, NextAction Action) ForGate(LicenseStatusReport status, string product) {
        // Any report with a non-default Kind takes this branch before its code is read, so even a
        // known code is then shown with the unknown title, a text chosen by Kind and a support
        // step.
        if (status.Kind != default) return (Loc.Get("Gate.Unknown.Title"), Loc.Get("Gate." + status.Kind + ".Text"), Loc.Get("Gate.Next.Support"), NextAction.ContactSupport);
        // A code this build has no words for gets one generic text that carries the raw code, so
        // the user can still quote it to support.
        if (!status.IsKnownCode) return (Loc.Get("Gate.Unknown.Title"), Loc.Format("Gate.NewCode.Text", status.Code), Loc.Get("Gate.Next.Support"), NextAction.ContactSupport);
        // Any known code not listed here is treated as passing, so the user is told to try again.
        var action = status.Code switch {
            "PCL-15" or "PCL-16" => NextAction.Repair,
            "PCL-06" or "PCL-17" or "PCL-19" => NextAction.ContactSupport,
            "PCL-09" => NextAction.OpenAccount,
            _ => NextAction.TryAgain
        };
        // PCL-12 and PCL-13 fall under TryAgain, so they can only reach the default arm here,
        // where they get the clock line instead of the check line.
        var next = action switch {
            NextAction.Repair => "Gate.Next.Repair",
            NextAction.ContactSupport => "Gate.Next.Support",
            NextAction.OpenAccount => "Gate.Next.Account",
            _ => status.Code is "PCL-12" or "PCL-13" ? "Gate.Next.Clock" : "Gate.Next.Check"
        };
        // Every known code needs both keys: "PCL-09" reads "Gate.PCL-09.Title" and
        // "Gate.PCL-09.Text", and the text is formatted with the product name.
        return (Loc.Get("Gate." + status.Code + ".Title"), Loc.Format("Gate." + status.Code + ".Text", product), Loc.Get(next), action);
    }

    /// <summary>The notice and next step for every outcome that is not handled before.</summary>
    static (Notice, NextAction) RuleFor(InstallOutcome outcome, ApiProblem? problem, HelperOutcome? helper, int? exitCode, int? httpStatus, string product, long downloadBytes, Formats formats) => outcome switch {
        InstallOutcome.DownloadRefused when problem is not null =>
            (Messages.ForProblem(problem, formats), problem.Code is ProblemCode.ReleaseNotFound or ProblemCode.StorageUnavailable ? NextAction.CheckAgain : NextAction.TryAgain),
        InstallOutcome.DownloadRefused => (Notice("Install.Fail.StoreRefused", httpStatus is { } s ? s.ToString(CultureInfo.InvariantCulture) : "-"), NextAction.TryAgain),
        InstallOutcome.HelperRefused when helper is { } verdict => (Notice("Install.Helper." + HelperOutcomeNames.ContractName(verdict), product), verdict switch {
            HelperOutcome.BadSignature or HelperOutcome.FolderRefused => NextAction.ContactSupport,
            HelperOutcome.FileMissing or HelperOutcome.VerifyFailed or HelperOutcome.ProbeFailed => NextAction.Repair,
            _ => NextAction.TryAgain
        }),
        InstallOutcome.HelperFailed => (Notice("Install.Fail.HelperFailed", exitCode is { } e ? e.ToString(CultureInfo.InvariantCulture) : "-"), NextAction.ContactSupport),
        InstallOutcome.DiskFull => (Notice("Install.Fail.DiskFull", Formats.Size(downloadBytes)), NextAction.TryAgain),
        InstallOutcome.LauncherOutdated => (Messages.ForProblem(problem ?? new ApiProblem { Status = 426, Code = ProblemCode.LauncherOutdated }, formats), NextAction.UpdateLauncher),
        _ => (Notice("Install.Fail." + outcome, product), Action(outcome))
    };

    /// <summary>
    /// This is the fallback step for outcomes without their own row. HelperRefused with no helper
    /// verdict also lands here and gets TryAgain.
    /// </summary>
    static NextAction Action(InstallOutcome outcome) => outcome switch {
        InstallOutcome.NotCovered => NextAction.CheckAgain,
        InstallOutcome.LauncherTooOld => NextAction.UpdateLauncher,
        InstallOutcome.LicenseNotUsable or InstallOutcome.JobPathRefused or InstallOutcome.ForeignFolder => NextAction.ContactSupport,
        InstallOutcome.DownloadDamaged => NextAction.Repair,
        InstallOutcome.Cancelled or InstallOutcome.ReplacementNotConfirmed => NextAction.None,
        _ => NextAction.TryAgain
    };

    /// <summary>
    /// The key is a prefix, so "Install.Fail.Cancelled" reads ".Title" and ".Text". Only the text
    /// is formatted with the arguments, and every notice built here is a warning.
    /// </summary>
    static Notice Notice(string key, params object[] args) => new(Loc.Get(key + ".Title"), Loc.Format(key + ".Text", args), NoticeKind.Warn);
}
