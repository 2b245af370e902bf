namespace Zenralix.App.Localization;

/// <summary>The languages the pickers offer, as base language codes.</summary>
public static class CallLanguages
{
    /// <summary>Languages a caller or an agent can speak: common ones, including every language
    /// the caller notice has a recording in (de, fr, it, en).</summary>
    public static IReadOnlyList<string> Codes { get; } =
        ["ar", "de", "en", "es", "fr", "hi", "it", "ja", "ko", "nl", "pl", "pt", "ru", "sv", "tr", "uk", "vi", "zh"];

    /// <summary>Languages the UI itself is written in.</summary>
    public static IReadOnlyList<string> UiCodes { get; } = ["en"];
}
