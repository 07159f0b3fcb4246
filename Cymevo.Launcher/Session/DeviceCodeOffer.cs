namespace Cymevo.Launcher.Session;

/// <summary>
/// What the sign-in window shows: where to go and what to type. The device code itself is kept
/// internal, so a component that puts this on screen cannot leak the one value that polls.
/// </summary>
/// <remarks>
/// Internal constructor: the offer is issued by <c>ConnectClient.RequestDeviceCodeAsync</c>, never
/// built elsewhere.
/// </remarks>
public sealed class DeviceCodeOffer
{
  internal DeviceCodeOffer(
      string deviceCode,
      string userCode,
      Uri verificationUri,
      Uri verificationUriComplete,
      DateTimeOffset expiresAt,
      TimeSpan interval)
  {
    DeviceCode = deviceCode;
    UserCode = userCode;
    VerificationUri = verificationUri;
    VerificationUriComplete = verificationUriComplete;
    ExpiresAt = expiresAt;
    Interval = interval;
  }

  /// <summary>The short code the licensee types on the page.</summary>
  public string UserCode { get; }

  /// <summary>The page the licensee opens to type <see cref="UserCode"/> in.</summary>
  public Uri VerificationUri { get; }

  /// <summary>The same page with the code already filled in.</summary>
  public Uri VerificationUriComplete { get; }

  /// <summary>The page in the launcher's language, with the same fragment the server built it with.</summary>
  public Uri VerificationUriFor(string language)
  {
    // Any other language gets the server's URI unchanged.
    if (language is not ("en" or "de" or "fr"))
    {
      return VerificationUriComplete;
    }

    // The launcher opens this URI in the browser, which must land on the page in the launcher's own
    // language. The query and the fragment stay exactly as the server built them; lang is added to
    // the query.
    var full = VerificationUriComplete.AbsoluteUri;
    // The first '#' starts the fragment, which stays after the query: "path?code=AB#f" becomes
    // "path?code=AB&lang=de#f".
    var hash = full.IndexOf('#', StringComparison.Ordinal);
    var fragment = hash < 0 ? string.Empty : full[hash..];
    var rest = hash < 0 ? full : full[..hash];

    // Start a query when there is none; otherwise append to the existing one.
    var joiner = !rest.Contains('?', StringComparison.Ordinal) ? "?" : rest.EndsWith('?') || rest.EndsWith('&') ? string.Empty : "&";
    // The language is one of three fixed ASCII values here, so it goes into the query without
    // escaping.
    return new Uri(rest + joiner + "lang=" + language + fragment);
  }

  /// <summary>When the server gives up on this code. After that, nothing returned completes the sign-in.</summary>
  public DateTimeOffset ExpiresAt { get; }

  /// <summary>How often polling may ask. Polling faster is answered with <c>slow_down</c>.</summary>
  public TimeSpan Interval { get; }

  /// <summary>The long code that polls. Never shown, never logged.</summary>
  internal string DeviceCode { get; }

  /// <inheritdoc/>
  public override string ToString() => "device code offer";
}
