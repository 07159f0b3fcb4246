using Cymevo.Launcher.Diagnostics;

using System.Globalization;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// Lets the license files renew on their own while the launcher sits open: every
/// <see cref="Interval"/>, while signed in and online. Manual refresh and the open workflows are
/// untouched, and closing the launcher stops this with nothing left behind.
/// </summary>
/// <remarks>
/// <para>
/// The schedule does not talk to the server itself. The launcher window hands it a callback that
/// fetches the list and renews, the same work <c>Refresh</c> does, so renewal, the lifetime cap and
/// error handling stay in one place. <paramref name="refresh"/> resolves to
/// <see cref="RefreshRunResult.Deferred"/> when there is nothing to contact this round.
/// </para>
/// <para>
/// It does not start a second refresh while one is running: the next one is scheduled from when the
/// current one ends, so the runs can never overlap. <see cref="Runs"/> counts the renewal runs issued.
/// </para>
/// </remarks>
public sealed class LicenseRefreshSchedule : IDisposable
{
  /// <summary>How often to renew while the launcher is open.</summary>
  public static readonly TimeSpan Interval = TimeSpan.FromHours(12);

  /// <summary>The wait after a run that did not renew: offline, hard error, session lost.</summary>
  public static readonly TimeSpan AfterNotRenewed = TimeSpan.FromHours(1);

  /// <summary>The short wait when a run chose not to contact the server at all.</summary>
  public static readonly TimeSpan AfterDeferral = TimeSpan.FromMinutes(5);

  private readonly TimeProvider _time;
  private readonly Func<CancellationToken, Task<RefreshRunResult>> _refresh;
  private readonly ILauncherLog _log;
  private readonly CancellationTokenSource _stop = new();
  private readonly object _gate = new();
  private ITimer _timer;
  private bool _running;

  /// <param name="time">The launcher's time source. Must be the one the lifetime math uses.</param>
  /// <param name="refresh">Fetches the list and renews. Returns how the run ended.</param>
  /// <param name="log">Records when a run happened and when the next is due. Never computes a license state.</param>
  public LicenseRefreshSchedule(TimeProvider time, Func<CancellationToken, Task<RefreshRunResult>> refresh, ILauncherLog log)
  {
    _time = time;
    _refresh = refresh;
    _log = log;
  }

  /// <summary>When the next run is due, on UTC. Null while stopped.</summary>
  public DateTimeOffset? NextDue { get; private set; }

  /// <summary>The number of renewal runs issued.</summary>
  public int Runs { get; private set; }

  /// <summary>The last run still in flight, or one that has finished. Completed when there is none.</summary>
  public Task LastRun { get; private set; } = Task.CompletedTask;

  /// <summary>Starts the cycle: the first run is one <see cref="Interval"/> away.</summary>
  public void Start() => ScheduleIn(Interval);

  /// <summary>
  /// Pushes the next run away by a full <see cref="Interval"/> from now. Called after a manual
  /// refresh, so an automatic renewal does not run right behind one the licensee just did.
  /// </summary>
  public void Restart() => ScheduleIn(Interval);

  /// <summary>How long to wait after a run, by how it ended.</summary>
  public static TimeSpan DelayAfter(RefreshRunResult result) => result switch
  {
    RefreshRunResult.NotRenewed => AfterNotRenewed,
    RefreshRunResult.Deferred => AfterDeferral,
    _ => Interval,
  };

  /// <summary>
  /// How a run's startup result reads, for <see cref="DelayAfter"/>: a run that was offline, or that
  /// left a license file active offline or rate limited, is <see cref="RefreshRunResult.NotRenewed"/>
  /// and gets the shorter retry; every other run is <see cref="RefreshRunResult.Done"/>.
  /// </summary>
  public static RefreshRunResult ResultOf(StartupResult result)
  {
    // A run that did not end Ready, or has no snapshot, counts as Done and waits the full
    // Interval.
    if (result.Kind != StartupKind.Ready || result.Snapshot is null)
    {
      return RefreshRunResult.Done;
    }

    if (!result.Snapshot.IsOnline)
    {
      return RefreshRunResult.NotRenewed;
    }

    // "is A or B" binds tighter than &&: a license counts only when it has a file and this PC is
    // ActiveOffline or RateLimited.
    var anyFile = result.Snapshot.Licenses.Any(c => c.File is not null
        && c.ThisPc is ThisPcStatus.ActiveOffline or ThisPcStatus.RateLimited);
    return anyFile ? RefreshRunResult.NotRenewed : RefreshRunResult.Done;
  }

  /// <summary>Stops the cycle. A run already under way is cancelled through its token and schedules nothing more.</summary>
  public void Dispose()
  {
    lock (_gate)
    {
      _stop.Cancel();
      _timer?.Dispose();
      _timer = null;
      NextDue = null;
    }
  }

  private void ScheduleIn(TimeSpan due)
  {
    lock (_gate)
    {
      // After Dispose nothing is scheduled, including the reschedule at the end of a run that was
      // in flight.
      if (_stop.IsCancellationRequested)
      {
        return;
      }

      // Replaces any pending timer, so Restart moves the one due run instead of adding a second.
      _timer?.Dispose();
      NextDue = _time.GetUtcNow() + due;
      // One-shot timer with no period: the next run is set only when the current one ends, so runs
      // never overlap.
      _timer = _time.CreateTimer(_ => Fire(), state: null, due, Timeout.InfiniteTimeSpan);
    }
  }

  private void Fire()
  {
    lock (_gate)
    {
      // A timer set by Restart during a run can fire while it runs; that firing is dropped, and
      // the running one reschedules when it ends.
      if (_running || _stop.IsCancellationRequested)
      {
        return;
      }

      _running = true;
      // Counts only fires that start a run, not dropped ones.
      Runs++;
      LastRun = RunAsync();
    }
  }

  private async Task RunAsync()
  {
    RefreshRunResult result;
    try
    {
      result = await _refresh(_stop.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (_stop.IsCancellationRequested)
    {
      return;
    }
    catch (Exception e)
    {
      _log.Write(LauncherLogLevel.Error, "scheduled refresh failed: " + e.GetType().FullName);
      result = RefreshRunResult.NotRenewed;
    }
    finally
    {
      // Cleared before ScheduleIn below, so the timer it creates cannot find a run still marked as
      // running.
      lock (_gate)
      {
        _running = false;
      }
    }

    _log.Write(LauncherLogLevel.Information, "scheduled refresh: " + result + ", next in " + DelayAfter(result).TotalHours.ToString("0.##", CultureInfo.InvariantCulture) + " h");
    ScheduleIn(DelayAfter(result));
  }
}
