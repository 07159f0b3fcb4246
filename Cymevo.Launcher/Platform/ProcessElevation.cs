using System.Runtime.InteropServices;

namespace Cymevo.Launcher.Platform;

/// <summary>Whether this process runs elevated, which the launcher refuses (it never needs to).</summary>
public static partial class ProcessElevation
{
    /// <summary>Only a token Windows reports as fully elevated is refused.</summary>
    public static bool MustRefuse(TokenElevationKind kind) => kind == TokenElevationKind.Full;

    /// <summary>This process's token elevation type; Unknown off Windows or when it cannot be read.</summary>
    public static TokenElevationKind OfThisProcess()
    {
        if (!OperatingSystem.IsWindows() || !OpenProcessToken(GetCurrentProcess(), TokenQuery, out var token))
        {
            return TokenElevationKind.Unknown;
        }

        try
        {
            // TOKEN_ELEVATION_TYPE: 1 default, 2 full, 3 limited.
            return GetTokenInformation(token, TokenElevationTypeClass, out var type, sizeof(int), out _)
                ? type switch { 1 => TokenElevationKind.Default, 2 => TokenElevationKind.Full, 3 => TokenElevationKind.Limited, _ => TokenElevationKind.Unknown }
                : TokenElevationKind.Unknown;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private const uint TokenQuery = 0x0008;
    private const int TokenElevationTypeClass = 18;

    [LibraryImport("kernel32.dll")]
    private static partial nint GetCurrentProcess();

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetTokenInformation(nint token, int informationClass, out int information, int length, out int returned);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);
}
