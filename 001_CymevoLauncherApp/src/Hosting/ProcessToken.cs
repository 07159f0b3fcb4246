using System.Runtime.InteropServices;
using Cymevo.Launcher.Platform;

namespace Cymevo.Launcher.App.Hosting;

/// <summary>The elevation of this process's token (ADR-0012), read before anything else runs.
/// Off Windows there is no split token, so the answer is the plain kind.</summary>
internal static partial class ProcessToken
{
	/// <summary>TOKEN_QUERY and the TokenElevationType information class.</summary>
	private const uint TokenQuery = 0x0008;
	private const int TokenElevationType = 18;

	public static TokenElevationKind Elevation()
	{
		if (!OperatingSystem.IsWindows())
			return TokenElevationKind.Default;
		if (OpenProcessToken(GetCurrentProcess(), TokenQuery, out nint token) == 0)
			return TokenElevationKind.Unknown;
		try
		{
			// TOKEN_ELEVATION_TYPE: 1 default, 2 full, 3 limited.
			return GetTokenInformation(token, TokenElevationType, out int type, sizeof(int), out _) == 0
				? TokenElevationKind.Unknown
				: type switch
				{
					1 => TokenElevationKind.Default,
					2 => TokenElevationKind.Full,
					3 => TokenElevationKind.Limited,
					_ => TokenElevationKind.Unknown,
				};
		}
		finally
		{
			CloseHandle(token);
		}
	}

	[LibraryImport("kernel32.dll")]
	private static partial nint GetCurrentProcess();

	[LibraryImport("advapi32.dll")]
	private static partial int OpenProcessToken(nint process, uint access, out nint token);

	[LibraryImport("advapi32.dll")]
	private static partial int GetTokenInformation(nint token, int informationClass, out int information, int length, out int returned);

	[LibraryImport("kernel32.dll")]
	private static partial int CloseHandle(nint handle);
}
