/*
 * Maps a boolean to Visibility for XAML bindings: only a boxed true gives Visible, while false,
 * null or any other value gives Collapsed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace SelmeBex.Controls;

public sealed class BooleanVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Only Visible converts back to true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => value is Visibility visibility && visibility == Visibility.Visible;
}
