using System.Text.Json;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;
using Zenralix.Core;
using Zenralix.Tests.Calls;

namespace Zenralix.Tests.App;

/// <summary>
/// The real AppHost and view models against the stand-in middleware: sign-in runs through
/// DesktopAuthFlow and the browser stand-in (stubs/bin/xdg-open).
/// </summary>
[Collection(AppCollection.Name)]
public sealed class AppHostTests
{
    [Fact]
    public async Task Signs_in_through_the_browser_switches_agent_and_signs_out()
    {
        await using var desk = await Desk.StartAsync();
        var account = new AccountViewModel(desk.Host, desk.Report);
        desk.Bind(account.Apply);

        await account.SignInCommand.ExecuteAsync();
        Assert.Empty(desk.Errors);
        Assert.Equal(("agent@northwind.example", "Northwind Contact Centre"), (account.Email, account.Tenant));
        Assert.Equal(Loc.Format("AccountSignedInAs", "agent@northwind.example"), account.SignedInText);

        // Changing the seeded user makes the next sign-in return a second account, which becomes
        // current. With no other agent selected yet, switching stays disabled.
        desk.Seed.CurrentUser = "owner-1";
        await account.SignInCommand.ExecuteAsync();
        Assert.Equal("owner-1", desk.Host.State.Current.Auth.UserId);
        Assert.False(account.SwitchAgentCommand.CanExecute(null));

        // Selects the one agent that is not current, the first sign-in; after the switch it is
        // current again, and the email follows it.
        account.SelectedAgent = account.Agents.Single(a => !a.IsCurrent);
        await account.SwitchAgentCommand.ExecuteAsync();
        Assert.Empty(desk.Errors);
        Assert.Equal(("agent-1", "agent@northwind.example"), (desk.Host.State.Current.Auth.UserId, account.Email));
        Assert.Equal("agent-1", account.Agents.Single(a => a.IsCurrent).UserId);

        // Signing out drops the current agent from the list but keeps the other saved sign-in, and
        // leaves nothing more to sign out of.
        await account.SignOutCommand.ExecuteAsync();
        Assert.Empty(desk.Errors);
        Assert.False(account.IsSignedIn);
        Assert.Equal(["owner@northwind.example"], account.Agents.Select(a => a.Label));
        Assert.False(account.SignOutCommand.CanExecute(null));
    }

    [Fact]
    public async Task An_unreadable_saved_sign_in_is_left_out_of_the_agents()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Host.SignInAsync();
        desk.Seed.CurrentUser = "owner-1";
        await desk.Host.SignInAsync();
        var credentials = Path.Combine(desk.Folder, "credentials");
        // Picks the first agent's credentials file by its content and overwrites it with an
        // unterminated JSON object. After the restart and Restore, only the readable sign-in is
        // offered.
        File.WriteAllText(Directory.GetFiles(credentials).Single(f => File.ReadAllText(f).Contains("agent@northwind")), "{");

