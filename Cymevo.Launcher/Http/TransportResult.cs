namespace Cymevo.Launcher.Http;

/// <summary>
/// One answer as the transport hands it on: the status and the bounded body, or no status and the
/// reason no answer came. Body is never null; callers wipe it once they have decoded it.
/// </summary>
public sealed class TransportResult
{
    internal TransportResult(int? status, byte[] body, NetworkFailure failure, TimeSpan? retryAfter)
    {
        Status = status;
        Body = body;
        Failure = failure;
        RetryAfter = retryAfter;
    }

    /// <summary>The HTTP status, or null when no answer arrived.</summary>
    public int? Status { get; }

    /// <summary>The answer's bytes, empty when there were none or more than the cap allowed.</summary>
    public byte[] Body { get; }

    /// <summary>Why no answer arrived; None whenever Status is set.</summary>
    public NetworkFailure Failure { get; }

    /// <summary>The answer's Retry-After, when it carried one.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>A 2xx answer.</summary>
    public bool IsSuccess => Status is >= 200 and <= 299;
}

/// <summary>One retry about to happen: how long it waits, and which retry of the four it is.</summary>
public sealed record RetryNotice(TimeSpan Wait, int Retry);
