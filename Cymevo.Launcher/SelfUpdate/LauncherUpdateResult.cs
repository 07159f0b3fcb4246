using System.IO;
using Cymevo.Launcher.Releases;

namespace Cymevo.Launcher.SelfUpdate;

/// <summary>
/// What a launcher self-update check answered with.
/// </summary>
/// <param name="Outcome">How the check ended.</param>
/// <param name="Version">
/// The newest version the server named, when one was read.
/// </param>
/// <param name="Download">
/// Where the release was put, for the outcomes that reached the helper.
/// </param>
public sealed record LauncherUpdateResult(
    LauncherUpdateOutcome Outcome,
    string? Version = null,
    InstallResult? Download = null)
{
    /// <summary>What the status line says, or null when there is nothing to say.</summary>
    public SelfUpdateText? Text => Outcome switch
    {
        LauncherUpdateOutcome.CannotUpdateItself => new SelfUpdateText(SelfUpdateTexts.Reinstall),
        LauncherUpdateOutcome.WaitForCymeVo => new SelfUpdateText(SelfUpdateTexts.WaitCymeVo),
        LauncherUpdateOutcome.UpdateRunning => new SelfUpdateText(SelfUpdateTexts.UpdateRunning),
        LauncherUpdateOutcome.UnfinishedUpdate => new SelfUpdateText(SelfUpdateTexts.Recover),
        LauncherUpdateOutcome.LauncherRunning => new SelfUpdateText(SelfUpdateTexts.FailedRunning),
        LauncherUpdateOutcome.Declined => new SelfUpdateText(SelfUpdateTexts.Declined),
        LauncherUpdateOutcome.HelperMissing => new SelfUpdateText(SelfUpdateTexts.HelperMissing),
        LauncherUpdateOutcome.HelperFailed => new SelfUpdateText(SelfUpdateTexts.FailedOther, "helper_not_started"),
        _ => null
    };

    /// <summary>
    /// Absent parts are left out together with their space. Declined with version 2.1.0 and no
    /// download gives "Declined 2.1.0", and with neither gives just "Declined". The download is
    /// written with its own ToString.
    /// </summary>
    public override string ToString() =>
        Outcome.ToString()
        + (Version is null ? "" : " " + Version)
        + (Download is null ? "" : " " + Download);
}

/// <summary>
/// The values one self-update run works from. Every property but the two derived ones is required,
/// so an initializer that leaves one out does not compile. HelperPath follows LauncherLocations: a
/// launcher directory D gives D\CymeVoUpdateHelper.exe on Windows.
/// </summary>
internal sealed class SelfUpdateSettings
{
    /// <summary>This launcher's own version.</summary>
    public required string OwnVersion { get; init; }

    /// <summary>The key set the release manifest is verified against.</summary>
    public required Licenses.KeyTrust ReleaseTrust { get; init; }

    /// <summary>Where an installed launcher is found.</summary>
    public required Updater.InstallLocations LauncherLocations { get; init; }

    /// <summary>The running program's own path.</summary>
    public required string OwnImagePath { get; init; }

    /// <summary>Whether this launcher is a release build.</summary>
    public required bool IsReleaseBuild { get; init; }

    /// <summary>The folder the downloaded files are staged under.</summary>
    public required string StagingRoot { get; init; }

    /// <summary>The folder the update jobs are kept in.</summary>
    public required string JobsFolder { get; init; }

    /// <summary>The update helper's state.</summary>
    public required Installs.IUpdateHelperState Helper { get; init; }

    /// <summary>Hands an already-verified copy to the helper.</summary>
    public required Installs.IHelperHandOver HandOver { get; init; }

    /// <summary>Tells whether an installation is running.</summary>
    public required Updater.IRunningInstallationCheck RunningCheck { get; init; }

    /// <summary>The user's preferences.</summary>
    public required Session.PreferencesStore Preferences { get; init; }

    public required LauncherArguments Arguments { get; init; }

    public required int ProcessId { get; init; }

    public required Diagnostics.ILauncherLog Log { get; init; }

    /// <summary>The folder a found launcher lives in.</summary>
    public string LauncherFolder => LauncherLocations.LauncherDirectory;

    /// <summary>The helper next to the launcher.</summary>
    public string HelperPath => Path.Combine(LauncherFolder, Updater.LauncherReleaseRules.HelperFile);
}
