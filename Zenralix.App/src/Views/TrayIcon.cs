using System.Drawing;
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;

namespace Zenralix.App.Views;

/// <summary>
/// The notification-area icon (WinUI has none of its own): its menu opens the window, the compact
/// controls, the transcript, or quits, and its tooltip carries the session's status. The icon's art
/// is missing, so it shows a placeholder, one plain opaque square, whatever the tone.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Action<Exception> onFault;
    private readonly DispatcherQueue dispatcher;
    private readonly TrayIconWithContextMenu icon;
    private readonly IntPtr placeholder;

    public TrayIcon(Action<Exception> onFault)
    {
        ArgumentNullException.ThrowIfNull(onFault);
        this.onFault = onFault;
        // The icon runs its own message thread; its requests are handed back to this (UI) thread.
        dispatcher = DispatcherQueue.GetForCurrentThread();
        using (Bitmap square = new(16, 16))
        {
            using (Graphics fill = Graphics.FromImage(square))
            {
                fill.Clear(Color.FromArgb(0x00, 0x5F, 0xB8));
            }
            placeholder = square.GetHicon();
        }

        icon = new TrayIconWithContextMenu("Zenralix.Desktop")
        {
            Icon = placeholder,
            ToolTip = "Zenralix",
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    Item("TrayOpen", () => OpenRequested),
                    Item("TrayControls", () => ControlsRequested),
                    Item("TrayTranscript", () => TranscriptRequested),
                    new PopupMenuSeparator(),
                    Item("TrayQuit", () => QuitRequested),
                },
            },
        };
        icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
            {
                Raise(() => OpenRequested);
            }
        };
    }

    public event Action? OpenRequested;
    public event Action? ControlsRequested;
    public event Action? TranscriptRequested;
    public event Action? QuitRequested;

    public void Show() => icon.Create();

    /// <summary>Puts the session's status in the tooltip. The tone would pick the icon's art, which
    /// is one placeholder for every tone.</summary>
    public void SetState(StatusTone tone, string text) => icon.UpdateToolTip($"Zenralix: {text}");

    public void Dispose()
    {
        icon.Dispose();
        DestroyIcon(placeholder);
    }

    private PopupMenuItem Item(string key, Func<Action?> handler) => new(Loc.T(key), (_, _) => Raise(handler));

    /// <summary>Runs the request on the UI thread; a fault in it goes to the app's report.</summary>
    private void Raise(Func<Action?> handler) => dispatcher.TryEnqueue(() =>
    {
        try
        {
            handler()?.Invoke();
        }
        catch (Exception ex)
        {
            onFault(ex);
        }
    });

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
