using System.Text.Json;
using Zenralix.Api;
using Zenralix.App.Localization;
using Zenralix.Core;

namespace Zenralix.App.Services;

/// <summary>
/// <c>settings.json</c> in <c>%LOCALAPPDATA%\Zenralix</c>. Loading folds older files forward and
/// validates; a file that cannot be read is set aside as <c>settings.unreadable.json</c>, so the
/// next save does not overwrite what the user had, and the defaults are used. Saving writes
/// <c>settings.json.tmp</c> and renames it over the file, so a crash mid-write leaves the old file
/// whole.
/// </summary>
public sealed class SettingsFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public SettingsFile(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenralix", "settings.json");
    }

    /// <summary>The day counts a transcript can be kept for; the default, 7, among them.</summary>
    public static IReadOnlyList<int> RetentionChoices { get; } = [7, 14, 30, 90];

    public string Path { get; }

    /// <summary>Why the last load fell back to the defaults; null when it read the file or found
    /// none.</summary>
    public string? LastLoadError { get; private set; }

    public Settings Load()
    {
        LastLoadError = null;
        if (!File.Exists(Path))
        {
            return Validate(Settings.Defaults);
        }

        try
        {
            var read = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path), Json)
                ?? throw new JsonException("The file holds null.");
            return Validate(SettingsMigration.Fold(read));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            LastLoadError = ex.Message;
            SetAside();
            return Validate(Settings.Defaults);
        }
    }

    public void Save(Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        string temporary = Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Json));
        File.Move(temporary, Path, overwrite: true);
    }

    /// <summary>
    /// Brings every value into the range the app can act on: gains 0–1, the idle stop clamped, the
    /// retention snapped to the nearest offered choice, a UI language the UI has, known voices,
    /// and a service address the client is allowed to call.
    /// </summary>
    public static Settings Validate(Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings with
        {
            TranslationGain = Math.Clamp(settings.TranslationGain, 0, 1),
            OriginalGainIncoming = Math.Clamp(settings.OriginalGainIncoming, 0, 1),
            OriginalGainOutgoing = Math.Clamp(settings.OriginalGainOutgoing, 0, 1),
            IdleStopMinutes = Settings.ClampIdleStopMinutes(settings.IdleStopMinutes),
            TranscriptRetentionDays = RetentionChoices.MinBy(d => Math.Abs(d - settings.TranscriptRetentionDays)),
            UiLanguage = settings.UiLanguage == Settings.FollowWindows || CallLanguages.UiCodes.Contains(settings.UiLanguage)
                ? settings.UiLanguage
                : Settings.FollowWindows,
            IncomingVoiceGender = VoiceCatalog.IsKnown(settings.IncomingVoiceGender) ? settings.IncomingVoiceGender : null,
            AgentVoiceGender = VoiceCatalog.IsKnown(settings.AgentVoiceGender) ? settings.AgentVoiceGender : null,
            MiddlewareBaseUrl = Allowed(settings.MiddlewareBaseUrl)
                ? settings.MiddlewareBaseUrl
                : Settings.Defaults.MiddlewareBaseUrl,
        };
    }

    private static bool Allowed(string url)
    {
        try
        {
            AllowedHost.AssertAllowedBase(url, "middleware");
            return true;
        }
        catch (MiddlewareException)
        {
            return false;
        }
    }

    private void SetAside()
    {
        try
        {
            File.Move(Path, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "settings.unreadable.json"),
                overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left where it is; the defaults still apply for this run.
        }
    }
}
