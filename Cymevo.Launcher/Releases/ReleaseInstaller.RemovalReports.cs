using Cymevo.Updater;

namespace Cymevo.Launcher.Releases;

internal sealed partial class ReleaseInstaller
{
    /// <summary>
    /// Where each installation named for removal stands now: gone, gone but for leftovers, or
    /// still there (held by a running process, or for another reason the helper gave).
    /// </summary>
    private IReadOnlyList<RemovalReport> Reports(IReadOnlyList<RemovableInstallation> named) =>
        [.. named.Select(installation => new RemovalReport(installation, StateOf(installation)))];

    private RemovalState StateOf(RemovableInstallation installation)
    {
        if (!Directory.Exists(installation.Directory))
        {
            return RemovalState.Removed;
        }

        var still = InstalledRelease.TryLoad(installation.Directory, _settings.ReleaseTrust.Keys,
            _settings.ReleaseTrust.AllowTestKeys, _settings.Locations);
        if (still?.Manifest.ReleaseId != installation.ReleaseId)
        {
            return RemovalState.RemovedLeftovers;
        }

        return _settings.RunningCheck.FindProcessesUnder(installation.Directory).Count > 0
            ? RemovalState.PendingRunning
            : RemovalState.PendingOther;
    }
}
