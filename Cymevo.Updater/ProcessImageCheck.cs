#pragma warning disable CA1416 // Validate platform compatibility (windows only)
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>
/// Finds the running processes which execute from an installation's directory, or which uninstall it. Windows only; everywhere else none are found.
/// </summary>
public sealed class ProcessImageCheck : IRunningInstallationCheck
{
	/// <summary>
	/// The argument which precedes the installation folder in an uninstaller's command line.
	/// </summary>
	internal const string UninstallerArgument = " _?=";

	public IReadOnlyList<RunningProcess> FindProcessesUnder(string installDirectory)
	{
		ArgumentException.ThrowIfNullOrEmpty(installDirectory);
		if (!OperatingSystem.IsWindows() || !Directory.Exists(installDirectory)) return [];

		// The trailing separator keeps "C:\App" from matching "C:\Apple\x.exe". Image paths are
		// passed through NativeFile.LongPath too, so both sides of the comparison have the same
		// form.
		var prefix = Path.TrimEndingDirectorySeparator(NativeFile.LongPath(installDirectory)) + Path.DirectorySeparatorChar;
		var found = new List<RunningProcess>();
		// Each Process object is disposed right after its check. Inspect takes only the id and
		// opens a handle of its own.
		foreach (var process in Process.GetProcesses())
			using (process)
			{
				var running = Inspect(process.Id, prefix);
				if (running is not null) found.Add(running);
			}

		return found;
	}

	/// <summary>
	/// Reads the folder an uninstaller's command line names. The last occurrence of the argument is the one that counts; the folder runs to the end of
	/// the command line.
	/// </summary>
	internal static string? UninstallerFolder(string? commandLine)
	{
		if (string.IsNullOrEmpty(commandLine)) return null;
		var index = commandLine.LastIndexOf(UninstallerArgument, StringComparison.Ordinal);
		if (index < 0) return null;
		var folder = commandLine[(index + UninstallerArgument.Length)..].Trim();

		// One pair of surrounding quotes is stripped; only an absolute drive path without further quotes is accepted.
		if (folder.Length >= 2 && folder[0] == '"' && folder[^1] == '"') folder = folder[1..^1];
		// For example, `u.exe _?="C:\App"` yields C:\App. A UNC path, a relative path or a stray
		// quote yields null.
		return folder.Length >= 3 && char.IsAsciiLetter(folder[0]) && folder[1] == ':' && folder[2] == '\\'
			&& !folder.Contains('"', StringComparison.Ordinal) ? folder : null;
	}

	/// <summary>
	/// Normalizes a folder before the prefix comparison, so that its forms with and without a trailing separator match alike.
	/// </summary>
	[SupportedOSPlatform("windows")]
	internal static bool NamesInstallDirectory(string folder, string prefix)
	{
		try
		{
			// Any path the normalization rejects counts as not naming the installation.
			var normalized = Path.TrimEndingDirectorySeparator(NativeFile.LongPath(folder)) + Path.DirectorySeparatorChar;
			return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException or IOException)
		{
			return false;
		}
	}

	[SupportedOSPlatform("windows")]
	private static RunningProcess? Inspect(int processId, string prefix)
	{
		// The pseudo processes (Idle, System) are skipped, as is every process we may not open.
		if (processId <= 4) return null;
		// An invalid handle means the process cannot be opened with this access, for example
		// because it has exited or access is denied. Such a process is skipped.
		using var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)processId);
		if (handle.IsInvalid) return null;

		var imagePath = ImagePath(handle);
		if (imagePath is not null) imagePath = NativeFile.LongPath(imagePath);
		if (imagePath is not null && imagePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			return new(processId, imagePath);

		// An uninstaller need not run from the installation; only its command line names the folder it removes.
		var uninstallerFolder = UninstallerFolder(CommandLine(handle));
		if (uninstallerFolder is null || !NamesInstallDirectory(uninstallerFolder, prefix)) return null;
		// The image path may be unreadable, in which case an uninstaller is reported with an empty
		// path.
		return new(processId, imagePath ?? string.Empty) { IsUninstaller = true };
	}

	[SupportedOSPlatform("windows")]
	private static unsafe string? ImagePath(SafeProcessHandle handle)
	{
		// 32768 chars fits the longest extended-length path. On input size is the capacity; on
		// return it is the number of chars written, without the terminator.
		var buffer = new char[32768];
		var size = (uint)buffer.Length;
		fixed (char* pointer = buffer)
			if (!NativeMethods.QueryFullProcessImageName(handle, 0, pointer, ref size)) return null;

		return new(buffer, 0, (int)size);
	}

	[SupportedOSPlatform("windows")]
	private static unsafe string? CommandLine(SafeProcessHandle handle)
	{
		// The first call only asks for the size of the UNICODE_STRING and the text that follows it; the text must lie within the returned buffer.
		NativeMethods.NtQueryInformationProcess(handle, NativeMethods.ProcessCommandLineInformation, null, 0, out var required);
		// Fewer bytes than the header cannot hold a command line, and more than 1 MiB is refused
		// outright.
		if (required < sizeof(UnicodeString) || required > 1048576) return null;

		fixed (byte* buffer = new byte[(int)required])
		{
			var status = NativeMethods.NtQueryInformationProcess(handle, NativeMethods.ProcessCommandLineInformation, buffer, required, out var returned);
			if (status != 0) return null;

			var header = (UnicodeString*)buffer;
			var start = (byte*)header->Buffer;
			// The bounds check uses the smaller of the two sizes, so the text must lie inside what
			// was actually written.
			var bufferLength = Math.Min(returned, required);
			if (header->Length == 0 || start == (byte*)null) return string.Empty;
			// Buffer is an absolute address that must point past the header and inside our array.
			// Length counts bytes, so it must be even, and it is halved to get chars.
			if (start < buffer + sizeof(UnicodeString) || start + header->Length > buffer + bufferLength || (header->Length & 1) != 0) return null;

			return new string((char*)start, 0, header->Length / 2);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct UnicodeString
	{
		public ushort Length, MaximumLength;
		public nint Buffer;
	}
}
#pragma warning restore CA1416
