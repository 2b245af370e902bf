using System.Text.Json.Serialization;

namespace Zenralix.Core;

/// <summary>
/// Everything the user can configure. Immutable — we replace it wholesale so the
/// UI never has to think about half-applied edits.
///
/// Forward-compatibility contract: unknown keys are carried, not discarded.
/// A settings file written by a newer version of Zenralix must round-trip
/// through an older client untouched.
/// </summary>
public sealed record Settings
{
    // 2: UiLanguage defaults to "windows" rather than "en" — migration 1 → 2
    // resets "en" to that same follow-Windows sentinel, see
    // SettingsMigration.FoldDefaultUiLanguage.
    public const int CurrentVersion = 2;

    /// <summary>
    /// A file without the field deserializes with this initializer's value, version 1, so it
    /// reaches the version 1 folds; <see cref="Defaults"/> carries the current version.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// Keys with no matching property land here and are written back out on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }

    public string MiddlewareBaseUrl { get; init; } = "https://api.zenralix.example";

    public string AgentLanguage { get; init; } = "en";
    /// <summary>Null until chosen: the customer's language is detected from what they say.</summary>
    public string? CustomerLanguage { get; init; }

    // Null until chosen, so SettingsMigration.FoldLegacyVoiceGender can fill them
    // from the legacy single value.
    public string? IncomingVoiceGender { get; init; }
    public string? AgentVoiceGender { get; init; }

    // Legacy single voice gender shared by both voices; only read by
    // SettingsMigration.FoldLegacyVoiceGender.
    public string? VoiceGender { get; init; }

    private readonly DeviceRoles _roles = new();
    public DeviceRoles Roles
    {
        get => _roles;
        // A null from the file or a with-expression becomes an empty DeviceRoles, so readers never
        // see null.
        init => _roles = value ?? new DeviceRoles();
    }

    // Level of the original audio under the translation, each way.
    public double OriginalGainIncoming { get; init; } = 0.15;
    public double OriginalGainOutgoing { get; init; } = 0.15;

    // Legacy single value from before the per-direction gains above;
    // SettingsMigration.FoldLegacyOriginalGain copies it into both. Null
    // → nothing legacy to fold.
    public double? OriginalGain { get; init; }

    public double TranslationGain { get; init; } = 1.0;

    public bool BargeInEnabled { get; init; } = true;

    public bool OutboundBargeInEnabled { get; init; } = true;

    public bool CallerNoticeEnabled { get; init; } = true;

    // Whether the untranslated caller audio is played through as well.
    public bool CallerHearsUntranslated { get; init; } = true;

    // Transcript capture — in two steps that are deliberately inseparable.
    //
    // TranscriptLoggingEnabled alone does not decide anything; callers ask
    // SavesTranscriptsFor rather than this property alone.
    public bool TranscriptLoggingEnabled { get; init; } = false;

    // The user who gave consent. A settings file that travels to another account
    // does not carry the consent with it.
    public string? TranscriptConsentUserId { get; init; } = null;

    /// <summary>
    /// THE single gate for transcript capture and upload. A caller asks this rather than
    /// reading the flag and the name separately — two readings of two values is where half
    /// an opt-in goes missing.
    /// </summary>
    public bool SavesTranscriptsFor(string userId) =>
        TranscriptLoggingEnabled &&
        TranscriptConsentUserId is { Length: > 0 } consented &&
        string.Equals(consented, userId, StringComparison.Ordinal);

    /// <summary>Record that this user has chosen, or withdrawn. The only way to make them
    /// agree — write the flag directly and the name lags behind it.</summary>
    public Settings WithTranscriptConsent(bool on, string? userId)
    {
        // Turning on without a non-empty user id turns off, so the flag is never true without a
        // name.
        if (!on || userId is not { Length: > 0 })
            return this with { TranscriptLoggingEnabled = false, TranscriptConsentUserId = null };
        return this with { TranscriptLoggingEnabled = true, TranscriptConsentUserId = userId };
    }

    // How many days a transcript is kept.
    public int TranscriptRetentionDays { get; init; } = 7;

