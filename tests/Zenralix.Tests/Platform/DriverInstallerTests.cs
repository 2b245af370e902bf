/*
 * Covers DriverInstaller on a build without the driver payload, and which command lines count as a
 * call to the elevated helper. It also checks how DriverProbe turns installed and bundled versions
 * and the endpoint list into a status, a default endpoint and an attention value.
 */
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.Tests.Platform;

public sealed class DriverInstallerTests
{
    [Fact]
    public async Task An_install_from_a_build_without_the_driver_payload_reports_not_bundled_and_a_removal_here_finds_nothing()
    {
        // A fresh GUID folder under the temp path means no earlier install record can be found.
        var installer = new DriverInstaller(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "driver-install.json"));
        var result = await installer.InstallAsync(CancellationToken.None);
        Assert.Equal(DriverInstallOutcome.NotBundled, result.Outcome);
        Assert.False(result.Succeeded);
        Assert.False(DriverInstaller.IsBundled);
        // A NotBundled install leaves no record to read back.
        Assert.Null(installer.ReadRecord());
        // Off Windows there is no device node, so a removal has nothing left to do.
        Assert.True((await installer.UninstallAsync(CancellationToken.None)).Succeeded);
    }

    /// <summary>
    /// The values after `expected` in each row bind to the params array as the command line.
    /// </summary>
    [Theory]
    [InlineData(true, "Zenralix.exe", "--driver-helper", "install")]
    [InlineData(true, "Zenralix.exe", "--uninstall")]
    [InlineData(false, "Zenralix.exe", "--driver-helper", "format-disk")]
    public void Only_the_helper_and_uninstall_arguments_start_the_helper(bool expected, params string[] args) =>
        Assert.Equal(expected, DriverInstaller.IsElevatedHelperInvocation(args));

    [Fact]
    public void The_probe_reads_status_and_the_default_from_the_endpoints()
    {
        // Unlike the doctor tests' Device, this one leaves IsZenralixEndpoint unset, so the probe
        // is matched on names and directions.
        static AudioDevice Device(string name, bool capture, bool isDefault = false) =>
            new() { Id = name, Name = name, IsCapture = capture, IsConsoleDefault = isDefault };
        var all = new[]
        {
            Device(Endpoints.MeetingSpeaker, false, isDefault: true), Device(Endpoints.SpeakerReturn, true),
            Device(Endpoints.MicFeed, false), Device(Endpoints.MeetingMic, true),
        };
        var probe = new DriverProbe(new Zenralix.Platform.Doctor.FixedDevices(all));

        // Installed 1.0.0 against bundled 1.1.0 gives NeedsUpdate. MeetingSpeaker is the console
        // default, so it is reported along with "Speakers" as the previous default's name. Its
        // attention, AgentFacingIsDefault, outranks the needed update.
        var state = probe.Probe("1.0.0", "1.1.0", "Speakers", "Microphone");
        Assert.Equal((DriverStatus.NeedsUpdate, Endpoints.MeetingSpeaker, "Speakers"), (state.Status, state.DefaultEndpoint, state.DefaultPreviousName));
        Assert.Equal(DriverAttention.AgentFacingIsDefault, state.Attention);
        // An ordinary default device is none of the driver's business.
        Assert.Equal(DriverAttention.NeedsUpdate, (state with { DefaultEndpoint = "Speakers" }).Attention);
        // Equal versions with all four endpoints present read as Installed. The previous default
        // names are left out.
        Assert.Equal(DriverStatus.Installed, probe.Probe("1.1.0", "1.1.0").Status);
        // A capture endpoint under a render name is not the driver's.
        var wrongWay = new DriverProbe(new Zenralix.Platform.Doctor.FixedDevices([Device(Endpoints.MeetingSpeaker, true)])).Probe();
        Assert.Equal(DriverStatus.Missing, wrongWay.Status);
        // Off Windows the machine has no endpoints to read.
        Assert.Equal(DriverStatus.Missing, new DriverProbe().Probe().Status);
    }
}
