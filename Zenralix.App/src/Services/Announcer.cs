using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Zenralix.App.Services;

/// <summary>
/// Announces a change of the deck's state to whatever screen reader the customer uses.
///
/// The announcement is raised against the automation peer of the newest registered element that
/// is still in a live tree, rather than against a fixed surface.
/// </summary>
public sealed class Announcer
{
    readonly List<WeakReference<UIElement>> sources = [];

    /// <summary>
    /// Registers an element worth announcing from. The newest registration comes first, so a
    /// dialog's own root is preferred over the main window while it is open.
    /// </summary>
    public void Attach(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Drops collected elements and any earlier registration of this one, so an element appears
        // at most once.
        sources.RemoveAll(w => !w.TryGetTarget(out var e) || ReferenceEquals(e, element));
        // Weak references leave closed windows collectable; they are pruned here and in Announce.
        sources.Insert(0, new WeakReference<UIElement>(element));
    }

    public void Announce(string text, bool assertive, string activityId)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The newest surface that is actually in a tree; the rest drop silently.
        UIElement? source = null;
        for (var i = 0; i < sources.Count;)
        {
            // A collected element is pruned. One without a XamlRoot is out of a live tree for now
            // and cannot be heard, so it is kept for when it is shown and the next is tried.
            if (!sources[i].TryGetTarget(out var e))
            {
                sources.RemoveAt(i);
                continue;
            }
            if (e.XamlRoot is null)
            {
                i++;
                continue;
            }

            source = e;
            break;
        }

        if (source is null)
        {
            return;
        }

        // The peer belongs to the element that raises it — its own container window as listener.
        var peer = FrameworkElementAutomationPeer.FromElement(source)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(source);

        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.Other,
            assertive
                ? AutomationNotificationProcessing.ImportantAll
                : AutomationNotificationProcessing.CurrentThenMostRecent,
            text,
            activityId);
    }
}
