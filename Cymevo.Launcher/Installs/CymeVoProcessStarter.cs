using System.Diagnostics;
using System.ComponentModel;
using System.IO;

namespace Cymevo.Launcher.Installs;

/// <summary>
/// Started through its manifest entry — never by resolving files from the
/// folder listing (the entry is a name that may carry a version).
/// </summary>
public sealed class CymeVoProcessStarter : ICymeVoProcessStarter
{
    public const string LicenseArgument = "-cymevoLicense";

    public IRunningCymeVo? Start(InstalledCymeVo install, string licenseId)
    {
        // Starting the entry file directly, not through the shell, is what lets ArgumentList pass
        // arguments as given.
        var startInfo = new ProcessStartInfo(install.EntryPath)
        {
            UseShellExecute = false,
            WorkingDirectory = install.Directory
        };
        // Each item is passed as its own argument, so a licence id with spaces stays one argument.
        startInfo.ArgumentList.Add(LicenseArgument);
        startInfo.ArgumentList.Add(licenseId);

        try
        {
            var process = Process.Start(startInfo);
            return process is null ? null : new RunningProcess(process);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            // Null means the program could not be started. No exception reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// The window is not "the process started": a process can be alive with no
    /// window yet (.NET startup), and <c>MainWindowHandle</c> is a snapshot —
    /// so the task polls until a main window exists or the process is gone.
    /// </summary>
    private sealed class RunningProcess : IRunningCymeVo
    {
        private const int PollMilliseconds = 250;

        /// <summary>Bounded: two minutes is far past any startup.</summary>
        private const int MaxPolls = 480;

        private readonly Process process;

        public RunningProcess(Process process)
        {
            this.process = process;
            // WindowShown also completes on exit, on a failed probe or on timeout, so it does not
            // prove a window exists.
            WindowShown = Task.Run(PollWindowAsync);
        }

        public Task WindowShown { get; }

        private async Task PollWindowAsync()
        {
            for (int i = 0; i < MaxPolls; i++)
            {
                try
                {
                    // HasExited and MainWindowHandle are cached on the Process object, so they are
                    // refreshed every poll.
                    process.Refresh();
                    if (process.HasExited || process.MainWindowHandle != IntPtr.Zero)
                        return;
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    return;
                }
                await Task.Delay(PollMilliseconds).ConfigureAwait(false);
            }
        }

        public async Task<int?> WaitForExitAsync()
        {
            try
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
                // ExitCode is read before the finally block disposes the process.
                return process.ExitCode;
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception)
            {
                return null; // the process can no longer be watched
            }
            finally
            {
                // The handle is released whatever the outcome, including a failed wait.
                process.Dispose();
            }
        }
    }
}
