/*
 * Checks the rules behind the screens by building view models from Sample data and reading their
 * properties, with no window opened. License cards come from a HomeViewModel over a one-license
 * snapshot. Update runs use the UpdateViewModel that ShellViewModel.OpenOffer makes current, so
 * they are reached as the app reaches them. Stop messages come from
 * MessageViewModel.CymeVoStopped. Each case states the texts and actions a person would get for
 * one status, outcome, phase or license code.
 */
using Cymevo.Launcher.App.ViewModels;
using Cymevo.Launcher.Licenses;
using Cymevo.Launcher.Releases;
using Cymevo.Launcher.Startup;
using Xunit;

namespace Cymevo.Launcher.App.Tests;

/// <summary>The rules the screens rest on: a card's chip and action, the home status line, a failed
/// run's next step, and the words for a license code the product stopped with.</summary>
public sealed class ScreenRuleTests
{
    /// <summary>
    /// checkInDays moves the license file's check-in date from Sample.Now. With -1 the date has
    /// passed, so Sample.Pro gives the start verdict CheckInPassed. That card then reads "Check-in
    /// due" and offers nothing, while the row above with the same RateLimited status reads "Not
    /// renewed" and can start.
    /// </summary>
    [Theory]
    [InlineData(ThisPcStatus.Active, 20, "Active", ChipKind.Lime, "start")]
    [InlineData(ThisPcStatus.ActiveOffline, 20, "Offline", ChipKind.Warn, "start")]
    [InlineData(ThisPcStatus.RateLimited, 20, "Not renewed", ChipKind.Warn, "start")]
    [InlineData(ThisPcStatus.RateLimited, -1, "Check-in due", ChipKind.Warn, "none")]
    [InlineData(ThisPcStatus.Released, 20, "Released", ChipKind.Warn, "start")]
    [InlineData(ThisPcStatus.FingerprintMismatch, 20, "PC changed", ChipKind.Warn, "activate")]
    public void A_card_chip_and_action_follow_this_pcs_status(ThisPcStatus status, int checkInDays, string chip, ChipKind kind, string action)
    {
        // Single also asserts that one license yields exactly one card.
        LicenseCardViewModel card = Home(Sample.Snapshot(Sample.Pro(status, Sample.Now.AddDays(checkInDays)))).Cards.Single();

        Assert.Equal((chip, kind), (card.ChipText, card.ChipKind));
        // The action is read in the order start, activate, install, so a card offering several
        // counts as the first.
        Assert.Equal(action, card.CanStart ? "start" : card.ShowActivate ? "activate" : card.ShowInstall ? "install" : "none");
    }

    [Fact]
    public void The_home_status_line_puts_the_clock_before_offline_and_offline_before_a_refused_renewal()
    {
        // The later snapshots are copies made with `with`, so they differ only in Offline and
        // ClockSkew. The asserts then show the precedence: clock skew over offline, offline over a
        // refused renewal, and "Online" for an active license.
        LauncherSnapshot refused = Sample.Snapshot(Sample.Pro(ThisPcStatus.Refused));
        LauncherSnapshot offline = refused with { Offline = OfflineReason.ServerUnavailable };

        // A skew of minus ninety minutes is enough to put the clock warning first.
        Assert.Equal("Check the clock", Home(offline with { ClockSkew = TimeSpan.FromMinutes(-90) }).Status.Title);
        Assert.Equal("Offline", Home(offline).Status.Title);
        Assert.Equal("License not renewed", Home(refused).Status.Title);
        Assert.Equal("Online", Home(Sample.Snapshot(Sample.Pro())).Status.Title);
    }

    /// <summary>
    /// A null primary means no primary button is shown, as for a cancelled run.
    /// </summary>
    [Theory]
    [InlineData(InstallOutcome.DownloadDamaged, "Repair")]
    [InlineData(InstallOutcome.NotCovered, "Check again")]
    [InlineData(InstallOutcome.LauncherTooOld, "Update launcher")]
    [InlineData(InstallOutcome.ForeignFolder, "Contact support")]
    [InlineData(InstallOutcome.NoConnection, "Try again")]
    [InlineData(InstallOutcome.Cancelled, null)]
    public void A_failed_run_marks_its_step_and_offers_the_next_action_its_outcome_calls_for(InstallOutcome outcome, string? primary)
    {
        UpdateViewModel update = Update();

        // Failing at Verify must mark index 2 as both the active and the failed step, counting
        // Check as 0.
        update.ShowFailed(outcome, null, null, null, null, InstallStep.Verify);

        Assert.Equal((2, 2), (update.ActiveStep, update.FailedStep));
        Assert.Equal("Stopped at: Verify", update.PhaseText);
        Assert.Equal(primary, update.HasPrimary ? update.PrimaryLabel : null);
        // Back stays the secondary action for every outcome.
        Assert.Equal("Back", update.SecondaryLabel);
    }

