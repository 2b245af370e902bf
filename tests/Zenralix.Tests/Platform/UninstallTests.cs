/*
 * Exercises uninstalling against a fresh temporary folder used as the app's data directory, with
 * small fakes for the startup registry and the machine. StartupEntry.Decide is checked as a pure
 * table of cases. AppFootprint removes the app's files from the folder and reports what went and
 * what failed. Uninstaller joins a device removal, a device probe and the footprint into one
 * report. Dispose deletes the folder recursively, so a test that removes the folder must recreate
 * it before it returns.
 */
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.Tests.Platform;

public sealed class UninstallTests : IDisposable
{
    private const string Exe = @"C:\Program Files\Zenralix\Zenralix.exe";
    private readonly string folder = Directory.CreateTempSubdirectory("zenralix-uninstall-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// Read returns the held value whatever name is asked for, and Delete clears it, so a test can
    /// check afterwards whether the entry was removed.
    /// </summary>
    private sealed class Startup(string? value) : IStartupRegistry
    {
        public string? Value { get; private set; } = value;
        public string? Read(string valueName) => Value;
        public string? Delete(string valueName)
        {
            Value = null;
            return null;
        }
    }

    /// <summary>
    /// The removal always completes with the given outcome, and the probe reports the meeting
    /// speaker as present exactly when endpointsLeft is true.
    /// </summary>
    private sealed class Machine(DriverInstallOutcome outcome, bool endpointsLeft) : IUninstallMachine
    {
        public Task<DriverInstallResult> RemoveAudioDevicesAsync(CancellationToken ct) =>
            Task.FromResult(new DriverInstallResult { Outcome = outcome });

        public DriverState ProbeDevices() => new() { MeetingSpeakerPresent = endpointsLeft };
    }

    /// <summary>
    /// Puts the driver record in the temp folder under the file name AppFootprint uses, so the
    /// installer and the footprint removal act on the same file.
    /// </summary>
    private DriverInstaller Installer() => new(Path.Combine(folder, AppFootprint.DriverRecordFileName));

    /// <summary>
    /// Rows are recorded, current, expected. With a recorded command the current value must match
    /// it exactly, so dropping --tray counts as Changed. With none recorded, any value that
    /// launches Exe, quoted or not, is Ours, and another path is Changed.
    /// </summary>
    [Theory]
    [InlineData(null, null, StartupEntryDecision.Absent)]
    [InlineData("\"" + Exe + "\" --tray", "\"" + Exe + "\" --tray", StartupEntryDecision.Ours)]
    [InlineData("\"" + Exe + "\" --tray", "\"" + Exe + "\"", StartupEntryDecision.Changed)]
    [InlineData(null, "\"" + Exe + "\" --tray", StartupEntryDecision.Ours)]
    [InlineData(null, Exe + " --tray", StartupEntryDecision.Ours)]
    [InlineData(null, @"C:\Other\Zenralix.exe", StartupEntryDecision.Changed)]
    public void The_startup_value_is_ours_only_when_it_is_what_was_written_or_launches_this_app(
        string? recorded, string? current, StartupEntryDecision expected) =>
        Assert.Equal(expected, StartupEntry.Decide(recorded, current, Exe));

    [Fact]
    public async Task Footprint_removal_deletes_only_our_files_and_keeps_the_record_when_asked()
    {
        // notes.txt is not an app file, which makes it the check that removal is selective.
        foreach (var name in new[] { "settings.json", "install-id", AppFootprint.DriverRecordFileName, "notes.txt" })
            File.WriteAllText(Path.Combine(folder, name), "x");
        Directory.CreateDirectory(Path.Combine(folder, "transcripts"));
        File.WriteAllText(Path.Combine(folder, "transcripts", "a.jsonl"), "x");
        File.WriteAllText(Path.Combine(folder, "transcripts", "b.jsonl"), "x");
        var startup = new Startup("\"" + Exe + "\"");

        // The first constructor argument throws when called, and the report lists that as a
        // failure to remove the saved sign-in while the other removals still go ahead.
        var report = await new AppFootprint(_ => throw new CredentialStoreException("locked"), startup, Exe)
            .RemoveAsync(folder, null, keepDriverRecord: true);

        Assert.Equal(["settings.json", "install-id", "transcripts (2)"], report.Removed);
        Assert.Equal(["the saved sign-in: locked"], report.Failed);
        Assert.False(report.Succeeded);
        Assert.Equal(StartupEntryDecision.Ours, report.Startup);
        // The startup value matched the quoted Exe, so it was judged Ours and deleted.
        Assert.Null(startup.Value);
        // Only the kept driver record and the foreign notes.txt remain; Order makes the comparison
        // independent of enumeration order.
        Assert.Equal(["driver-install.json", "notes.txt"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Devices_that_the_probe_still_sees_keep_the_driver_record_and_the_run_partly_removed()
    {
        var installer = Installer();
        installer.RecordDevices("Speakers", "Microphone");
        installer.RecordInstalledVersion("1.2.0");
        var footprint = new AppFootprint(null, new Startup(null), Exe);

        // The probe still finds the meeting speaker after a removal reported as Installed, so the
        // run is only partly removed and the driver record keeps its version.
        var report = await new Uninstaller(installer, new Machine(DriverInstallOutcome.Installed, endpointsLeft: true), footprint)
            .RunAsync(RemovalScope.AudioDevices | RemovalScope.AppData);

        Assert.True(report.PartlyRemoved);
        Assert.True(report.RestartRequired);
        Assert.False(report.Succeeded);
        Assert.Equal("Speakers", report.PreviousPlaybackName);
        Assert.True(report.AppData!.DriverRecordKept);
        Assert.Equal("1.2.0", installer.ReadRecord()!.InstalledVersion);
    }

    [Fact]
    public async Task Devices_that_went_take_the_record_with_them_and_no_startup_change_brings_it_back()
    {
        var installer = Installer();
        installer.RecordDevices("Speakers", "Microphone");
        var footprint = new AppFootprint(null, new Startup("\"" + Exe + "\""), Exe);

        var report = await new Uninstaller(installer, new Machine(DriverInstallOutcome.Installed, endpointsLeft: false), footprint)
            .RunAsync(RemovalScope.AudioDevices | RemovalScope.AppData);

        Assert.True(report.Succeeded);
        Assert.True(report.CallAppNeedsAttention);
        Assert.Null(installer.ReadRecord());
        // Passes whether removal deleted the folder or only emptied it.
        Assert.False(Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any());
        // Clearing a command never writes a record that is not there.
        installer.RecordStartupCommand(null);
        Assert.Null(installer.ReadRecord());
        // Recreated so that the recursive delete in Dispose does not throw on a missing directory.
        Directory.CreateDirectory(folder);
    }

    [Fact]
    public async Task A_refused_device_removal_fails_the_run_and_skips_the_probe()
    {
        // Only AudioDevices is in scope and no footprint is given, so AppData stays null. The
        // Cancelled outcome stops the run before the probe, which is why EndpointsRemaining is 0
        // although the fake would report a device left.
        var report = await new Uninstaller(Installer(), new Machine(DriverInstallOutcome.Cancelled, endpointsLeft: true))
            .RunAsync(RemovalScope.AudioDevices);

        Assert.False(report.Succeeded);
        Assert.False(report.CallAppNeedsAttention);
        Assert.Equal(0, report.EndpointsRemaining);
        Assert.Null(report.AppData);
    }
}
