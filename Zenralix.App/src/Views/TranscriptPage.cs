using Microsoft.UI.Xaml.Controls;
using Zenralix.App.Converters;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>
/// The live transcript: one block per line, the speaker's heading inked by direction and the text
/// by whether it is final. The main window's tab and the transcript window both show it.
/// </summary>
internal static class TranscriptPage
{
    private static readonly FinalToBrush Final = new();
    private static readonly DirectionToBrush Speaker = new();

    public static ScrollViewer Build(TranscriptViewModel transcript) => Page(transcript,
        Clear(transcript),
        new TextBlock { Text = Loc.T("ViewTranscriptEmpty") }.ShownBy("ShowsEmptyState"),
        new TextBlock { Text = Loc.T("ViewTranscriptHidden") }.ShownBy("IsHidden"),
        Rows(transcript.Lines, Line).ShownBy("ShowsLines"));

    /// <summary>Clears the view of the lines so far; the model skips them in later snapshots.</summary>
    private static Button Clear(TranscriptViewModel transcript)
    {
        Button clear = new() { Content = Loc.T("ViewClear") };
        clear.Click += (_, _) => transcript.Clear();
        return clear.ShownBy("ShowsLines");
    }

    private static StackPanel Line(TranscriptLine line) => Stack(
        Text("Heading", source: line).Bind(TextBlock.ForegroundProperty, "Direction", converter: Speaker, source: line),
        Text("PrimaryText", source: line).Bind(TextBlock.ForegroundProperty, "IsFinal", converter: Final, source: line),
        Text("PrimaryMeta", source: line),
        Text("SecondaryText", source: line).ShownBy("HasSecondary", source: line),
        Text("SecondaryMeta", source: line).ShownBy("HasSecondary", source: line));
}
