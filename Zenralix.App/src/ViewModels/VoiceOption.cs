using Zenralix.App.Localization;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>A synthesized-voice choice for a combo box: the code the backend expects and the translated label
/// shown next to it.</summary>
public sealed record VoiceOption(string Code, string Label)
{
    /// <summary>
    /// Combo boxes show an item through ToString, so the translated label is what appears.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>The options a voice dropdown offers, in a stable order.</summary>
    /// <param name="acceptsSpeakerMatch">Whether the list includes the "match" voice.</param>
    public static IReadOnlyList<VoiceOption> All(bool acceptsSpeakerMatch = false) =>
        [.. VoiceCatalog.Codes(acceptsSpeakerMatch).Select(c => new VoiceOption(c, LabelFor(c)))];

    /// <summary>
    /// A code without its own wording falls back to the code itself, so a new voice still shows up
    /// instead of a blank entry.
    /// </summary>
    private static string LabelFor(string code) => code switch
    {
        "female" => Loc.T("OptFemale"),
        "male" => Loc.T("OptMale"),
        "match" => Loc.T("OptVoiceMatch"),
        _ => code,
    };
}