    /// <summary>
    /// Rows give the phase, the step reported, the expected active index, and the primary and
    /// secondary labels, with null where the button is hidden. While installing, neither button is
    /// offered.
    /// </summary>
    [Theory]
    [InlineData(UpdatePhase.Checking, InstallStep.Check, 0, "Install update", "Back")]
    [InlineData(UpdatePhase.Working, InstallStep.Download, 1, null, "Cancel")]
    [InlineData(UpdatePhase.Working, InstallStep.Verify, 2, null, "Cancel")]
    [InlineData(UpdatePhase.Installing, InstallStep.Install, 3, null, null)]
    public void Each_phase_lights_its_step_and_offers_only_what_can_be_done_then(UpdatePhase phase, InstallStep step, int active, string? primary, string? secondary)
    {
        UpdateViewModel update = Update();

        // Only the step and the phase vary between rows; the counts stay the same.
        update.ShowProgress(new InstallProgress(step, 0, 100, 0, 4), phase);

        Assert.Equal(active, update.ActiveStep);
        Assert.Equal(primary, update.HasPrimary ? update.PrimaryLabel : null);
        Assert.Equal(secondary, update.HasSecondary ? update.SecondaryLabel : null);
    }

    /// <summary>
    /// Known codes map to their own next step. The unknown PCL-99 falls back to contacting support,
    /// as does a Missing report without a code, whose detail then lacks the "code · " prefix.
    /// </summary>
    [Theory]
    [InlineData("PCL-15", LicenseStatusKind.Read, "A repair of the installation fixes this.", "Repair", "PCL-15 · ")]
    [InlineData("PCL-06", LicenseStatusKind.Read, "Contact support and give them the code shown below.", "Contact support", "PCL-06 · ")]
    [InlineData("PCL-12", LicenseStatusKind.Read, "Check this PC's date and time, then check again.", "Check again", "PCL-12 · ")]
    [InlineData("PCL-10", LicenseStatusKind.Read, "Check again to fetch a fresh copy of the license.", "Check again", "PCL-10 · ")]
    [InlineData("PCL-99", LicenseStatusKind.Read, "Contact support and give them the code shown below.", "Contact support", "PCL-99 · ")]
    [InlineData(null, LicenseStatusKind.Missing, "Contact support and give them the code shown below.", "Contact support", "")]
    public void A_stop_with_a_license_code_names_the_code_and_its_next_step(string? code, LicenseStatusKind kind, string next, string primary, string detail)
    {
        // The detail is the code prefix followed by the product name and version of the install in
        // the stop.
        MessageViewModel message = MessageViewModel.CymeVoStopped(Sample.Shell(),
            new CymeVoStop("lic-pro", Sample.Install(2026, "2026.1"), new LicenseStatusReport(kind, code)));

        Assert.Equal((next, primary, detail + "CymeVo Professional 2026.1"), (message.Next, message.PrimaryLabel, message.Detail));
        // Only an unknown code is checked for the full sentence, which names the code it does not
        // know.
        if (code == "PCL-99")
            Assert.Equal("CymeVo stopped with license code PCL-99, which this launcher does not know yet.", message.Text);
    }

    /// <summary>
    /// Passing null leaves the home without a notice.
    /// </summary>
    private static HomeViewModel Home(LauncherSnapshot snapshot) => new(Sample.Shell(), snapshot, null);

    /// <summary>
    /// The update screen is reached by opening the Pro license's offer. IsType both checks the
    /// current screen and casts it.
    /// </summary>
    private static UpdateViewModel Update()
    {
        ShellViewModel shell = Sample.Shell();
        shell.OpenOffer(Sample.Pro());
        return Assert.IsType<UpdateViewModel>(shell.Current);
    }
}
