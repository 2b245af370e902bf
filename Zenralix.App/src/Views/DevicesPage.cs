/*
 * Builds the devices tab as a scrolling column bound to a DevicesViewModel, with each picker
 * hidden while its list flag is false.
 */
using Microsoft.UI.Xaml.Controls;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>The agent's own microphone and headset, and what the device watcher has to say.</summary>
internal static class DevicesPage
{
    /// <summary>
    /// Substitutions is handed to Rows as a collection rather than bound by path, so its wrapping
    /// lines follow the list only while the page is loaded.
    /// </summary>
    public static ScrollViewer Build(DevicesViewModel devices) => Page(devices,
        Choice("Microphones", "Microphone", "ViewMicrophone").ShownBy("HasMicrophones"),
        Choice("Headsets", "Headset", "ViewHeadset").ShownBy("HasHeadsets"),
        Button("RefreshCommand", "ViewRefresh"),
        Rows(devices.Substitutions, line => new TextBlock { Text = line, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap }),
        Text("AecText", "AecTone"),
        Stack(Text("RemoteSessionTitle"), Text("RemoteSessionBody")).ShownBy("ShowRemoteSessionNotice"));
}
