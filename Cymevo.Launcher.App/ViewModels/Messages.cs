/*
 * Turns server refusals, file store results and sign-in outcomes into Notice values, each with a
 * localized title and sentence. Every text is a Loc lookup keyed by the problem or outcome name,
 * and Loc.Format slots in at most one fact, such as a day, a year, a version or a minute count.
 * ForStart hands any outcome it does not name to ForVerdict. ForUnavailable, ForSignIn and
 * ForCodeRequest fall back to the shared unreachable notice when there is no server answer to
 * word. Notices take the record's default Warn kind unless a branch sets Info, as AlreadyRunning
 * and UpdateRunning do.
 */
using System;
using Cymevo.Launcher.Api;
using Cymevo.Launcher.App.Localization;
using Cymevo.Launcher.Installs;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Session;
using Cymevo.Launcher.Startup;
using Cymevo.Licensing;

namespace Cymevo.Launcher.App.ViewModels;

/// <summary>The one place a problem code, an outcome and a store result become words.</summary>
public static class Messages
{
    /// <summary>A refusal from the server, by its meaning rather than its words.</summary>
    public static Notice ForProblem(ApiProblem problem, Formats formats)
    {
        // Unknown codes map to the literal "unknown", so all of them share one set of keys, such
        // as "Problem.unknown.Title". Every other code uses the text that ProblemCodes.Text gives
        // it.
        var code = problem.Code == ProblemCode.Unknown ? "unknown" : ProblemCodes.Text(problem.Code);
        // The fact is the single value the sentence can name. Dates go through formats.Day, and a
        // missing optional field leaves the fact null. RateLimited always has a fact: with no
        // RetryAfter it is worded as one minute. Unknown always has one too: the raw code text, or
        // "HTTP " plus the status, giving for example "HTTP 503".
        object? fact = problem.Code switch
        {
            ProblemCode.LicenseRevoked => problem.RevokedAt is { } revokedAt ? formats.Day(revokedAt) : null,
            ProblemCode.LicenseExpired => problem.ValidUntil is { } validUntil ? formats.Day(validUntil) : null,
            ProblemCode.ReleaseNotAllowed => problem.ReleasedAt is { } releasedAt ? formats.Day(releasedAt) : null,
            ProblemCode.ReleaseLimitReached => problem.Releases?.NextAvailableAt is { } next ? formats.Day(next) : null,
            ProblemCode.NoReleaseCovered => problem.LicenseYear,
            ProblemCode.LauncherOutdated => problem.MinSupportedVersion,
            ProblemCode.FingerprintIncomplete => problem.Missing.Count > 0 ? string.Join(", ", problem.Missing) : null,
            ProblemCode.RateLimited => Formats.Minutes(problem.RetryAfter ?? TimeSpan.FromMinutes(1)),
            ProblemCode.Unknown => problem.CodeText ?? $"HTTP {problem.Status}",
            _ => null,
        };
        // The NoFact suffix is added only when the fact is null and the code is one that
        // HasFactVariant lists. For example, LicenseExpired without ValidUntil reads the
        // TextNoFact key, and so does FingerprintIncomplete with an empty Missing list. Codes
        // outside the list always use the plain Text key, even with a null fact.
        var key = "Problem." + code + ".Text" + (fact is null && HasFactVariant(problem.Code) ? "NoFact" : "");
        // The title key uses the same code segment as the text key, so both must exist for every
        // code. Server refusals are always shown as Warn.
        return new Notice(Loc.Get($"Problem.{code}.Title"), Loc.Format(key, fact), NoticeKind.Warn);
    }

    /// <summary>Problems whose text exists in both shapes: with the fact I can say when,
    /// without it I still name the limit. Any other kind has only the one sentence.</summary>
    public static bool HasFactVariant(ProblemCode code) => code is
        ProblemCode.LicenseRevoked or ProblemCode.LicenseExpired or ProblemCode.ReleaseNotAllowed
        or ProblemCode.ReleaseLimitReached or ProblemCode.NoReleaseCovered
        or ProblemCode.LauncherOutdated or ProblemCode.FingerprintIncomplete;

    /// <summary>
    /// Fixed wording with no fact and the default Warn kind. It is reused by ForUnavailable,
    /// ForSignIn and ForCodeRequest, so a missing server reads the same on every screen.
    /// </summary>
    public static Notice Unreachable() =>
        new(Loc.Get("Notice.Unreachable.Title"), Loc.Get("Notice.Unreachable.Text"));

    /// <summary>A server answer says what it is worth; no server at all is the same notice either way.</summary>
    public static Notice ForUnavailable(ApiProblem? problem, Formats formats) =>
        problem is null || problem.Code == ProblemCode.Unknown ? Unreachable() : ForProblem(problem, formats);

    /// <summary>
    /// Refused puts the check's code into the sentence, or "-" when no check is attached. Mismatch
    /// reuses the same refusal title and sentence with "id" in place of the code. A missing folder
    /// has its own notice, and any failure not named here gets the write-failed notice.
    /// </summary>
    public static Notice ForStore(StoreResult store) => store.Failure switch
    {
        StoreFailure.Refused => new Notice(Loc.Get("Notice.FileRefused.Title"),
            Loc.Format("Notice.FileRefused.Text", store.Check?.ToCode() ?? "-"), NoticeKind.Warn),
        StoreFailure.Mismatch => new Notice(Loc.Get("Notice.FileRefused.Title"),
            Loc.Format("Notice.FileRefused.Text", "id"), NoticeKind.Warn),
        StoreFailure.FolderMissing => new Notice(Loc.Get("Notice.FolderMissing.Title"),
            Loc.Get("Notice.FolderMissing.Text"), NoticeKind.Warn),
        _ => new Notice(Loc.Get("Notice.WriteFailed.Title"), Loc.Get("Notice.WriteFailed.Text"))
    };

