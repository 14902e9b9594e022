/*
 * Static setters, one for each bound property, that assign a value to a WinUI element or attached
 * property. Setters for string properties go through Text. Setters for reference types take a
 * TargetNullValue string and go through Value, which converts that string to the property's type.
 * Setters for value types take no TargetNullValue, because their value can never be null. The
 * class is abstract and holds only static members, so it is only called and never instantiated.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Controls.DataTable;
using SelmeBex.Domain.Insights;

namespace SelmeBex.Controls;

/// <summary>
/// The property setters that the compiled {x:Bind} code of the checked-in generated parts calls
/// through each page's nested XamlBindingSetters class. A null string falls back to the
/// binding's TargetNullValue, then to an empty string.
/// </summary>
public abstract class CompiledBindingSetters
{
    /// <summary>
    /// A non-null value wins even when it is an empty string. With a null value and a
    /// TargetNullValue of "n/a", the result is "n/a". When both are null, the result is "", so a
    /// string property is never set to null.
    /// </summary>
    private static string Text(string? value, string? targetNullValue) => value ?? targetNullValue ?? string.Empty;

    /// <summary>
    /// Conversion happens only when the value is null and a TargetNullValue is given. The string is
    /// then handed to XAML's own string conversion for the requested type. In every other case the
    /// value comes back unchanged, including null when no TargetNullValue is given.
    /// </summary>
    private static object? Value(object? value, string? targetNullValue, Type type) =>
        value is null && targetNullValue is not null ? XamlBindingHelper.ConvertValue(type, targetNullValue) : value;

    /// <summary>
    /// Automation name and tooltip are attached properties, so their setters take any
    /// DependencyObject rather than a control type.
    /// </summary>
    public static void Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(DependencyObject obj, string? value, string? targetNullValue)
        => AutomationProperties.SetName(obj, Text(value, targetNullValue));

    public static void Set_Microsoft_UI_Xaml_Controls_AutoSuggestBox_PlaceholderText(AutoSuggestBox obj, string? value, string? targetNullValue)
        => obj.PlaceholderText = Text(value, targetNullValue);

    public static void Set_Microsoft_UI_Xaml_Controls_AutoSuggestBox_Text(AutoSuggestBox obj, string? value, string? targetNullValue)
        => obj.Text = Text(value, targetNullValue);

    /// <summary>
    /// The cast back from object needs the converted TargetNullValue to be a Brush; anything else
    /// throws InvalidCastException.
    /// </summary>
    public static void Set_Microsoft_UI_Xaml_Controls_Border_Background(Border obj, Brush? value, string? targetNullValue)
        => obj.Background = (Brush?)Value(value, targetNullValue, typeof(Brush));

    /// <summary>
    /// GridLength is a struct and cannot be null, so the setter has no TargetNullValue parameter
    /// and assigns the value as it is.
    /// </summary>
    public static void Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(ColumnDefinition obj, GridLength value)
        => obj.Width = value;

    public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(ContentControl obj, object? value, string? targetNullValue)
        => obj.Content = Value(value, targetNullValue, typeof(object));

    public static void Set_Microsoft_UI_Xaml_Controls_ContentControl_ContentTemplate(ContentControl obj, DataTemplate? value, string? targetNullValue)
        => obj.ContentTemplate = (DataTemplate?)Value(value, targetNullValue, typeof(DataTemplate));

    public static void Set_Microsoft_UI_Xaml_Controls_ContentDialog_IsPrimaryButtonEnabled(ContentDialog obj, bool value)
        => obj.IsPrimaryButtonEnabled = value;

    public static void Set_Microsoft_UI_Xaml_Controls_ContentPresenter_Content(ContentPresenter obj, object? value, string? targetNullValue)
        => obj.Content = Value(value, targetNullValue, typeof(object));

    public static void Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(Control obj, bool value)
        => obj.IsEnabled = value;

    public static void Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(FontIcon obj, string? value, string? targetNullValue)
        => obj.Glyph = Text(value, targetNullValue);

    public static void Set_Microsoft_UI_Xaml_Controls_Image_Source(Image obj, ImageSource? value, string? targetNullValue)
        => obj.Source = (ImageSource?)Value(value, targetNullValue, typeof(ImageSource));

    public static void Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(ItemsControl obj, object? value, string? targetNullValue)
        => obj.ItemsSource = Value(value, targetNullValue, typeof(object));

    public static void Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(MenuFlyoutItem obj, string? value, string? targetNullValue)
        => obj.Text = Text(value, targetNullValue);

    public static void Set_Microsoft_UI_Xaml_Controls_NumberBox_PlaceholderText(NumberBox obj, string? value, string? targetNullValue)
        => obj.PlaceholderText = Text(value, targetNullValue);

    public static void Set_Microsoft_UI_Xaml_Controls_NumberBox_Value(NumberBox obj, double value)
        => obj.Value = value;

    public static void Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(Selector obj, int value)
        => obj.SelectedIndex = value;

    public static void Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(Selector obj, object? value, string? targetNullValue)
        => obj.SelectedItem = Value(value, targetNullValue, typeof(object));

    /// <summary>
    /// The TargetNullValue is read with bool.Parse, so only true or false text is accepted (any
    /// case, surrounding spaces allowed); other text throws FormatException. A null value with no
    /// TargetNullValue leaves IsChecked null.
    /// </summary>
    public static void Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(ToggleButton obj, bool? value, string? targetNullValue)
        => obj.IsChecked = value is null && targetNullValue is not null ? bool.Parse(targetNullValue) : value;

    public static void Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(ProgressRing obj, bool value)
        => obj.IsActive = value;

    public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(TextBlock obj, string? value, string? targetNullValue)
        => obj.Text = Text(value, targetNullValue);

    public static void Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(TextBox obj, string? value, string? targetNullValue)
        => obj.PlaceholderText = Text(value, targetNullValue);

    public static void Set_Microsoft_UI_Xaml_Controls_TextBox_Text(TextBox obj, string? value, string? targetNullValue)
        => obj.Text = Text(value, targetNullValue);

    /// <summary>
    /// The tooltip goes through Value with typeof(object), so a TargetNullValue string becomes the
    /// tooltip as converted for object.
    /// </summary>
    public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(DependencyObject obj, object? value, string? targetNullValue)
        => ToolTipService.SetToolTip(obj, Value(value, targetNullValue, typeof(object)));

    public static void Set_Microsoft_UI_Xaml_FrameworkElement_Margin(FrameworkElement obj, Thickness value)
        => obj.Margin = value;

    public static void Set_Microsoft_UI_Xaml_FrameworkElement_MaxWidth(FrameworkElement obj, double value)
        => obj.MaxWidth = value;

    public static void Set_Microsoft_UI_Xaml_FrameworkElement_MinWidth(FrameworkElement obj, double value)
        => obj.MinWidth = value;

    public static void Set_Microsoft_UI_Xaml_FrameworkElement_Width(FrameworkElement obj, double value)
        => obj.Width = value;

    /// <summary>
    /// The Visibility arrives already typed; no conversion from bool happens in this setter.
    /// </summary>
    public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(UIElement obj, Visibility value)
        => obj.Visibility = value;

    /// <summary>
    /// Cells is typed as object, so a TargetNullValue converts for object. Each assignment makes
    /// the canvas rebuild its children.
    /// </summary>
    public static void Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_Cells(DataTableCellsCanvas obj, object? value, string? targetNullValue)
        => obj.Cells = Value(value, targetNullValue, typeof(object));

    public static void Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_HorizontalOffset(DataTableCellsCanvas obj, double value)
        => obj.HorizontalOffset = value;

    public static void Set_SelmeBex_Controls_DataTable_DataTableView_IsBusy(DataTableView obj, bool value)
        => obj.IsBusy = value;

    /// <summary>
    /// Model is assigned as given, and the TargetNullValue argument is not read. The
    /// PeriodRangePicker date setters below do the same, so a null date stays null.
    /// </summary>
    public static void Set_SelmeBex_Controls_DataTable_DataTableView_Model(DataTableView obj, SelmeBex.ViewModels.DataTable.DataTableModel? value, string? targetNullValue)
        => obj.Model = value;

    /// <summary>
    /// A null search text reaches the view as "" unless a TargetNullValue is given.
    /// </summary>
    public static void Set_SelmeBex_Controls_DataTable_DataTableView_SearchText(DataTableView obj, string? value, string? targetNullValue)
        => obj.SearchText = Text(value, targetNullValue);

    public static void Set_SelmeBex_Controls_InteractiveCellPanel_IsInteractive(InteractiveCellPanel obj, bool value)
        => obj.IsInteractive = value;

    public static void Set_SelmeBex_Controls_PeriodRangePicker_ComparisonDateFrom(PeriodRangePicker obj, DateTimeOffset? value, string? targetNullValue)
        => obj.ComparisonDateFrom = value;

    public static void Set_SelmeBex_Controls_PeriodRangePicker_ComparisonDateTo(PeriodRangePicker obj, DateTimeOffset? value, string? targetNullValue)
        => obj.ComparisonDateTo = value;

    /// <summary>
    /// PeriodComparisonMode is an enum value, so, like the other value-type setters, it is assigned
    /// directly.
    /// </summary>
    public static void Set_SelmeBex_Controls_PeriodRangePicker_ComparisonMode(PeriodRangePicker obj, PeriodComparisonMode value)
        => obj.ComparisonMode = value;

    public static void Set_SelmeBex_Controls_PeriodRangePicker_DateFrom(PeriodRangePicker obj, DateTimeOffset? value, string? targetNullValue)
        => obj.DateFrom = value;

    public static void Set_SelmeBex_Controls_PeriodRangePicker_DateTo(PeriodRangePicker obj, DateTimeOffset? value, string? targetNullValue)
        => obj.DateTo = value;

    public static void Set_SelmeBex_Controls_PeriodRangePicker_ShowComparisonToggle(PeriodRangePicker obj, bool value)
        => obj.ShowComparisonToggle = value;
}
