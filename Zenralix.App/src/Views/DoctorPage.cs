/*
 * Builds the doctor tab as one scrolling column bound to a DiagnosticsViewModel: the check
 * results, a dismissible audio notice, then two lists of label-and-value rows.
 */
using Microsoft.UI.Xaml.Controls;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>The doctor's checks and report, the audio notice, and the live diagnostic rows.</summary>
internal static class DoctorPage
{
    /// <summary>
    /// The "not" parameter shows NotRunText only while HasChecks is false. Each check's texts bind
    /// to the check itself as source, not to the page's model.
    /// </summary>
    public static ScrollViewer Build(DiagnosticsViewModel doctor) => Page(doctor,
        Text("PreconditionText", "PreconditionTone"),
        Text("QuotaNoticeText"),
        Row(Button("RunCommand", "ViewRunChecks"), Button("CopyCommand", "ViewCopyReport")),
        Text("StatusText"),
        Text("NotRunText").ShownBy("HasChecks", "not"),
        Rows(doctor.Checks, check => Stack(
            Row(Text("Verdict", "Tone", check), Text("Title", source: check)),
            Text("Detail", source: check))),
        Stack(Text("AudioNotice"), Text("NoticeScopeText"), Button("DismissNoticeCommand", "ViewDismiss"))
            .ShownBy("HasAudioNotice"),
        Heading("ViewAudioRows"),
        Rows(doctor.AudioRows, Line),
        Heading("ViewDiagnostics"),
        Rows(doctor.Rows, Line));

    /// <summary>
    /// Both diagnostic lists use this row, with the value coloured by the row's own Tone.
    /// </summary>
    private static StackPanel Line(DiagnosticRow row) =>
        Row(Text("Label", source: row), Text("Value", "Tone", row));
}
