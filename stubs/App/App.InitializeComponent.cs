// Stand-in, off Windows only: the one member the WinUI XAML compiler generates from src/App.xaml
// on Windows. The XAML compiler cannot run here, so Zenralix.App.csproj compiles this file in its
// place; it loads the same App.xaml at run time, as the generated member does.
namespace Zenralix.App;

public partial class App
{
    private bool contentLoaded;

    /// <summary>Loads App.xaml (its resources) into this application once.</summary>
    private void InitializeComponent()
    {
        if (contentLoaded)
        {
            return;
        }

        contentLoaded = true;
        Microsoft.UI.Xaml.Application.LoadComponent(this, new Uri("ms-appx:///src/App.xaml"));
    }
}
