namespace Cymevo.Launcher.Http;

/// <summary>
/// The server's time as its answers' Date headers tell it, against this PC's clock. Only shown:
/// nothing here changes what a licence check decides.
/// </summary>
public sealed class ServerClock
{
    /// <summary>How far this PC's clock may run off the server's before the launcher says so.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private TimeSpan? _skew;
    private DateTimeOffset? _serverTime;

    public ServerClock(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>Server time less this PC's time at the last answer; positive when this PC is behind.</summary>
    public TimeSpan? Skew
    {
        get { lock (_gate) return _skew; }
    }

    /// <summary>The server's Date at the last answer that carried one.</summary>
    public DateTimeOffset? LastServerTime
    {
        get { lock (_gate) return _serverTime; }
    }

    /// <summary>The last answer put this PC's clock further off than <see cref="Tolerance"/>.</summary>
    public bool IsOff => Skew is { } skew && skew.Duration() > Tolerance;

    /// <summary>Takes the Date header of one answer; an answer without one changes nothing.</summary>
    public void Observe(DateTimeOffset? serverDate)
    {
        if (serverDate is not { } date)
        {
            return;
        }

        var skew = date - _time.GetUtcNow();
        lock (_gate)
        {
            _serverTime = date;
            _skew = skew;
        }
    }
}
