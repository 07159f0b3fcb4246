using Cymevo.Launcher.Licenses;
using Cymevo.Updater;

namespace Cymevo.Launcher.Installs;

/// <summary>One <c>Start pressed</c> — everything needed to act on it.</summary>
public sealed record StartDecision(StartVerdict Verdict, InstalledCymeVo? Install = null)
{
    public bool CanStart => Verdict == StartVerdict.Start;
}

/// <summary>
/// Turns the verdict of this start into a chosen installation. No files, no
/// network; the only notion of "now" is the one passed in.
/// </summary>
public static class StartDecider
{
    /// <param name="mutexHeld">An update helper is running (or the probe failed).</param>
    /// <param name="journalPresent">Interrupted work is present and NOT due.</param>
    public static StartDecision Decide(StoredLicense? file, string edition, DateTimeOffset now,
        InstallScan installs, bool mutexHeld, bool journalPresent)
    {
        if (file is null)
            return new StartDecision(StartVerdict.NoLicenseFile, null);
        // An invalid licence outranks every other gate, including a missing installation or a
        // running update.
        if (!file.IsValidAt(now)) // that beats everything below
            return new StartDecision(StartVerdict.CheckInPassed, null);

        // The install is chosen before the update gates, so UpdateRunning and RecoverFirst still
        // carry it for display.
        var chosen = ChooseInstall(file, edition, installs, out var reason);
        if (chosen is null)
            return new StartDecision(reason, null);
        if (mutexHeld)
            return new StartDecision(StartVerdict.UpdateRunning, chosen);
        if (journalPresent)
            return new StartDecision(StartVerdict.RecoverFirst, chosen);
        return new StartDecision(StartVerdict.Start, chosen);
    }

    /// <summary>
    /// The newest installed maintained one, or null with the structured
    /// <paramref name="reason"/> the screen shows: not installed by this
    /// launcher, or not covered by the licence.
    /// </summary>
    public static InstalledCymeVo? ChooseInstall(StoredLicense file, string edition,
        InstallScan installs, out StartVerdict reason)
    {
        var sameEdition = installs.Installed.Where(i => string.Equals(i.Edition, edition, StringComparison.Ordinal)).ToList();
        // Covered means the rule date is not after maintenance end and the year is licensed. The
        // newest year wins before version, so 2024 1.0 beats 2023 9.9.
        var chosen = sameEdition
            .Where(i => i.RuleDate <= file.MaintenanceEnd && file.KernelYears.Contains(i.Year))
            .OrderByDescending(i => i.Year)
            .ThenByDescending(i => i.Version, Comparer<string>.Create(VersionText.Compare))
            .FirstOrDefault();
        if (chosen is not null)
        {
            reason = StartVerdict.Start;
            return chosen;
        }
        // Reasons are ranked: managed but uncovered, then foreign only, then nothing at all.
        if (sameEdition.Count > 0) // managed, so ahead of "nothing installed"
            reason = StartVerdict.NotCovered;
        else if (installs.Foreign.Any(f => string.Equals(f.Edition, edition, StringComparison.Ordinal)))
            reason = StartVerdict.NotInstalledByLauncher;
        else
            reason = StartVerdict.NotInstalled;
        return null;
    }

    /// <summary>
    /// The installation the button would start, for display when starting is
    /// not (yet) allowed — gate for gate, but on a missing licence file and at
    /// most "not covered" (never a start verdict) instead of nothing.
    /// </summary>
    public static InstalledCymeVo? Preview(StoredLicense? file, string edition, InstallScan installs,
        out StartVerdict reason)
    {
        if (file is null)
        {
            // Without a licence there is no coverage test. The newest year is shown, and the
            // verdict is never Start.
            var sameEdition = installs.Installed.Where(i => i.Edition == edition).ToList();
            var newest = sameEdition.OrderByDescending(i => i.Year).FirstOrDefault();
            reason = newest is not null ? StartVerdict.NotCovered
                : installs.Foreign.Any(f => f.Edition == edition) ? StartVerdict.NotInstalledByLauncher
                : StartVerdict.NotInstalled;
            return newest;
        }
        return ChooseInstall(file, edition, installs, out reason);
    }
}
