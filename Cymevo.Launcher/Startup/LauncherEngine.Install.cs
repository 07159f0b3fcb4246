using Cymevo.Launcher.Api;
using Cymevo.Launcher.Diagnostics;
using Cymevo.Launcher.Http;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.SelfUpdate;
using Cymevo.Licensing;

namespace Cymevo.Launcher.Startup;

/// <summary>
/// The install's outer facade: the picker's model is read here, before the long task starts.
/// </summary>
public sealed partial class LauncherEngine
{
    /// <returns>Prepares an install or an update to the version named, by the current model.</returns>
    public async Task<PrepareResult> PrepareInstallAsync(string licenseId, string releaseId, InstallMode mode,
        IProgress<InstallProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var card = _snapshot?.Licenses.FirstOrDefault(c => c.LicenseId == licenseId);
        // The checks reject any release id that is not a UUID.
        if (card == null || !card.FromServer || card.Status != LicenseStatus.Active
            || !PayloadGrammar.IsUuid(releaseId))
        {
            // Only a licence the server returned may install or update, and a reconcile answer may never
            // name a year to install - this is the chokepoint it passes through.
            return new PrepareResult(InstallOutcome.LicenseNotUsable);
        }

        if (LauncherUpdate.LookForUnfinishedUpdate())
        {
            // An unfinished launcher update is handled first.
            return new PrepareResult(InstallOutcome.LauncherUpdateUnfinished);
        }

        // Overuse keeps whatever year is on the disk and pays the overuse price on an update, which is the
        // server's to charge rather than the picker's to withhold.
        var prepared = await _installer.PrepareAsync(licenseId, card.Edition,
            _store.ReadFor(licenseId)?.MaintenanceEnd ?? card.MaintenanceEnd, releaseId, mode, progress, cancellationToken)
            .ConfigureAwait(false);
        if (prepared.Outcome == InstallOutcome.LauncherTooOld)
        {
            // A release that needs a newer launcher is noted for the self-update before the result
            // goes back.
            LauncherUpdate.NoteNeededByRelease(prepared.MinLauncherVersion);
        }

        return prepared;
    }

    /// <returns>Runs a prepared installation or update, then recomposes the screen.</returns>
    public async Task<InstallResult> InstallAsync(PreparedInstall prepared, IProgress<InstallProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (LauncherUpdate.LookForUnfinishedUpdate())
        {
            // Asked again at the last moment this code can stop itself.
            return new InstallResult(InstallOutcome.LauncherUpdateUnfinished);
        }

        var result = await _installer.InstallAsync(prepared, progress, cancellationToken).ConfigureAwait(false);
        _log.Write(LauncherLogLevel.Information, "install: " + result);
        if (result.Outcome == InstallOutcome.SessionEnded)
        {
            Ended();
            return result;
        }

        // A failed install returns without a recompose, and the snapshot stays as it was.
        if (!result.IsInstalled)
        {
            return result;
        }

        // Not cancellable by the caller: once files are installed, the screen is always rebuilt to
        // show them.
        await RecomposeAsync(CancellationToken.None).ConfigureAwait(false);
        return result with { Snapshot = _snapshot };
    }
}
