using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>
/// The call page: the controls an agent works during a call, the languages and voices, and every
/// notice the session model raises. The compact controls window shows the same controls.
/// </summary>
internal static class SessionPage
{
    public static ScrollViewer Build(SessionViewModel session) => Page(session,
        Controls(),
        Text("HoldDescription"),
        Text("SecurePauseDescription"),
        Text("ErrorText").ShownBy("HasError"),
        Text("RefusalText").ShownBy("HasRefusal"),
        Text("CallerFallbackText").ShownBy("ShowCallerFallback"),
        Rows(session.OutputNotices, notice => Text("Text", "Tone", notice)),
        Text("RotationText").ShownBy("HasRotation"),
        Text("ProviderText").ShownBy("HasProvider"),
        Text("MinutesText", "MinutesTone").ShownBy("HasMinutes"),
        Heading("ViewLanguages"),
        Choice("AgentLanguages", "AgentLanguage", "ViewAgentLanguage"),
        Choice("CustomerLanguages", "CustomerLanguage", "ViewCustomerLanguage"),
        Text("DetectedLanguageText").ShownBy("HasDetectedLanguage"),
        Choice("Voices", "IncomingVoice", "ViewIncomingVoice").EnabledBy("IsVoiceSelectable"),
        Choice("Voices", "AgentVoice", "ViewAgentVoice").EnabledBy("IsVoiceSelectable"),
        Heading("ViewTerminology"),
        Text("TerminologyText"),
        Text("TerminologySummary"),
        new HyperlinkButton { Content = Loc.T("ViewPortal") }.Bind(HyperlinkButton.NavigateUriProperty, "PortalUri"));

    /// <summary>
    /// Status, power, start and stop, hold, secure pause, the idle warning, caller audio and the
    /// meters, bound to whichever SessionViewModel is the DataContext around them.
    /// </summary>
    public static StackPanel Controls()
    {
        TextBlock status = Text("StatusText", "StatusTone");
        status.FontSize = 18;
        // A screen reader names the indicator by the model's own announcement of it.
        status.Bind(AutomationProperties.NameProperty, "StatusAnnouncement");
        return Stack(
            status,
            Text("PowerText"),
            Row(Button("PowerCommand", textPath: "PowerButtonText"),
                Button("StartCommand", "BtnStartTranslation"),
                Button("StopCommand", "BtnStopTranslation")),
            Row(Button("HoldCommand", textPath: "HoldButtonText"),
                Button("SecurePauseCommand", textPath: "SecurePauseButtonText")
                    .Bind(ToolTipService.ToolTipProperty, "SecurePauseButtonTitle")),
            Stack(Text("IdleWarningText"), Button("KeepTranslatingCommand", "ViewKeepTranslating"))
                .ShownBy("ShowIdleWarning"),
            Text("CallerAudioText", "CallerAudioTone").ShownBy("ShowCallerAudio"),
            Meter("IncomingLevel", "ViewIncomingLevel"),
            Meter("OutgoingLevel", "ViewOutgoingLevel"));
    }
}
