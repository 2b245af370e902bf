/*
 * Builds the settings tab, which serves two view models. The page's DataContext is the
 * SettingsViewModel, while the updates block at the end carries its own DataContext of
 * UpdateViewModel. Toggles, sliders and pickers bind two-way, so a change writes straight into the
 * settings model. The transcript-saving and usage-data toggles are enabled only while their model
 * flags allow a choice.
 */
using Microsoft.UI.Xaml.Controls;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>Interface language, audio mix, transcripts, usage data, and the updates section.</summary>
internal static class SettingsPage
{
    public static ScrollViewer Build(SettingsViewModel settings, UpdateViewModel update)
    {
        // These paths name the update model's own properties, such as StatusText, ShowInstall and
        // DetailText. They resolve against that model once the block's DataContext is set.
        StackPanel updates = Stack(
            Heading("ViewUpdates"),
            Text("CurrentVersionText"),
            Text("ManagedNoticeText").ShownBy("ShowManagedNotice"),
            Row(Button("CheckCommand", "ViewCheckUpdates").ShownBy("ShowCheck"),
                Button("InstallCommand", "ViewInstallUpdate").ShownBy("ShowInstall")),
            Text("StatusText", "StatusTone").ShownBy("HasStatus"),
            Text("DetailText").ShownBy("HasDetail"));
        // This overrides the DataContext inherited from the page, for this block and everything
        // inside it.
        updates.DataContext = update;
        // This binding has no explicit source, so ShowSection is read from the update model too,
        // and the whole section hides with it.
        updates.ShownBy("ShowSection");

        // Each Percent slider spans 0 to 100 in steps of 1. Any narrower range is left to the
        // settings model.
        return Page(settings,
            Heading("ViewLanguage"),
            Choice("UiLanguages", "UiLanguage", "ViewUiLanguage"),
            Text("LanguageRestartNote"),
            Heading("ViewAudio"),
            Percent("TranslationGainPercent", "ViewTranslationGain"),
            Percent("OriginalGainIncomingPercent", "ViewOriginalGainIncoming"),
            Percent("OriginalGainOutgoingPercent", "ViewOriginalGainOutgoing"),
            Text("SoftenNote"),
            Toggle("BargeInEnabled", "ViewBargeIn"),
            Toggle("OutboundBargeInEnabled", "ViewOutboundBargeIn"),
            Toggle("CallerNoticeEnabled", "ViewCallerNotice"),
            Heading("ViewTranscripts"),
            Toggle("TranscriptLoggingEnabled", "ViewSaveTranscripts", "CanChooseTranscriptSaving"),
            Text("TranscriptPolicyNote").ShownBy("HasTranscriptPolicyNote"),
            Text("TranscriptStoredText"),
            Text("TranscriptWhereText"),
            Text("TranscriptRetentionText"),
            Choice("RetentionOptions", "TranscriptRetention", "ViewRetention"),
            Text("TranscriptError").ShownBy("HasTranscriptError"),
            Button("OpenTranscriptFolderCommand", "ViewOpenFolder"),
            Heading("ViewUsageData"),
            Toggle("TelemetryEnabled", "ViewUsageDataToggle", "CanChangeTelemetry"),
            Text("TelemetryManagedText").ShownBy("ShowTelemetryManaged"),
            Text("TelemetryLocalText"),
            Stack(Text("UsageSharingNoticeText"), Button("AcknowledgeUsageSharingCommand", "ViewAcknowledge"))
                .ShownBy("ShowUsageSharingNotice"),
            Text("TelemetryCollectedText"),
            Text("TelemetryNeverText"),
            Text("TelemetryWhereText"),
            Text("TelemetryIdText"),
            Text("TelemetryError").ShownBy("HasTelemetryError"),
            Row(Button("OpenUsageDataFolderCommand", "ViewOpenFolder"), Button("ResetUsageDataIdCommand", "ViewResetUsageId")),
            updates);
    }
}
