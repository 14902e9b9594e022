using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Controls.DataTable;

/// <summary>
/// A cell template whose element is built in code: the template hands the cell itself (a binding
/// without a path) to this converter, which returns the element built for it, the cell as its
/// DataContext. The parameter, where one is given, tells the factory which template asked.
/// </summary>
public sealed partial class DataTableCellElementConverter(Func<DataTableCell, string?, FrameworkElement?> create) : IValueConverter
{
    /// <summary>
    /// XamlReader templates find StaticResource keys only among the application's resources, so the
    /// converter is put there under its key.
    /// </summary>
    public static DataTemplate CreateTemplate(string key, Func<DataTableCell, string?, FrameworkElement?> create, string? parameter = null)
    {
        Application.Current.Resources[key] = new DataTableCellElementConverter(create);
        var converterParameter = parameter is null ? "" : ", ConverterParameter=" + parameter;
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            $"<ContentPresenter Content=\"{{Binding Converter={{StaticResource {key}}}{converterParameter}}}\" /></DataTemplate>");
    }

    public object? Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not DataTableCell cell || create(cell, parameter as string) is not { } element) return null;
        element.DataContext = cell;
        return element;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
