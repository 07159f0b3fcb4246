/*
 * Labels why a found installation counts as foreign; NotInstalledByLauncher is value 0 and the
 * default.
 */
namespace Cymevo.Launcher.Installs;

public enum ForeignInstallKind
{
    NotInstalledByLauncher,
    Classic,
    Unverified,
    BadEntry,
}
