using System.Globalization;
using System.Text.Json;
using Zenralix.Core;

namespace Zenralix.App.Localization;

/// <summary>
/// The app's words, looked up by key in the one string table embedded in this assembly
/// (<c>Strings.json</c>), so view models need no UI framework to be worded. The UI is in English;
/// the table is English, and a key missing from it shows as the key itself rather than throwing.
/// </summary>
/// <remarks>
/// A few keys are read both through <see cref="T"/> and through <see cref="Format"/>, depending on
/// whether the caller has the value to fill in. Their entry holds two forms, <c>plain|with {0}</c>:
/// <see cref="T"/> gives the first, <see cref="Format"/> the last, so no raw <c>{0}</c> is shown.
/// </remarks>
public static class Loc
{
    private const string English = "en";

    private static readonly Dictionary<string, string> Table = ReadTable();

    /// <summary>The culture numbers and dates are written in, and names sorted by.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(English);

    /// <summary>The Windows language the "windows" UI setting resolves to; null until
    /// <see cref="UseLanguage"/> has run.</summary>
    public static string? WindowsLanguage { get; private set; }

    /// <summary>
    /// Chooses the UI language at launch: <see cref="Settings.FollowWindows"/> takes the first
    /// Windows preference whose language the UI is translated into, anything else must be one of
    /// <see cref="CallLanguages.UiCodes"/>; English otherwise.
    /// </summary>
    public static void UseLanguage(string uiSetting, IReadOnlyList<string> windowsPreferred)
    {
        ArgumentNullException.ThrowIfNull(windowsPreferred);
        WindowsLanguage = windowsPreferred.FirstOrDefault(Translated) ?? English;
        string chosen = uiSetting == Settings.FollowWindows ? WindowsLanguage
            : Translated(uiSetting) ? uiSetting : English;
        Culture = CultureInfo.GetCultureInfo(chosen);
    }

    public static string T(string key) => Text(key).Split('|')[0];

    /// <summary>The key's words with <paramref name="args"/> filled in, written in
    /// <see cref="Culture"/>.</summary>
    public static string Format(string key, params object?[] args)
    {
        if (args.Length == 0)
        {
            return T(key);
        }

        string template = Text(key).Split('|')[^1];
        try
        {
            return string.Format(Culture, template, args);
        }
        catch (FormatException)
        {
            // A table entry that asks for more values than its caller has: its words, unfilled.
            return template;
        }
    }

    /// <summary>A language's name, by its code or its base language; an unknown code shows as
    /// itself.</summary>
    public static string LanguageName(string code) =>
        Table.TryGetValue("Language." + (LanguageTags.Base(code) ?? code), out string? name) ? name : code;

    private static bool Translated(string? tag) =>
        LanguageTags.Base(tag) is { } language && CallLanguages.UiCodes.Contains(language);

    private static string Text(string key) => Table.TryGetValue(key, out string? text) ? text : key;

    private static Dictionary<string, string> ReadTable()
    {
        using Stream stream = typeof(Loc).Assembly.GetManifestResourceStream("Zenralix.App.Strings.json")
            ?? throw new InvalidOperationException("The string table is not embedded in the app.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
