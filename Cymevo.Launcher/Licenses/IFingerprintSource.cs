namespace Cymevo.Launcher.Licenses;

/// <summary>Reads this PC's fingerprint, behind an interface so this project does not need to know where that comes from.</summary>
public interface IFingerprintSource
{
    /// <summary>
    /// Reads synchronously and returns the Cymevo.Licensing Fingerprint type directly.
    /// </summary>
    Cymevo.Licensing.Fingerprint Read();
}
