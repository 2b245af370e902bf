using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Zenralix.App.ViewModels;

namespace Zenralix.App.Converters;

/// <summary>
/// Maps a <see cref="StatusTone"/> to a theme resource brush.
///
/// ConverterParameter = "fill" selects the light tint; any other value
/// selects the strong colour.
/// </summary>
public sealed class ToneToBrush : IValueConverter
{
    public object Convert(object value, Type targetType,
                          object parameter, string language)
    {
        // Anything that is not a StatusTone, including null, is drawn as Idle rather than failing
        // the binding.
        var tone = value is StatusTone t ? t : StatusTone.Idle;
        // Only the exact word "fill", in any letter case, picks the light tint; a null or
        // non-string parameter picks the strong colour.
        var light = string.Equals(parameter as string, "fill",
                                  StringComparison.OrdinalIgnoreCase);

        string key = tone switch
        {
            StatusTone.Active  => light ? "KSuccessLight" : "KSuccess",
            StatusTone.Warning => light ? "KWarningLight" : "KWarning",
            StatusTone.Error   => light ? "KErrorLight"   : "KError",
            StatusTone.Info    => light ? "KInfoLight"    : "KInfo",
            _                  => light ? "KGrey50"       : "KGrey500",
        };

        // A missing theme key yields a transparent brush, so a renamed resource hides the element
        // instead of throwing.
        return Application.Current.Resources.TryGetValue(key, out var brush)
            ? brush!
            : new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Brushes only flow from the view model to the view, so two-way bindings on these converters
    /// throw.
    /// </summary>
    public object ConvertBack(object value, Type targetType,
                              object parameter, string language) =>
        throw new NotSupportedException("A brush is never a source of truth.");
}

/// <summary>
/// Final text takes a touch more ink than the rest.
/// </summary>
public sealed class FinalToBrush : IValueConverter
{
    public object Convert(object value, Type targetType,
                          object parameter, string language)
    {
        // Null or any non-bool value counts as not final.
        var isFinal = value is bool b && b;
        var key = isFinal ? "KBlack" : "KGrey500";
        // Falls back to black when the theme lacks the key.
        return Application.Current.Resources.TryGetValue(key, out var brush)
            ? brush!
            : new SolidColorBrush(Colors.Black);
    }
    public object ConvertBack(object value, Type targetType,
                              object parameter, string language) =>
        throw new NotSupportedException();
}

/// <summary>
/// Makes one caption the speaker and dims the other.
/// </summary>
public sealed class DirectionToBrush : IValueConverter
{
    public object Convert(object value, Type targetType,
                          object parameter, string language)
    {
        // Only the incoming direction, the customer's words the agent reads, gets the strong ink;
        // the agent's own, and null, are dimmed.
        var active = value is Zenralix.Core.Direction d && d == Zenralix.Core.Direction.Incoming;
        var key = active ? "KBlack" : "KGrey300";
        return Application.Current.Resources.TryGetValue(key, out var brush)
            ? brush!
            : new SolidColorBrush(Colors.Gray);
    }
    public object ConvertBack(object value, Type targetType,
                              object parameter, string language) =>
        throw new NotSupportedException();
}
