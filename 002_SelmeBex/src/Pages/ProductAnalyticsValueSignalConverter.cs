using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using SelmeBex.Domain.Tables;

namespace SelmeBex.Pages;

/// <summary>
/// Picks the text style of a product analytics value from its signal; the styles come from the
/// page resources.
/// </summary>
public sealed class ProductAnalyticsValueSignalConverter : IValueConverter
{
    public Style? NeutralStyle { get; set; }

    public Style? PositiveStyle { get; set; }

    public Style? WarningStyle { get; set; }

    public Style? NegativeStyle { get; set; }

    public object? Convert(object value, Type targetType, object parameter, string language) => value switch
    {
        TableValueSignal.Positive => PositiveStyle,
        TableValueSignal.Warning => WarningStyle,
        TableValueSignal.Negative => NegativeStyle,
        _ => NeutralStyle,
    };

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
