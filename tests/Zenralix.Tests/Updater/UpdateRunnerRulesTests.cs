/*
 * Tests two rules of UpdateRunner. Settle decides what a journal becomes, given the installed
 * version and whether an installer still runs. Decide accepts or refuses an offered manifest,
 * given the installed version, the journal's highest seen version and the driver situation. Inputs
 * are built from the Installing journal and the Offer helper.
 */
using Zenralix.Platform;
using Zenralix.UpdaterService;

namespace Zenralix.Tests.UpdaterService;

/// <summary>How a journal is landed, and what the gate decides about an offer.</summary>
public sealed class UpdateRunnerRulesTests
{
    /// <summary>
    /// A journal caught mid-install of 2.0.0, with 1.5.0 as the highest version seen.
    /// </summary>
    static readonly Journal Installing = new() { Phase = UpdatePhase.InstallingApp, Version = "2.0.0", HighestSeen = "1.5.0" };

    /// <summary>
    /// Builds a manifest. A driver component is attached only when carried is given, and the driver
    /// floor is set separately through floor.
    /// </summary>
    static UpdateManifest Offer(string version, int rollout = 100, bool rollback = false, string? floor = null, string? carried = null) => new()
    {
        Version = version,
        Url = new Uri("https://updates.vendor.example/zenralix.msi"),
        Sha256 = "00",
        SizeBytes = 1,
        Rollout = rollout,
        Rollback = rollback,
        MinDriverVersion = floor,
        Driver = carried is null ? null : new UpdateDriverComponent
        {
            Version = carried,
            Url = new Uri("https://updates.vendor.example/driver.zip"),
            Sha256 = "00",
            SizeBytes = 1,
            HardwareId = DriverPayload.HardwareId,
            MinWindowsBuild = 22000,
        },
    };

    [Fact]
    public void An_install_lands_by_the_version_it_left_behind()
    {
        // While the installer runs, Settle returns null. Once it stops, finding 2.0.0 installed
        // marks success and raises HighestSeen to 2.0.0.
        Assert.Null(UpdateRunner.Settle(Installing, "2.0.0", installerRunning: true));
        Assert.Equal(Installing with { Phase = UpdatePhase.Succeeded, Reason = "installed", HighestSeen = "2.0.0" },
            UpdateRunner.Settle(Installing, "2.0.0", installerRunning: false));
        Assert.Equal(UpdatePhase.PendingRestart,
            UpdateRunner.Settle(Installing with { Reason = "restart_required" }, "2.0.0", false)!.Phase);
        // Finding the old 1.5.0, or 0.0.0, instead of 2.0.0 fails the install.
        Assert.Equal(Installing with { Phase = UpdatePhase.Failed, Reason = "app_install_failed" },
            UpdateRunner.Settle(Installing, "1.5.0", false));
        Assert.Equal(Installing with { Phase = UpdatePhase.Failed, Reason = "app_install_failed" },
            UpdateRunner.Settle(Installing, "0.0.0", false));
    }

    [Theory]
    [InlineData(UpdatePhase.WaitingForApp, "interrupted")]
    [InlineData(UpdatePhase.Downloading, "interrupted")]
    [InlineData(UpdatePhase.InstallingDriver, "interrupted")]
    [InlineData(UpdatePhase.Succeeded, null)]
    [InlineData(UpdatePhase.Failed, null)]
    public void A_run_cut_short_before_the_msi_is_interrupted_and_a_final_one_stays(UpdatePhase phase, string? reason) =>
        Assert.Equal(reason, UpdateRunner.Settle(new Journal { Phase = phase, Version = "2.0.0" }, "1.0.0", false)?.Reason);

    [Theory]
    [InlineData("2.0.0", 100, false, "", null)]
    [InlineData("1.0.0", 100, false, "", "up_to_date")]
    [InlineData("1.6.0", 100, false, "2.0.0", "older_than_installed")]
    [InlineData("2.0.0", 0, false, "", "deferred")]
    [InlineData("0.9.0", 100, true, "", null)]
    [InlineData("1.0.0", 100, true, "", "up_to_date")]
    public void Decide_judges_version_history_rollout_and_rollback(string version, int rollout, bool rollback, string highestSeen, string? expected) =>
        Assert.Equal(expected, UpdateRunner.Decide(Offer(version, rollout, rollback), "1.0.0",
            new Journal { HighestSeen = highestSeen }, "machine", "1.0.0.0"));

    [Theory]
    [InlineData(null, "driver_too_old")]
    [InlineData("1.9.0.0", "driver_too_old")]
    [InlineData("2.0.0.0", null)]
    public void Decide_holds_a_driver_floor_unless_the_release_carries_a_driver_that_meets_it(string? carried, string? expected) =>
        Assert.Equal(expected, UpdateRunner.Decide(Offer("2.0.0", floor: "2.0.0.0", carried: carried), "1.0.0",
            new Journal(), "machine", "1.0.0.0"));
}
