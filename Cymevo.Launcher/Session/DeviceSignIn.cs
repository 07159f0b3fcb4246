/*
 * Runs a device-code sign-in in two steps: RequestCodeAsync asks Connect for a code and reduces
 * the answer to what the window shows, then WaitForApprovalAsync takes the resulting offer and
 * polls until it resolves. Each round waits first, then checks the offer's expiry against the
 * injected TimeProvider, and only then polls. Slow-down answers lengthen the interval for the rest
 * of the wait. An approved grant counts as signed in only once the session has adopted its tokens.
 */
using Cymevo.Launcher.Diagnostics;

namespace Cymevo.Launcher.Session;

/// <summary>
/// Drives one device-code sign-in: ask for a code, then poll until the user approves it.
/// </summary>
public sealed class DeviceSignIn
{
    /// <summary>How much the polling interval grows on every <c>slow_down</c>.</summary>
    public static readonly TimeSpan SlowDownStep = TimeSpan.FromSeconds(5);

    private readonly ConnectClient _connect;
    private readonly AccountSession _session;
    private readonly TimeProvider _time;
    private readonly ILauncherLog _log;

    internal DeviceSignIn(ConnectClient connect, AccountSession session, TimeProvider time, ILauncherLog log)
    {
        _connect = connect;
        _session = session;
        _time    = time;
        _log     = log;
    }

    /// <summary>Asks Connect for a device code and reduces the answer to what the window shows.</summary>
    public async Task<CodeRequestResult> RequestCodeAsync(CancellationToken cancellationToken)
    {
        DeviceRequestResult result =
            await _connect.RequestDeviceCodeAsync(cancellationToken).ConfigureAwait(false);

        _log.Write(LauncherLogLevel.Information,
            "sign-in: code request " + result.Status + (result.Error == null ? "" : " " + result.Error));

        // Only Ok carries the offer and only RateLimited carries the retry-after time; any status
        // besides these and Unreachable becomes Failed.
        return result.Status switch
        {
            DeviceRequestStatus.Ok          => new CodeRequestResult(CodeRequestOutcome.Ok, result.Offer, null),
            DeviceRequestStatus.RateLimited => new CodeRequestResult(CodeRequestOutcome.RateLimited, null, result.RetryAfter),
            DeviceRequestStatus.Unreachable => new CodeRequestResult(CodeRequestOutcome.Unreachable, null, null),
            _                               => new CodeRequestResult(CodeRequestOutcome.Failed, null, null),
        };
    }

    /// <summary>
    /// Polls for <paramref name="offer"/> until it is approved, denied, expired or cancelled.
    /// </summary>
    /// <remarks>
    /// An approved grant is adopted as the session before it counts as signed in.
    /// </remarks>
    public async Task<SignInResult> WaitForApprovalAsync(DeviceCodeOffer offer, CancellationToken cancellationToken)
    {
        // The interval only ever grows: each slow_down adds five seconds, so an offer interval of
        // 5 s becomes 10 s, then 15 s.
        TimeSpan interval = offer.Interval;
        // Remembers whether the latest poll failed to reach Connect, so that an expiry right after
        // it reports Unreachable instead of TimedOut.
        bool lastPollUnreachable = false;

        try
        {
            while (true)
            {
                // The wait comes before the first poll, so the first request goes out one full
                // interval after the call.
                await Task.Delay(interval, _time, cancellationToken).ConfigureAwait(false);

                // Expiry is checked before each poll, so no poll is sent for a code already past
                // its lifetime.
                if (_time.GetUtcNow() >= offer.ExpiresAt)
                {
                    _log.Write(LauncherLogLevel.Information, "sign-in: the code expired");
                    return new SignInResult(
                        lastPollUnreachable ? SignInOutcome.Unreachable : SignInOutcome.TimedOut, null);
                }

                GrantResult poll = await _connect.PollAsync(offer, cancellationToken).ConfigureAwait(false);
                lastPollUnreachable = poll.Status == GrantStatus.Unreachable;

                switch (poll.Status)
                {
                    case GrantStatus.Ok:
                        // Connect's approval alone is not enough: if the session cannot adopt the
                        // tokens, the sign-in ends as Failed.
                        if (!await _session.AdoptAsync(poll.Tokens, cancellationToken).ConfigureAwait(false))
                            return new SignInResult(SignInOutcome.Failed, null);
                        return new SignInResult(SignInOutcome.SignedIn, poll.Tokens.Email);

                    // Pending, unreachable and server-error answers all keep polling at the
                    // unchanged interval until expiry or cancellation ends the loop.
                    case GrantStatus.AuthorizationPending:
                    case GrantStatus.Unreachable:
                    case GrantStatus.ServerError:
                        continue;

                    case GrantStatus.SlowDown:
                        interval += SlowDownStep;
                        _log.Write(LauncherLogLevel.Information,
                            "sign-in: slow_down, interval now " + interval.TotalSeconds + " s");
                        continue;

                    case GrantStatus.AccessDenied:
                        _log.Write(LauncherLogLevel.Information, "sign-in: denied in the browser");
                        return new SignInResult(SignInOutcome.Denied, null);

                    case GrantStatus.ExpiredToken:
                        _log.Write(LauncherLogLevel.Information, "sign-in: expired_token");
                        return new SignInResult(SignInOutcome.TimedOut, null);

                    case GrantStatus.RateLimited:
                        // Only the part of retry-after beyond the interval is waited here, because
                        // the loop waits the interval again: retry-after 20 s with a 5 s interval
                        // waits 15 s here, then 5 s at the top, 20 s in all.
                        if (poll.RetryAfter is { } retryAfter && retryAfter > interval)
                            await Task.Delay(retryAfter - interval, _time, cancellationToken).ConfigureAwait(false);
                        continue;

                    // Any other status is logged with the whole poll result at warning level and
                    // ends the sign-in as Failed.
                    default:
                        _log.Write(LauncherLogLevel.Warning, "sign-in: poll failed " + poll);
                        return new SignInResult(SignInOutcome.Failed, null);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the caller's own token becomes Cancelled; an
            // OperationCanceledException raised while that token is not cancelled propagates.
            return new SignInResult(SignInOutcome.Cancelled, null);
        }
    }
}
