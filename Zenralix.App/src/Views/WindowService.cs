using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;

namespace Zenralix.App.Views;

/// <summary>
/// The windows the tray opens: the main window brought back, one compact controls window over the
/// session model and one transcript window over the transcript model. A second request brings the
/// open one forward rather than opening another.
/// </summary>
public static class WindowService
{
    private static Window? controls;
    private static Window? transcript;

    /// <summary>Shows the main window again, un-minimised and in front.</summary>
    public static void Restore(MainWindow window)
    {
        window.AppWindow.Show();
        if (window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
        {
            presenter.Restore();
        }

        window.Activate();
    }

    public static void ShowControls(ShellViewModel shell)
    {
        if (controls is null)
        {
            FrameworkElement content = ViewKit.Page(shell.Session, SessionPage.Controls());
            // While it is open, announcements come from the window the agent is looking at.
            shell.Announcer.Attach(content);
            controls = Open(Loc.T("ViewControlsTitle"), content, 380, 460, () => controls = null);
        }

        controls.Activate();
    }

    public static void ShowTranscript(ShellViewModel shell)
    {
        transcript ??= Open(Loc.T("TabTranscript"), TranscriptPage.Build(shell.Transcript), 520, 640, () => transcript = null);
        transcript.Activate();
    }

    /// <summary>Closes the secondary windows; the main window closes itself.</summary>
    public static void CloseAll()
    {
        controls?.Close();
        transcript?.Close();
    }

    private static Window Open(string title, FrameworkElement content, int width, int height, Action closed)
    {
        Window window = new() { Title = title, Content = content };
        window.AppWindow.Resize(new SizeInt32(width, height));
        window.Closed += (_, _) => closed();
        return window;
    }
}
