namespace Zenralix.App.ViewModels;

/// <summary>A language choice offered by one of the app's dropdowns. The <see cref="Code"/> is what the backend
/// expects (null for customer auto-detect); the <see cref="Label"/> is what is shown, already in the current UI
/// language. Both are produced by <see cref="LanguageCatalog"/> at the moment a panel is created.</summary>
public sealed record LanguageOption(string? Code, string Label)
{
    /// <summary>
    /// Combo boxes render an item through ToString, so returning Label makes the dropdown show the
    /// translated name.
    /// </summary>
    public override string ToString() => Label;
}
