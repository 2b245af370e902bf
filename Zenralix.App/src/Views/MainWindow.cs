using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Zenralix.App.Converters;
using Zenralix.App.Localization;
using Zenralix.App.ViewModels;
using static Zenralix.App.Views.ViewKit;

namespace Zenralix.App.Views;

/// <summary>
/// The main window: the title and descriptor, the error banner, and one tab per view model. While
/// <see cref="CloseToTray"/> is set, a user's close only hides it, so the tray icon brings it back
/// with the line still up; the shell is told whenever it leaves or returns to the screen.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly ShellViewModel shell;

    public MainWindow(ShellViewModel shell)
    {
        ArgumentNullException.ThrowIfNull(shell);
        this.shell = shell;
        Title = "Zenralix";

        TabView tabs = new() { IsAddTabButtonVisible = false };
        tabs.TabItems.Add(Tab("TabSession", SessionPage.Build(shell.Session)));
        tabs.TabItems.Add(Tab("TabAccount", AccountPage.Build(shell.Account)));
        tabs.TabItems.Add(Tab("TabDevices", DevicesPage.Build(shell.Devices)));
        tabs.TabItems.Add(Tab("TabDriver", DriverPage.Build(shell.Driver)));
        tabs.TabItems.Add(Tab("TabSettings", SettingsPage.Build(shell.SettingsView, shell.Update)));
        tabs.TabItems.Add(Tab("TabDoctor", DoctorPage.Build(shell.Diagnostics)));
        tabs.TabItems.Add(Tab("TabTranscript", TranscriptPage.Build(shell.Transcript)));

        Border banner = new Border
        {
            Padding = new Thickness(12),
            Background = (Brush)new ToneToBrush().Convert(StatusTone.Error, typeof(Brush), "fill", string.Empty),
            Child = Stack(Text("LastError"), Button("ClearErrorCommand", "ViewDismiss")),
        }.ShownBy("HasLastError");

        Grid root = new() { DataContext = shell };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        StackPanel header = Stack(
            new TextBlock { Text = "Zenralix", FontSize = 22, FontWeight = FontWeights.SemiBold },
            Text("Descriptor"));
        header.Padding = new Thickness(16, 12, 16, 0);
        Grid.SetRow(banner, 1);
        Grid.SetRow(tabs, 2);
        root.Children.Add(header);
        root.Children.Add(banner);
        root.Children.Add(tabs);
        Content = root;

        shell.Announcer.Attach(root);
        AppWindow.Closing += OnClosing;
        AppWindow.Changed += OnChanged;
    }

    /// <summary>While true, a user's close hides the window instead of closing it. Cleared when
    /// there is no tray icon to come back through, and before the app's own quit closes it.</summary>
    public bool CloseToTray { get; set; } = true;

    private static TabViewItem Tab(string key, UIElement page) =>
        new() { Header = Loc.T(key), Content = page, IsClosable = false };

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (CloseToTray)
        {
            args.Cancel = true;
            sender.Hide();
        }
    }

    /// <summary>Hidden or minimised, the window is off screen and the shell stops its ticks.</summary>
    private void OnChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (args.DidVisibilityChange || args.DidPresenterChange)
        {
            shell.SetOnScreen(sender.IsVisible
                && sender.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized });
        }
    }
}
