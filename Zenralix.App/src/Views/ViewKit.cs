using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Zenralix.App.Converters;
using Zenralix.App.Localization;

namespace Zenralix.App.Views;

/// <summary>
/// The builders every code-built page uses. Each control is bound by property name to the page's
/// view model (the DataContext of the page, or an explicit source for a list row), so a page reads
/// as the list of what it shows, and the view models stay the only place that decides.
/// </summary>
internal static class ViewKit
{
    private static readonly BoolToVisibility Visible = new();
    private static readonly ToneToBrush Tone = new();

    public static T Bind<T>(this T element, DependencyProperty property, string path,
        BindingMode mode = BindingMode.OneWay, IValueConverter? converter = null, object? source = null,
        string? parameter = null)
        where T : FrameworkElement
    {
        Binding binding = new()
        {
            Path = new PropertyPath(path), Mode = mode, Converter = converter, ConverterParameter = parameter,
        };
        if (source is not null)
        {
            binding.Source = source;
        }

        element.SetBinding(property, binding);
        return element;
    }

    /// <summary>Shows the element while the flag at <paramref name="path"/> is true (false with "not").</summary>
    public static T ShownBy<T>(this T element, string path, string? parameter = null, object? source = null)
        where T : FrameworkElement =>
        element.Bind(UIElement.VisibilityProperty, path, converter: Visible, source: source, parameter: parameter);

    public static T EnabledBy<T>(this T element, string path) where T : Control =>
        element.Bind(Control.IsEnabledProperty, path);

    /// <summary>A wrapping text bound to <paramref name="path"/>, coloured by the StatusTone at <paramref name="tone"/>.</summary>
    public static TextBlock Text(string path, string? tone = null, object? source = null)
    {
        TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap }
            .Bind(TextBlock.TextProperty, path, source: source);
        return tone is null ? text : text.Bind(TextBlock.ForegroundProperty, tone, converter: Tone, source: source);
    }

    /// <summary>A section heading from the string table.</summary>
    public static TextBlock Heading(string key) => new()
    {
        Text = Loc.T(key), FontWeight = FontWeights.SemiBold, FontSize = 18, Margin = new Thickness(0, 12, 0, 0),
    };

    /// <summary>A button running the command at <paramref name="command"/>; its label is a string-table
    /// entry or, with <paramref name="textPath"/>, the view model's own text.</summary>
    public static Button Button(string command, string? key = null, string? textPath = null, object? parameter = null)
    {
        Button button = new Button { Content = key is null ? null : Loc.T(key), CommandParameter = parameter }
            .Bind(ButtonBase.CommandProperty, command);
        return textPath is null ? button : button.Bind(ContentControl.ContentProperty, textPath);
    }

    public static ToggleSwitch Toggle(string path, string key, string? enabled = null)
    {
        ToggleSwitch toggle = new ToggleSwitch { Header = Loc.T(key) }
            .Bind(ToggleSwitch.IsOnProperty, path, BindingMode.TwoWay);
        return enabled is null ? toggle : toggle.EnabledBy(enabled);
    }

    /// <summary>A picker over the list at <paramref name="items"/>; every option record shows its Label.</summary>
    public static ComboBox Choice(string items, string selected, string key)
    {
        ComboBox box = new ComboBox { Header = Loc.T(key), DisplayMemberPath = "Label", MinWidth = 260 }
            .Bind(ItemsControl.ItemsSourceProperty, items);
        return box.Bind(Selector.SelectedItemProperty, selected, BindingMode.TwoWay);
    }

    /// <summary>A 0–100 slider; the view models hold the percentages and their ranges.</summary>
    public static Slider Percent(string path, string key) =>
        new Slider { Header = Loc.T(key), Minimum = 0, Maximum = 100, StepFrequency = 1, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left }
            .Bind(RangeBase.ValueProperty, path, BindingMode.TwoWay);

    /// <summary>A level meter over a 0–100 value.</summary>
    public static StackPanel Meter(string path, string key)
    {
        ProgressBar bar = new ProgressBar { Maximum = 100, Width = 240, HorizontalAlignment = HorizontalAlignment.Left }
            .Bind(RangeBase.ValueProperty, path);
        AutomationProperties.SetName(bar, Loc.T(key));
        return Stack(new TextBlock { Text = Loc.T(key) }, bar);
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        StackPanel panel = new() { Spacing = 8 };
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        StackPanel panel = Stack(children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }

    /// <summary>A scrolling page over <paramref name="model"/>.</summary>
    public static ScrollViewer Page(object model, params UIElement[] children)
    {
        StackPanel panel = Stack(children);
        panel.Padding = new Thickness(16);
        return new ScrollViewer { Content = panel, DataContext = model };
    }

    /// <summary>
    /// One element per item of a view model's list, kept in step with it while the panel is in a
    /// live tree (a tab switched away, or a closed window, stops listening).
    /// </summary>
    public static StackPanel Rows<T>(ObservableCollection<T> items, Func<T, UIElement> row)
    {
        StackPanel panel = new() { Spacing = 4 };
        void Fill()
        {
            panel.Children.Clear();
            foreach (T item in items)
            {
                panel.Children.Add(row(item));
            }
        }

        void OnChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Captions arrive one at a time; only a single append avoids rebuilding the whole list.
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is [T added]
                && e.NewStartingIndex == panel.Children.Count)
            {
                panel.Children.Add(row(added));
                return;
            }

            Fill();
        }

        panel.Loaded += (_, _) =>
        {
            items.CollectionChanged -= OnChanged;
            items.CollectionChanged += OnChanged;
            Fill();
        };
        panel.Unloaded += (_, _) => items.CollectionChanged -= OnChanged;
        return panel;
    }
}
