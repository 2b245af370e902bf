/*
 * Shows that SettingsMigration.Fold brings a file without a version up to the current version and
 * leaves current files and defaults unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenralix.Core;

namespace Zenralix.Tests.Core;

public sealed class SettingsMigrationTests
{
    /// <summary>
    /// Web defaults give camelCase names, and nulls are left out, which is why the saved text can
    /// be searched for plain property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static Settings Load(string json) =>
        SettingsMigration.Fold(JsonSerializer.Deserialize<Settings>(json, Json)!);

    [Fact]
    public void A_file_from_before_the_version_field_is_folded_to_the_current_version()
    {
        // The legacy shared originalGain fans out to both per-direction gains, voiceGender becomes
        // the incoming voice gender, and the unknown extra field is carried through to the next
        // save.
        var settings = Load("""{"uiLanguage":"en","originalGain":0.4,"voiceGender":"male","agentVoiceGender":"female","extra":1}""");

        Assert.Equal(Settings.CurrentVersion, settings.Version);
        // An uiLanguage of en in a file without a version becomes FollowWindows, unlike the
        // versioned file in the next test.
        Assert.Equal(Settings.FollowWindows, settings.UiLanguage);
        Assert.Equal(0.4, settings.OriginalGainIncoming);
        Assert.Equal(0.4, settings.OriginalGainOutgoing);
        Assert.Equal("male", settings.IncomingVoiceGender);
        Assert.Equal("female", settings.AgentVoiceGender);

        // Saved and loaded again, the legacy gain is gone and a later gain change stands.
        var saved = JsonSerializer.Serialize(settings with { OriginalGainIncoming = 0.9 }, Json);
        // The closing quote in the search makes it match only the legacy key, not
        // originalGainIncoming or originalGainOutgoing.
        Assert.DoesNotContain("originalGain\"", saved);
        Assert.Contains("\"extra\":1", saved);
        var reloaded = Load(saved);
        Assert.Equal(0.9, reloaded.OriginalGainIncoming);
        Assert.Equal(Settings.CurrentVersion, reloaded.Version);
    }

    [Fact]
    public void A_current_file_keeps_an_explicit_english_choice_and_defaults_are_current()
    {
        Assert.Equal("en", Load("""{"version":2,"uiLanguage":"en"}""").UiLanguage);
        Assert.Equal(Settings.CurrentVersion, Settings.Defaults.Version);
        // Folding settings that are already current leaves them equal to the input.
        Assert.Equal(Settings.Defaults, SettingsMigration.Fold(Settings.Defaults));
    }
}
