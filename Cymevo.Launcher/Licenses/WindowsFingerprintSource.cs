/*
 * Meets the fingerprint source contract by passing each Read on to the licensing library's Windows
 * reader.
 */
using Microsoft.Win32;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Licenses;

/// <summary>Reads the stable Windows identity.</summary>
public sealed class WindowsFingerprintSource : IFingerprintSource
{
    public Fingerprint Read() => Cymevo.Licensing.Windows.WindowsFingerprint.Read();
}
