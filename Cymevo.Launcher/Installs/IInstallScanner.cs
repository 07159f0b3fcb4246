namespace Cymevo.Launcher.Installs;

/// <summary>
/// Reads what is installed on this PC. Behind an interface so the start decisions and the recovery
/// classification can be tested against made-up installations.
/// </summary>
public interface IInstallScanner
{
    InstallScan Scan();
}
