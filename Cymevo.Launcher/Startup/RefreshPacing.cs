namespace Cymevo.Launcher.Startup;

/// <summary>
/// Tracks when the launcher last fetched the list from the server, so the window can show how old
/// the on-screen data is and cap how fast a licensee can fetch again. Manual refresh and automatic
/// renewal both share these rules.
/// </summary>
public sealed class RefreshPacing
{
  /// <summary>How soon after the last fetch a manual or automatic refresh is allowed to fetch again.</summary>
  public static readonly TimeSpan CheckAgainSpacing = TimeSpan.FromMinutes(1);

  /// <summary>After how long the on-screen list counts as stale.</summary>
  public static readonly TimeSpan StaleWhenShown = TimeSpan.FromMinutes(15);

  private TimeProvider _time;
  private readonly object _gate;
  private DateTimeOffset? _last;

  /// <param name="time">The launcher's time source. Must be the one the lifetime math uses.</param>
  public RefreshPacing(TimeProvider time)
  {
    _time = time;
    _gate = new object();
  }

  /// <summary>When the list was last fetched, <c>null</c> when the launcher has never fetched it.</summary>
  public DateTimeOffset? LastRefresh
  {
    get
    {
      lock (_gate)
      {
        return _last;
      }
    }
  }

  /// <summary>Records that the list was just fetched: after a refresh by anyone, or a first open.</summary>
  public void Refreshed()
  {
    lock (_gate)
    {
      _last = _time.GetUtcNow();
    }
  }

  /// <summary>False until <see cref="CheckAgainIn"/> runs out.</summary>
  public bool CanCheckAgain => CheckAgainIn == TimeSpan.Zero;

  /// <summary>How long until a refresh is allowed to fetch again, <c>0</c> when one is allowed now.</summary>
  public TimeSpan CheckAgainIn
  {
    get
    {
      // Never fetched: a fetch is allowed at once.
      if (LastRefresh is not { } last)
      {
        return TimeSpan.Zero;
      }

      // Last fetch at 10:00:00, now 10:00:40: wait is 20 s. From 10:01:00 on it comes out zero or
      // negative and is clamped to zero.
      var wait = last + CheckAgainSpacing - _time.GetUtcNow();
      return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
    }
  }

  /// <summary>True when the list has been fetched before and that was longer ago than <see cref="StaleWhenShown"/>.</summary>
  public bool IsStaleWhenShown
  {
    get
    {
      if (LastRefresh is not { } last)
      {
        return false;
      }

      // Strictly longer: exactly 15 minutes is not stale yet.
      return _time.GetUtcNow() - last > StaleWhenShown;
    }
  }
}
