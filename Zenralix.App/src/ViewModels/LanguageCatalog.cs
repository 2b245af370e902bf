using Zenralix.App.Localization;

namespace Zenralix.App.ViewModels;

/// <summary>Which languages each of the app's dropdowns offers. The names are translated, so they are resolved
/// here, at the moment the panel's state is created, against the language the user has selected for the UI.</summary>
public static class LanguageCatalog
{
    /// <summary>The languages the app can display, from <see cref="CallLanguages.UiCodes"/>.</summary>
    public static IReadOnlyList<LanguageOption> Ui() =>
        [.. CallLanguages.UiCodes.Select(c => new LanguageOption(c, Loc.LanguageName(c)))];

    /// <summary>A language the remote party can speak (<see cref="CallLanguages.Codes"/>), sorted by its rendered
    /// name (via <see cref="Loc.LanguageName"/>) in the current UI language, ignoring case.
    ///
    /// The culture is <em>passed explicitly</em> rather than taken from .NET's thread-local default.</summary>
    public static IReadOnlyList<LanguageOption> Agent()
    {
        // The culture is read once up front, so every comparison in the sort uses the same UI
        // language.
        var culture = Loc.Culture;
        // The list is rebuilt on each call, so the labels and their order follow the UI language
        // current at that moment.
        return
        [
            .. CallLanguages.Codes
                .Select(c => new LanguageOption(c, Loc.LanguageName(c)))
                .OrderBy(o => o.Label, StringComparer.Create(culture, ignoreCase: true))
        ];
    }

    /// <summary>The catch-all entry a customer dropdown gets ahead of the real languages: a null code meaning
    /// "detect the language".</summary>
    public static IReadOnlyList<LanguageOption> Customer() =>
        [new LanguageOption(null, Loc.T("OptAutoDetect")), .. Agent()];
}
