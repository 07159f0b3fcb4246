namespace Cymevo.Launcher.Platform;

/// <summary>
/// A named mutex held across awaits. A mutex belongs to the thread that took it, so one thread of
/// its own takes it, holds it and lets it go when the lock is disposed.
/// </summary>
public sealed class CrossProcessLock : IAsyncDisposable
{
    private readonly ManualResetEventSlim _release = new();
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private CrossProcessLock()
    {
    }

    /// <summary>The lock once it is held, or null when another holder kept it past <paramref name="wait"/>.</summary>
    public static Task<CrossProcessLock?> AcquireAsync(string name, TimeSpan wait)
    {
        var acquired = new TaskCompletionSource<CrossProcessLock?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            Mutex mutex;
            try
            {
                mutex = new Mutex(false, name);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
            {
                acquired.SetResult(null);
                return;
            }

            using (mutex)
            {
                bool held;
                try
                {
                    held = mutex.WaitOne(wait);
                }
                catch (AbandonedMutexException)
                {
                    // The last holder ended without letting go; the lock is this one's now.
                    held = true;
                }

                if (!held)
                {
                    acquired.SetResult(null);
                    return;
                }

                var holder = new CrossProcessLock();
                acquired.SetResult(holder);
                holder._release.Wait();
                mutex.ReleaseMutex();
                holder._released.SetResult();
            }
        })
        { IsBackground = true, Name = "cross-process lock" };
        thread.Start();
        return acquired.Task;
    }

    public async ValueTask DisposeAsync()
    {
        _release.Set();
        await _released.Task.ConfigureAwait(false);
    }
}