    // FollowWindows ("windows") follows the OS language; anything else is an
    // explicit choice.
    public const string FollowWindows = "windows";
    /// <summary>
    /// Compared against FollowWindows by value; "en" here is an explicit English choice once
    /// Version is 2.
    /// </summary>
    public string UiLanguage { get; init; } = FollowWindows;

    // Whether translation starts itself the moment a call arrives.
    public bool AutoStartOnCall { get; init; } = false;

    // Whether translation stops itself when the call ends.
    public bool AutoStopOnCallEnd { get; init; } = false;

    // Minutes of idle before a running session stops itself.
    public int IdleStopMinutes { get; init; } = IdleStopMinutesDefault;
    /// <summary>
    /// Also the fallback for values below one minute in ClampIdleStopMinutes: 0 or -5 give 10, 45
    /// stays 45, 90 gives 60.
    /// </summary>
    public const int IdleStopMinutesDefault = 10;
    public const int IdleStopMinutesMax = 60;

    /// <summary>
    /// Below one minute falls back to the default; above the maximum is capped.
    /// </summary>
    public static int ClampIdleStopMinutes(int minutes) =>
        minutes >= 1 ? Math.Min(minutes, IdleStopMinutesMax) : IdleStopMinutesDefault;

    public bool TelemetryEnabled { get; init; } = true;
    /// <summary>
    /// Empty means no notice has been recorded as seen.
    /// </summary>
    public string UsageSharingNoticeSeen { get; init; } = "";

    /// <summary>
    /// One shared instance; being immutable, callers change it only through with-copies.
    /// </summary>
    public static Settings Defaults { get; } = new() { Version = CurrentVersion };
}

/// <summary>
/// Migration of older settings files. Numbered from 1 — a file that
/// predates the version field is version 1, not "missing".
/// </summary>
public static class SettingsMigration
{
    /// <summary>
    /// Safe to call on every load: a second call is a no-op. Voice genders are folded
    /// first, then the legacy gain, then the UI-language default.
    /// </summary>
    public static Settings Fold(Settings settings) =>
        FoldDefaultUiLanguage(FoldLegacyOriginalGain(FoldLegacyVoiceGender(settings)));

    /// <summary>
    /// The UI-language default changed from "en" to "windows": a file older than
    /// version 2 that still carries the old default "en" migrates to
    /// follow-windows, and the file is stamped with the current version.
    /// </summary>
    private static Settings FoldDefaultUiLanguage(Settings settings)
    {
        // Files at version 2 or above keep "en" as an explicit choice, so an English pick made
        // after the update survives every later load.
        if (settings.Version >= 2) return settings;
        return settings with
        {
            UiLanguage = settings.UiLanguage == "en" ? Settings.FollowWindows : settings.UiLanguage,
            Version = Settings.CurrentVersion,
        };
    }

    /// <summary>
    /// One value each way, both starting where the last single value was — see
    /// OriginalGainIncoming for why there is no longer one value.
    /// </summary>
    private static Settings FoldLegacyOriginalGain(Settings settings)
    {
        // A gain of zero is still folded, since only null means nothing legacy. The legacy value
        // is cleared, so a later load never folds it again over per-direction gains changed since.
        if (settings.OriginalGain is not { } legacy) return settings;
        return settings with { OriginalGainIncoming = legacy, OriginalGainOutgoing = legacy, OriginalGain = null };
    }

    /// <summary>
    /// VoiceGender used to be ONE setting shared by both voices. Each now has its own, and
    /// older files were written with the old name — defaulting the new ones as if they
    /// were fresh would reset the chosen voices on this update.
    ///
    /// A file that already has a new name is left alone, so this can only ever fill a gap.
    /// </summary>
    private static Settings FoldLegacyVoiceGender(Settings settings)
    {
        var legacy = settings.VoiceGender;
        // Any other legacy value, including null or a differently cased "Male", leaves both new
        // genders untouched.
        if (legacy is not ("male" or "female")) return settings;
        return settings with
        {
            IncomingVoiceGender = settings.IncomingVoiceGender ?? settings.VoiceGender,
            AgentVoiceGender = settings.AgentVoiceGender ?? settings.VoiceGender,
        };
    }
}