    /// <summary>
    /// Fixed wording with the default Warn kind. It takes no argument, so nothing about the cause
    /// reaches the person.
    /// </summary>
    public static Notice FingerprintUnavailable() =>
        new(Loc.Get("Notice.Fingerprint.Title"), Loc.Get("Notice.Fingerprint.Text"));

    /// <summary>What Start said, worded, with the check-in subtype attaching as its line.</summary>
    public static Notice ForStart(StartResult result, string edition, Formats formats,
        DateTimeOffset? checkInBy, int? includedYear = null) => result.Outcome switch
    {
        StartOutcome.Started => null!,
        StartOutcome.AlreadyRunning => new Notice(Loc.Get("Start.AlreadyRunning.Title"),
            Loc.Format("Start.AlreadyRunning.Text", result.Install?.Year is { } year ? year : (object)Formats.Product(edition)),
            NoticeKind.Info),
        StartOutcome.NotAllowed => new Notice(Loc.Get("Start.NotAllowed.Title"), Loc.Get("Start.NotAllowed.Text")),
        StartOutcome.RecoveryDeclined => new Notice(Loc.Get("Start.RecoveryDeclined.Title"), Loc.Get("Start.RecoveryDeclined.Text")),
        StartOutcome.RecoveryFailed => new Notice(Loc.Get("Start.RecoveryFailed.Title"),
            Loc.Format("Start.RecoveryFailed.Text", result.HelperExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-")),
        StartOutcome.HelperMissing => new Notice(Loc.Get("Start.HelperMissing.Title"), Loc.Get("Start.HelperMissing.Text")),
        StartOutcome.ProcessFailed => new Notice(Loc.Get("Start.ProcessFailed.Title"), Loc.Get("Start.ProcessFailed.Text")),
        StartOutcome.LauncherUpdateUnfinished => new Notice(Loc.Get("SelfUpdate.Title"), Loc.Get("SelfUpdate.Recover.Text"), NoticeKind.Warn),
        _ => ForVerdict(result.Verdict, Formats.Product(edition), formats, checkInBy, includedYear)
    };

    /// <summary>The verdict names its subtype: a lapse can only be a check-in lapse.</summary>
    public static Notice ForVerdict(StartVerdict verdict, string product, Formats formats,
        DateTimeOffset? checkInBy, int? includedYear = null) => verdict switch
    {
        StartVerdict.UpdateRunning => new Notice(Loc.Get("Start.UpdateRunning.Title"),
            Loc.Get("Start.UpdateRunning.Text"), NoticeKind.Info),
        StartVerdict.NotInstalled => new Notice(Loc.Get("Start.NotInstalled.Title"),
            Loc.Format("Start.NotInstalled.Text", product)),
        StartVerdict.NotInstalledByLauncher => new Notice(Loc.Get("Start.NotInstalledByLauncher.Title"),
            Loc.Format("Start.NotInstalledByLauncher.Text", product)),
        StartVerdict.NotCovered => includedYear is { } year
            ? new Notice(Loc.Get("Start.NotCovered.Title"), Loc.Format("Start.NotCovered.Text", year))
            : new Notice(Loc.Get("Start.NotCovered.Title"), Loc.Get("Start.NotAllowed.Text")),
        StartVerdict.CheckInPassed => new Notice(Loc.Get("Start.CheckInPassed.Title"),
            Loc.Format("Start.CheckInPassed.Text", checkInBy is { } due ? formats.When(due) : "-"), NoticeKind.Warn),
        _ => new Notice(Loc.Get("Start.NotAllowed.Title"), Loc.Get("Start.NotAllowed.Text"))
    };

    /// <summary>
    /// Denied and TimedOut have their own texts, and Unreachable reuses the shared notice. Any
    /// other outcome gets the generic sign-in failure text.
    /// </summary>
    public static Notice ForSignIn(SignInOutcome outcome) => outcome switch
    {
        SignInOutcome.Denied => new Notice(Loc.Get("SignIn.Denied.Title"), Loc.Get("SignIn.Denied.Text")),
        SignInOutcome.TimedOut => new Notice(Loc.Get("SignIn.TimedOut.Title"), Loc.Get("SignIn.TimedOut.Text")),
        SignInOutcome.Unreachable => Unreachable(),
        _ => new Notice(Loc.Get("SignIn.Failed.Title"), Loc.Get("SignIn.Failed.Text"))
    };

    /// <summary>
    /// As in ForProblem, a rate limit with no RetryAfter is worded as one minute. Outcomes other
    /// than RateLimited and Unreachable all get the generic sign-in failure text.
    /// </summary>
    public static Notice ForCodeRequest(CodeRequestResult result) => result.Outcome switch
    {
        CodeRequestOutcome.RateLimited => new Notice(Loc.Get("SignIn.RateLimited.Title"),
            Loc.Format("SignIn.RateLimited.Text", Formats.Minutes(result.RetryAfter ?? TimeSpan.FromMinutes(1)))),
        CodeRequestOutcome.Unreachable => Unreachable(),
        _ => new Notice(Loc.Get("SignIn.Failed.Title"), Loc.Get("SignIn.Failed.Text"))
    };
}
