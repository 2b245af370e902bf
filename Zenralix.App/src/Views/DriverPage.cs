/*
 * Builds the driver tab as one scrolling column bound to a DriverViewModel, where almost every
 * block hides on a flag of that model. Each removal takes two stages. First a button shows by
 * ShowRemoveButton or ShowRemoveDataButton. Then a block with the warning and the Remove and
 * Cancel buttons shows by ShowRemoveConfirm or ShowRemoveDataConfirm. The view only binds these
 * flags, so which stage is visible is left to the model.
 */
using Microsoft.UI.Xaml.Controls;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>
/// The audio driver: its state and endpoints, install or update, the routing check, and the two
/// removals, each behind the confirmation its model keeps.
/// </summary>
internal static class DriverPage
{
    /// <summary>
    /// The progress ring is always active, so it spins only while IsWorking shows its row.
    /// AfterRemovalDetail has its own flag inside a block with its own flag, so it shows only when
    /// both are true. The Install button takes its label from InstallButtonText, not the string
    /// table.
    /// </summary>
    public static ScrollViewer Build(DriverViewModel driver) => Page(driver,
        Text("StatusText", "StatusTone"),
        Stack(Text("SetupHeadline"), Text("SetupBody")).ShownBy("ShowSetupBanner"),
        Text("RebootHintText").ShownBy("ShowRebootHint"),
        Text("VersionsText").ShownBy("HasVersions"),
        Rows(driver.Endpoints, endpoint => Text("Text", "Tone", endpoint)),
        Button("RefreshCommand", "ViewRefresh"),
        Stack(Button("InstallCommand", textPath: "InstallButtonText"), Text("ElevationNoticeText")).ShownBy("ShowInstall"),
        Text("NotBundledText").ShownBy("ShowNotBundled"),
        Row(new ProgressRing { IsActive = true, Width = 20, Height = 20 }, Text("WorkingText")).ShownBy("IsWorking"),
        Text("ResultText", "ResultTone").ShownBy("HasResult"),
        Text("DetailText").ShownBy("HasDetail"),
        Stack(Text("AfterRemovalText"), Text("AfterRemovalDetail").ShownBy("HasAfterRemovalDetail")).ShownBy("ShowAfterRemoval"),
        Heading("ViewRouting"),
        Text("SpeakerStepText"),
        Text("MicStepText"),
        Text("InternalNoteText"),
        Button("VerifyRoutingCommand", "ViewVerifyRouting"),
        Heading("ViewRemoval"),
        Button("ConfirmRemoveCommand", "ViewRemoveDevices").ShownBy("ShowRemoveButton"),
        Stack(Text("RemoveWarningText"),
              Text("SharedDeviceNoticeText"),
              Text("RestoreText").ShownBy("HasRestoreText"),
              Row(Button("RemoveCommand", "ViewRemove"), Button("CancelRemoveCommand", "ViewCancel")))
            .ShownBy("ShowRemoveConfirm"),
        Button("ConfirmRemoveDataCommand", "ViewRemoveAppData").ShownBy("ShowRemoveDataButton"),
        Stack(Text("RemoveDataWarningText"),
              Text("RemoveDataAgentsText").ShownBy("HasRemoveDataAgents"),
              Row(Button("RemoveDataCommand", "ViewRemove"), Button("CancelRemoveDataCommand", "ViewCancel")))
            .ShownBy("ShowRemoveDataConfirm"),
        Text("RemoveAppNoteText"));
}
