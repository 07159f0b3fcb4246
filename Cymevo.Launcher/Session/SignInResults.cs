namespace Cymevo.Launcher.Session;

/// <summary>Outcome of one request for a sign-in code.</summary>
/// <param name="RetryAfter">How long to back off before asking for another code, when the server asked.</param>
public sealed record CodeRequestResult(
    CodeRequestOutcome Outcome,
    DeviceCodeOffer? Offer,
    TimeSpan? RetryAfter);

/// <summary>Result of one switching sign-in attempt.</summary>
public sealed record SignInResult(SignInOutcome Outcome, string? Email);