        await desk.RestartAsync();
        desk.Host.Credentials.Restore();
        var account = new AccountViewModel(desk.Host, desk.Report);
        Assert.Equal(["owner-1"], account.Agents.Select(a => a.UserId));
    }

    [Fact]
    public async Task Account_refresh_reads_minutes_and_terminology()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Host.SignInAsync();
        var account = new AccountViewModel(desk.Host, desk.Report);
        desk.Bind(account.Apply);
        // The seeded account gives 90 minutes remaining at idle tone, and a terminology summary
        // mentioning 12.
        Assert.Equal(Loc.Format("MinutesRemaining", 90), account.MinutesText);
        Assert.Equal(StatusTone.Idle, account.MinutesTone);
        Assert.Contains("12", account.TerminologySummary);
        Assert.Equal(new Uri(desk.Middleware.Urls.First() + "/"), account.PortalUri);

        // After refresh reads the changed seed, the remainder shows as low (30) with a warning
        // tone.
        desk.Seed.Tenant.MinutesIncluded = 20;
        await account.RefreshCommand.ExecuteAsync();
        Assert.Empty(desk.Errors);
        Assert.Equal(StatusTone.Warning, account.MinutesTone);
        Assert.Equal(Loc.Format("MinutesLow", 30), account.MinutesText);
    }

    [Fact]
    public async Task Settings_changes_are_saved_and_read_back_at_the_next_start()
    {
        await using var desk = await Desk.StartAsync();
        var settings = new SettingsViewModel(desk.Host, desk.Report);
        desk.Bind(settings.Apply);
        // Only the property setters are used, with no save command, so the setters must persist.
        // The gain is compared after rounding.
        settings.TranslationGainPercent = 40;
        settings.BargeInEnabled = false;

        await desk.RestartAsync();
        var reloaded = new SettingsViewModel(desk.Host, desk.Report);
        Assert.Equal((40, false), (Math.Round(reloaded.TranslationGainPercent), reloaded.BargeInEnabled));
        Assert.Null(desk.Host.SettingsLoadError);
    }

    [Fact]
    public async Task The_same_language_on_both_sides_is_refused()
    {
        await using var desk = await Desk.StartAsync();
        var session = new SessionViewModel(desk.Host, desk.Report);
        desk.Bind(session.Apply);
        // A fresh install detects the customer's language rather than assuming the agent's.
        Assert.Null(session.CustomerLanguage.Code);

        // Picking the same language on both sides keeps the agent's choice, clears the customer's
        // to null and records the same_language_pair refusal.
        session.AgentLanguage = session.AgentLanguages.Single(l => l.Code == "de");
        session.CustomerLanguage = session.CustomerLanguages.Single(l => l.Code == "de");

        var now = desk.Host.State.Current;
        Assert.Equal(("de", null, "same_language_pair"), (now.Settings.AgentLanguage, now.Settings.CustomerLanguage, now.Refusal?.Code));
        Assert.True(session.HasRefusal);
    }

    [Fact]
    public async Task Devices_are_listed_and_the_driver_status_shown()
    {
        await using var desk = await Desk.StartAsync();
        var devices = new DevicesViewModel(desk.Host, desk.Report);
        var driver = new DriverViewModel(desk.Host, desk.Report);
        desk.Bind(devices.Apply);
        desk.Bind(driver.Apply);

        // Both refreshes run without reported errors. No capture devices are found, and the driver
        // shows as not installed, offering only the not-bundled note.
        devices.RefreshCommand.Execute(null);
        driver.RefreshCommand.Execute(null);
        Assert.Empty(desk.Errors);
        Assert.False(devices.HasMicrophones || devices.HasHeadsets);
        Assert.Equal(Loc.T("DriverNotInstalled"), driver.StatusText);
        Assert.True(driver.ShowNotBundled);
        Assert.False(driver.ShowInstall || driver.ShowRemove);
        // A microphone picked while the saved headset is unplugged keeps the headset's choice.
        var roles = new DeviceRoles { AgentMicId = "mic-1", AgentHeadsetId = "hs" };
        // Builds a state whose settings and roles name mic-1 and headset hs while only mic-2 is
        // plugged in. It is fed to the view model directly, and picking the microphone writes
        // mic-2 into host settings without losing hs.
        var unplugged = desk.Host.State.Current with { Settings = desk.Host.State.Current.Settings with { Roles = roles } };
        devices.Apply(unplugged with { Devices = unplugged.Devices with { Captures = [new AudioDevice { Id = "mic-2", Name = "USB mic", IsCapture = true }], Roles = roles } });
        devices.Microphone = devices.Microphones[0];
        Assert.Equal(("mic-2", "hs"), (desk.Host.State.Current.Settings.Roles.AgentMicId, desk.Host.State.Current.Settings.Roles.AgentHeadsetId));
        // Some devices missing: offered as a missing driver is, here as not bundled.
        var now = desk.Host.State.Current;
        driver.Apply(now with { Driver = now.Driver with { Status = DriverStatus.Partial } });
        Assert.True(driver.ShowNotBundled);

        // Install reports not bundled as its result rather than attempting an install.
        await driver.InstallCommand.ExecuteAsync();
        Assert.Equal(Loc.T("DriverNotBundled"), driver.ResultText);
    }

    [Fact]
    public async Task Removing_app_data_forgets_sign_ins_and_the_usage_id_but_not_during_a_call()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Host.SignInAsync();
        var driver = new DriverViewModel(desk.Host, desk.Report);
        // Kept so the test can prove that removal issues a new usage id.
        var id = desk.Host.UsageDataId;
        // The confirmation step lists the agents whose saved sign-ins would be forgotten.
        driver.ConfirmRemoveDataCommand.Execute(null);
        Assert.Contains("agent@northwind.example", driver.RemoveDataAgentsText);

        // TranslateIntent true stands for a call in progress. Removal is then refused with
        // InvalidOperationException sent to Errors, and the agent stays known.
        desk.Host.State.Update(s => s with { TranslateIntent = true });
        await driver.RemoveDataCommand.ExecuteAsync();
        Assert.IsType<InvalidOperationException>(Assert.Single(desk.Errors));
        Assert.Single(desk.Host.KnownAgents());

        desk.Host.State.Update(s => s with { TranslateIntent = false });
        // With the intent cleared, removal succeeds: agents are forgotten, the host signs out,
        // settings.json is deleted and the usage id changes.
        await driver.RemoveDataCommand.ExecuteAsync();
        Assert.Equal(Loc.T("DriverAppDataRemoved"), driver.ResultText);
        Assert.Empty(desk.Host.KnownAgents());
        Assert.Equal(AuthKind.SignedOut, desk.Host.State.Current.Auth.Kind);
        Assert.False(File.Exists(Path.Combine(desk.Folder, "settings.json")));
        Assert.NotEqual(id, desk.Host.UsageDataId);
    }

    [Fact]
    public async Task The_doctor_runs_every_check_and_reaches_the_service()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Host.SignInAsync();
        var doctor = new DiagnosticsViewModel(desk.Host);

        // The findings arrive through Progress, which the window's dispatcher serialises.
        await Desk.OnUiThread(() => doctor.RunCommand.ExecuteAsync());
        // Eight checks are expected, and none may still show the running verdict once the command
        // completes.
        Assert.True(doctor.Checks.Count == 8 && doctor.Checks.All(c => c.Verdict != Loc.T("DoctorCheckRunning")));
        var connectivity = doctor.Checks.Single(c => c.CheckId == "connectivity");
        Assert.Equal((Loc.T("DoctorPass"), StatusTone.Active), (connectivity.Verdict, connectivity.Tone));
        Assert.Contains("127.0.0.1", connectivity.Detail);
        Assert.Equal(Loc.T("DoctorPass"), doctor.Checks.Single(c => c.CheckId == "entitlement").Verdict);

        // The copy command sets a failed status in this environment, and the test expects that
        // text.
        doctor.CopyCommand.Execute(null);
        Assert.Equal(Loc.T("DoctorCopyFailed"), doctor.StatusText);
    }

    [Fact]
    public async Task The_update_check_reports_what_it_reaches()
    {
        await using var desk = await Desk.StartAsync();
        var update = new UpdateViewModel(desk.Host, desk.Report);

        // The check completes with no reported error yet shows the failed text with detail, so an
        // unreachable update check is shown in the view, not raised.
        await update.CheckCommand.ExecuteAsync();
        Assert.Empty(desk.Errors);
        Assert.Equal(Loc.T("UpdateFailed"), update.StatusText);
        Assert.True(update.HasDetail);
    }

    [Fact]
    public async Task Usage_is_recorded_here_shared_while_the_account_grants_it_and_its_id_reset()
    {
        await using var desk = await Desk.StartAsync();
        var usage = Path.Combine(desk.Folder, "usage.jsonl");
        // app_start is written locally when the host starts, before any sign-in.
        Assert.Contains("\"app_start\"", await File.ReadAllTextAsync(usage));

        await desk.Host.SignInAsync();
        // The batch is sent only after sign-in and asynchronously, hence the wait. It carries the
        // user id and includes the sign_in event.
        await CallRig.Until(() => !desk.Served.Received.IsEmpty, "the shared usage batch");
        var batch = Assert.Single(desk.Served.Received);
        Assert.Equal("agent-1", batch.GetProperty("user_id").GetString());
        Assert.Contains("sign_in", batch.GetProperty("events").GetRawText());

        var settings = new SettingsViewModel(desk.Host, desk.Report);
        var before = settings.TelemetryIdText;
        // Opening the folder and resetting the id report no errors. The reset changes the shown id
        // and deletes the local usage file.
        settings.OpenUsageDataFolderCommand.Execute(null);
        settings.ResetUsageDataIdCommand.Execute(null);
        Assert.Empty(desk.Errors);
        Assert.NotEqual(before, settings.TelemetryIdText);
        Assert.False(File.Exists(usage));
    }

    [Fact]
    public async Task Transcript_lines_are_shown_and_saved_as_the_policy_allows()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Host.SignInAsync();
        var settings = new SettingsViewModel(desk.Host, desk.Report);
        var transcript = new TranscriptViewModel();
        desk.Bind(settings.Apply);
        desk.Host.Transcripts.Changed += transcript.Apply;

        // The seeded policy lets the agent choose, and turning saving on applies to the signed-in
        // user.
        Assert.True(settings.CanChooseTranscriptSaving);
        settings.TranscriptLoggingEnabled = true;
        Assert.True(desk.Host.State.Current.Settings.SavesTranscriptsFor("agent-1"));
        // The translation heard first as a draft, then final.
        desk.Host.Transcripts.Apply(Direction.Incoming, new DecodedTranscript
        {
            Leg = "target", Tentative = [new TranscriptSegment { Text = "Good" }],
        });
        // The concluded segment with EndsTurn replaces the draft, so exactly one final line shows.
        desk.Host.Transcripts.Apply(Direction.Incoming, new DecodedTranscript
        {
            Leg = "target", Concluded = [new TranscriptSegment { Text = "Good morning." }], EndsTurn = true,
        });
        transcript.SetVisible(desk.Host.State.Current.TranscriptPolicyNow.VisibilityAllowed, desk.Host.Transcripts.Items);
        var line = Assert.Single(transcript.Lines);
        Assert.Equal(("Good morning.", true), (line.PrimaryText, line.IsFinal));

        // The sink the host hands the session, as a call's end writes it; a retention under a day
        // keeps the file a day.
        desk.Host.TranscriptFile.Write(new CallTranscript
        {
            CallId = "call-1", StartedAt = DateTimeOffset.UtcNow, EndedAt = DateTimeOffset.UtcNow,
            Items = desk.Host.Transcripts.Items, RetentionDays = 0,
        });
        // Exactly one file must exist anywhere under transcripts, and it must contain the final
        // text.
        var saved = Directory.GetFiles(Path.Combine(desk.Folder, "transcripts"), "*", SearchOption.AllDirectories);
        Assert.Contains("Good morning.", await File.ReadAllTextAsync(Assert.Single(saved)));

        // With both policies forbidden in the seed, the refresh turns saving off, removes the
        // choice, shows the forbidden note and hides the transcript.
        desk.Seed.Tenant.TranscriptSaving = "forbid";
        desk.Seed.Tenant.TranscriptVisibility = "forbid";
        await desk.Host.RefreshAccountAsync();
        transcript.SetVisible(desk.Host.State.Current.TranscriptPolicyNow.VisibilityAllowed, desk.Host.Transcripts.Items);
        Assert.False(settings.TranscriptLoggingEnabled || settings.CanChooseTranscriptSaving);
        Assert.Equal(Loc.T("DescTranscriptForbidden"), settings.TranscriptPolicyNote);
        Assert.True(transcript.IsHidden);
    }

    [Fact]
    public async Task Start_is_refused_with_audio_unavailable_here()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Host.SignInAsync();
        var session = new SessionViewModel(desk.Host, desk.Report);
        desk.Bind(session.Apply);
        // Audio is reported unavailable, and no session exists even after sign-in.
        Assert.NotNull(desk.Host.AudioUnavailable);
        Assert.Null(desk.Host.Session);

        // Power-on goes to Error. Start and the power toggle are disabled, and the status shows
        // the unavailable reason.
        await desk.Host.PowerOnAsync();
        Assert.Equal(PowerState.Error, desk.Host.State.Current.Power);
        Assert.False(session.CanStart || session.StartCommand.CanExecute(null) || session.CanTogglePower);
        Assert.Equal(Loc.Format("ErrAudioStartFailed", desk.Host.AudioUnavailable), session.StatusText);
    }
}
