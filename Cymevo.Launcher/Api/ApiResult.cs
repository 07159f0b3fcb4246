using Cymevo.Launcher.Http;

namespace Cymevo.Launcher.Api;

// How a call ended, told apart by the shell's own words: no-answer is one
// word, a problem is a ProblemCode, bad-answer is one word and answered-for-
// real. A `Problem` is never collapsed into "no answer".
public enum ApiOutcome
{
    Ok,
    Problem,      // the server answered with a problem+json
    Unreachable,  // no answer at all (name, connect, timeout, no bearer)
    BadAnswer,    // an answer, but unintelligible or in transport violation
    SessionEnded, // 4.10: refresh refused; re-sign-in is the only way forward
}

// The single thing every launcher-to-Elnoro call hands its caller: success with
// a verified value, a decoded problem, a network failure, an in-transport
// violation, or a ended session. Nothing else crosses 5.8.
public sealed class ApiResult<T> where T : class
{
    /// <summary>
    /// The constructor is private, so the factories below are the only way in. Problem is set only
    /// by From, which makes Problem non-null exactly when Outcome is Problem.
    /// </summary>
    private ApiResult(ApiOutcome outcome, T? value, ApiProblem? problem,
        NetworkFailure failure)
    {
        Outcome = outcome;
        Value = value;
        Problem = problem;
        Failure = failure;
    }

    public ApiOutcome Outcome { get; }
    public T? Value { get; }
    public ApiProblem? Problem { get; }
    public NetworkFailure Failure { get; }
    public bool IsOk => Outcome == ApiOutcome.Ok;

    // Which problem it was - or Unknown, the harmless reading of anything else.
    public ProblemCode Code => Problem?.Code ?? ProblemCode.Unknown;

    // 5.8's server-at-fault test: no answer, an unintelligible answer, or a 5xx
    // problem. A signed 503 or 409 is the server answering properly - the
    // governed shell when the first launch needs Elnoro.
    public bool IsServerUnavailable =>
        Outcome is ApiOutcome.Unreachable or ApiOutcome.BadAnswer
        || (Outcome == ApiOutcome.Problem && Problem!.Status >= 500);

    /// <summary>
    /// Failure stays None except on NoAnswer, the one outcome that records why no answer came.
    /// </summary>
    internal static ApiResult<T> Ok(T value) =>
        new(ApiOutcome.Ok, value, null, NetworkFailure.None);
    internal static ApiResult<T> From(ApiProblem problem) =>
        new(ApiOutcome.Problem, null, problem, NetworkFailure.None);
    internal static ApiResult<T> NoAnswer(NetworkFailure failure) =>
        new(ApiOutcome.Unreachable, null, null, failure);
    internal static ApiResult<T> Bad() =>
        new(ApiOutcome.BadAnswer, null, null, NetworkFailure.None);
    internal static ApiResult<T> Ended() =>
        new(ApiOutcome.SessionEnded, null, null, NetworkFailure.None);

    /// <summary>
    /// Only a problem prints its detail; every other outcome prints just its name.
    /// </summary>
    public override string ToString() =>
        Outcome == ApiOutcome.Problem ? "problem " + Problem
        : Outcome.ToString();
}
