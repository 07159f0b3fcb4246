/*
 * Supplies the helper's host-side pieces that the updater engine is built with. These are a
 * running-process check that leaves out the helper itself, a probe that starts the new launcher
 * and expects it to echo a random nonce and its version, and a process starter that on Windows
 * runs the launcher under the desktop shell's token so that it is not elevated. The last piece is
 * the HKLM uninstall entries of the launcher and of a replaced classic installation. LauncherProbe
 * and Program's restart of the launcher both go through LauncherProcess, which on Windows hands
 * the start to ShellUser. One UninstallEntries object serves as both the launcher and the classic
 * registration.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Cymevo.Updater;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Cymevo.UpdateHelper;

/// <summary>
/// <see cref="ProcessImageCheck"/> without this helper's own process: the helper runs from the launcher
/// folder it updates, and leaves itself out as the launcher does in the same rule (the launcher's
/// LauncherSelfUpdater.OthersRunFromLauncherFolder).
/// </summary>
internal sealed class OtherProcesses : IRunningInstallationCheck
{
    private readonly ProcessImageCheck _check = new();

    /// <summary>
    /// The filter is by process id, so the helper drops out even though its image lies under the
    /// launcher folder; every other match is kept.
    /// </summary>
    public IReadOnlyList<RunningProcess> FindProcessesUnder(string installDirectory) =>
        [.. _check.FindProcessesUnder(installDirectory).Where(p => p.ProcessId != Environment.ProcessId)];
}

/// <summary>
/// The new launcher's proof that it starts: run with <c>--probe &lt;nonce&gt;</c> (the launcher's LauncherArguments),
/// it answers one line, the nonce and its version, and ends with exit code 0 (the app's Program.AnswerProbe).
/// </summary>
internal sealed class LauncherProbe : ILauncherProbe
{
    /// <summary>
    /// Bounds the wait for the answer line and then, once it has arrived, the wait for the exit.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public LauncherProbeResult Probe(VerifiedRelease release) =>
        Probe(Path.Combine(release.InstallDirectory, LauncherReleaseRules.ProgramFile), release.Manifest.Version, Wait);

    internal static LauncherProbeResult Probe(string launcher, string version, TimeSpan wait)
    {
        // A new 32-character lowercase nonce per probe means only a launcher started by this probe
        // can give the expected answer.
        var nonce = RandomNumberGenerator.GetHexString(32, lowercase: true);
        try
        {
            // readOutput is true, so Output is set; hence the null-forgiving read below.
            using var process = LauncherProcess.Start(launcher, true, "--probe", nonce);
            var read = process.Output!.ReadLineAsync();
            // line is null both when no line arrives within the wait and when the output ends
            // without one.
            var line = read.Wait(wait) ? read.Result : null;
            // Without an answer the exit wait is zero, so a launcher still running is ended at
            // once and the exit is null.
            var exit = process.WaitForExit(line is null ? TimeSpan.Zero : wait);
            // Checked in order: an answer, then an exact match of nonce, space and version (for
            // version 2.1.0, "<nonce> 2.1.0"), then exit code 0.
            return line is null ? LauncherProbeResult.Fail($"the new launcher gave no answer within {wait.TotalSeconds} s")
                : line != nonce + " " + version ? LauncherProbeResult.Fail("the new launcher's answer is not the nonce and version " + version)
                : exit != 0 ? LauncherProbeResult.Fail("the new launcher's probe ended with exit code " + (exit?.ToString() ?? "none, in time"))
                : LauncherProbeResult.Pass("launcher " + version + " answered");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            // Only the exception's type name goes into the message.
            return LauncherProbeResult.Fail("the new launcher could not be started (" + e.GetType().Name + ")");
        }
    }
}

/// <summary>
/// The launcher started as the signed-in user. The helper runs elevated and the launcher refuses every
/// elevated start, the probe included (the app's LauncherEntry), so on Windows it gets the desktop shell's own
/// token; elsewhere it is a plain child process.
/// </summary>
internal sealed class LauncherProcess : IDisposable
{
    /// <summary>
    /// Off Windows only _child is set and on Windows only _handle, as Start builds them.
    /// </summary>
    private readonly Process? _child;
    private readonly SafeProcessHandle? _handle;

    private LauncherProcess(Process? child, SafeProcessHandle? handle, TextReader? output)
    {
        _child = child;
        _handle = handle;
        Output = output;
    }

    /// <summary>Its standard output, where it was asked for.</summary>
    internal TextReader? Output { get; }

    internal static LauncherProcess Start(string path, bool readOutput, params string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            var child = Process.Start(new ProcessStartInfo(path, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = readOutput,
                WorkingDirectory = Path.GetDirectoryName(path)!,
            }) ?? throw new InvalidOperationException("no process was started");
            return new LauncherProcess(child, null, readOutput ? child.StandardOutput : null);
        }

        // The pipe's client end is created inheritable so that the new process can take it as its
        // standard output.
        var pipe = readOutput ? new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable) : null;
        try
        {
            var handle = ShellUser.Start(path, string.Join(' ', args), pipe?.ClientSafePipeHandle);
            // Closing the helper's copy of the client end leaves the child as the only writer, so
            // the reader sees end of stream once the child closes it.
            pipe?.DisposeLocalCopyOfClientHandle();
            return new LauncherProcess(null, handle, pipe is null ? null : new StreamReader(pipe));
        }
        catch
        {
            // Any failure to start disposes the pipe before rethrowing, so neither of its ends
            // stays open.
            pipe?.Dispose();
            throw;
        }
    }

    /// <summary>The exit code, or null when it did not end in time; it is then ended.</summary>
    internal int? WaitForExit(TimeSpan wait)
    {
        if (_child is not null)
        {
            if (_child.WaitForExit(wait)) return _child.ExitCode;
            // A child that outlives the wait is killed, so a probe never leaves a launcher
            // running.
            _child.Kill();
            return null;
        }

        return OperatingSystem.IsWindows() ? ShellUser.WaitForExit(_handle!, wait) : null;
    }

    public void Dispose()
    {
        // The reader goes first, which closes the pipe's server end.
        Output?.Dispose();
        _child?.Dispose();
        _handle?.Dispose();
    }
}

/// <summary>
/// A process started with the token of the desktop shell (Explorer), which is the signed-in user's own
/// and not elevated: the documented CreateProcessWithTokenW way for an elevated process.
/// </summary>
[SupportedOSPlatform("windows")]
internal static unsafe partial class ShellUser
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// The only right needed on the shell's token is to duplicate it.
    /// </summary>
    private const uint TokenDuplicate = 0x0002;
    // TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
    private const uint PrimaryTokenAccess = 0x0008 | 0x0001 | 0x0002 | 0x0080 | 0x0100;
    /// <summary>
    /// Impersonation level and token type for DuplicateTokenEx; CreateProcessWithTokenW needs a
    /// primary token.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    /// <summary>
    /// STARTF_USESTDHANDLES: makes the new process take the hStd handles of the startup info.
    /// </summary>
    private const int StartfUseStdHandles = 0x100;

    internal static SafeProcessHandle Start(string path, string arguments, SafeHandle? output)
    {
        // With no shell window the window is 0 and shellId stays 0, which the check below turns
        // into an exception.
        GetWindowThreadProcessId(GetShellWindow(), out var shellId);
        using var shell = OpenProcess(ProcessQueryLimitedInformation, false, shellId);
        if (shellId == 0 || shell.IsInvalid) throw new InvalidOperationException("no desktop shell runs");
        if (!OpenProcessToken(shell, TokenDuplicate, out var shellToken)) throw new Win32Exception();
        // Starts at 0 so that the finally block closes the duplicate only when DuplicateTokenEx
        // produced one.
        nint token = 0;
        try
        {
            if (!DuplicateTokenEx(shellToken, PrimaryTokenAccess, 0, SecurityImpersonation, TokenPrimary, out token)) throw new Win32Exception();
            // cb must hold the struct's own size.
            var startup = new StartupInfo { cb = sizeof(StartupInfo) };
            if (output is not null)
            {
                startup.dwFlags = StartfUseStdHandles;
                // Only standard output is handed over; the input and error handles stay zero.
                startup.hStdOutput = output.DangerousGetHandle();
            }

            // A writable, null-terminated char array rather than a string, since
            // CreateProcessWithTokenW may write into its command-line buffer. The path is quoted
            // so that spaces in it do not split it: a path and "--probe abc" give "\"<path>\"
            // --probe abc".
            var commandLine = ("\"" + path + "\" " + arguments + "\0").ToCharArray();
            fixed (char* line = commandLine)
            {
                if (!CreateProcessWithTokenW(token, 0, path, line, 0, 0, Path.GetDirectoryName(path), ref startup, out var created))
                    throw new Win32Exception();
                // The thread handle is not needed and is closed at once; the process handle passes
                // to the SafeProcessHandle, which closes it on dispose.
                CloseHandle(created.hThread);
                return new SafeProcessHandle(created.hProcess, true);
            }
        }
        finally
        {
            // Both tokens are closed on every path; the started process holds its own token.
            CloseHandle(shellToken);
            if (token != 0) CloseHandle(token);
        }
    }

    internal static int? WaitForExit(SafeProcessHandle process, TimeSpan wait)
    {
        // 0 is WAIT_OBJECT_0, meaning the process ended; a timeout or failed wait ends it with
        // code 1 and gives null.
        if (WaitForSingleObject(process, (uint)wait.TotalMilliseconds) != 0)
        {
            TerminateProcess(process, 1);
            return null;
        }

        // The DWORD exit code is reinterpreted as int, so codes of 0x80000000 and above come out
        // negative.
        return GetExitCodeProcess(process, out var code) ? (int)code : null;
    }

    /// <summary>
    /// Mirrors STARTUPINFOW field by field; sequential layout gives the natural padding before the
    /// pointer fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
        public int cb;
        public nint lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [LibraryImport("user32.dll")]
    private static partial nint GetShellWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(SafeProcessHandle process, uint access, out nint token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint duplicate);

    /// <summary>
    /// commandLine is a char pointer so that the pinned, writable buffer from Start is passed as it
    /// is.
    /// </summary>
    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreateProcessWithTokenW(nint token, uint logonFlags, string? application, char* commandLine,
        uint creationFlags, nint environment, string? directory, ref StartupInfo startup, out ProcessInformation created);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetExitCodeProcess(SafeProcessHandle process, out uint code);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool TerminateProcess(SafeProcessHandle process, uint code);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);
}

/// <summary>
/// The Windows uninstall entries (HKLM ...\Uninstall, 64-bit view) of the launcher, which this helper
/// uninstalls, and of a replaced classic installation, whose entries name its folder or its uninstaller.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class UninstallEntries : ILauncherRegistration, IClassicRegistration
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    internal const string LauncherKey = "CymeVoLauncher";

    /// <summary>
    /// CreateSubKey opens the entry or makes it, and each SetValue overwrites, so writing for a
    /// newer release only updates its values. The uninstall command runs the helper with the
    /// uninstall verb; NoModify and NoRepair are stored as DWORD 1.
    /// </summary>
    public string Write(VerifiedRelease release)
    {
        var folder = release.InstallDirectory;
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var entry = root.CreateSubKey(Uninstall + @"\" + LauncherKey, true);
        entry.SetValue("DisplayName", "CymeVo Launcher");
        entry.SetValue("DisplayVersion", release.Manifest.Version);
        entry.SetValue("InstallLocation", folder);
        entry.SetValue("DisplayIcon", Path.Combine(folder, LauncherReleaseRules.ProgramFile));
        entry.SetValue("UninstallString", "\"" + Path.Combine(folder, LauncherReleaseRules.HelperFile) + "\" " + Program.UninstallVerb);
        entry.SetValue("NoModify", 1);
        entry.SetValue("NoRepair", 1);
        return "uninstall entry " + LauncherKey + " for " + release.Manifest.Version;
    }

    public string Remove(string launcherDirectory)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // An absent entry is no error, so removing it twice succeeds.
        root.DeleteSubKeyTree(Uninstall + @"\" + LauncherKey, false);
        return "uninstall entry " + LauncherKey;
    }

    public string RemoveLeftovers(ClassicProduct product, string installDirectory)
    {
        // Trimmed so that an InstallLocation of "C:\A\" matches a folder of "C:\A".
        var folder = Path.TrimEndingDirectorySeparator(installDirectory);
        var uninstaller = Path.Combine(folder, product.UninstallerFile);
        var removed = 0;
        // A classic setup may have written its entry in either view.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            // On 64-bit Windows, Registry32 is the WOW6432Node view that 32-bit setups write to.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            // Opened writable so that matching entries can be deleted; a missing Uninstall key
            // gives null and an empty loop.
            using var entries = root.OpenSubKey(Uninstall, true);
            foreach (var name in entries?.GetSubKeyNames() ?? [])
            {
                // Each entry is read in its own using block, so it is closed before its tree is
                // deleted.
                using (var entry = entries!.OpenSubKey(name))
                {
                    var location = entry?.GetValue("InstallLocation") as string;
                    var command = entry?.GetValue("UninstallString") as string;
                    if (!string.Equals(location is null ? null : Path.TrimEndingDirectorySeparator(location), folder, StringComparison.OrdinalIgnoreCase)
                        && command?.Contains(uninstaller, StringComparison.OrdinalIgnoreCase) != true)
                    {
                        continue;
                    }
                }

                entries.DeleteSubKeyTree(name, false);
                removed++;
            }
        }

        // The count covers both views together.
        return removed + " uninstall entries of " + product.Name + " removed";
    }
}
