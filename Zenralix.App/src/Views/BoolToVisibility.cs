using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Zenralix.App.Views;

/// <summary>
/// Shows an element while a view model's flag is true. The code-built views bind with
/// <c>Binding</c>, which, unlike compiled bindings, does not turn a bool into a Visibility by itself.
/// ConverterParameter "not" shows it while the flag is false, for the few states that have no
/// property of their own.
/// </summary>
public sealed class BoolToVisibility : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        (value is true) != (parameter as string == "not") ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Visibility only flows from the view model to the view.</summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}
