/*
 * Builds the cell templates for a costs editor grid from XAML text at runtime. Each template wraps
 * one control in a Grid whose width binds to the bound item's Width. It binds the control to
 * properties under that item's Expense, some two-way so edits flow back. The static properties
 * pass their string to LoadTemplate, which parses it on every read, so the item supplying each
 * cell must expose Width and Expense.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    /// <summary>
    /// Spliced into every template's root element, because XamlReader.Load needs the default
    /// presentation namespace declared on the root, and a string lacking it will not parse.
    /// </summary>
    private const string TemplateNamespaces =
        "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    // Amount cell: a typed amount in a number box, or a computed amount shown as text.
    private const string AmountCellXaml =
        "<DataTemplate " + TemplateNamespaces + ">" +
        "  <Grid Width=\"{Binding Width}\">" +
        "    <NumberBox Value=\"{Binding Expense.Amount, Mode=TwoWay}\"" +
        "               PlaceholderText=\"{Binding Expense.AmountHint}\"" +
        "               Visibility=\"{Binding Expense.ManualAmountVisibility}\"/>" +
        "    <TextBlock VerticalAlignment=\"Center\"" +
        "               Text=\"{Binding Expense.AmountLabel}\"" +
        "               Visibility=\"{Binding Expense.AutomaticAmountVisibility}\"/>" +
        "  </Grid>" +
        "</DataTemplate>";

    // Stores cell: a button showing the chosen stores, enabled when stores can be chosen.
    private const string StoresCellXaml =
        "<DataTemplate " + TemplateNamespaces + ">" +
        "  <Grid Width=\"{Binding Width}\">" +
        "    <Button IsEnabled=\"{Binding Expense.CanChooseStores}\"" +
        "            Content=\"{Binding Expense.StoresText}\"/>" +
        "  </Grid>" +
        "</DataTemplate>";

    // Category cell: a combo box over the category options, writing the choice back.
    private const string CategoryCellXaml =
        "<DataTemplate " + TemplateNamespaces + ">" +
        "  <Grid Width=\"{Binding Width}\">" +
        "    <ComboBox ItemsSource=\"{Binding Expense.CategoryOptions}\"" +
        "              SelectedItem=\"{Binding Expense.Category, Mode=TwoWay}\"/>" +
        "  </Grid>" +
        "</DataTemplate>";

    // Month cell: a combo box over the twelve months, writing the zero-based index back.
    private const string MonthCellXaml =
        "<DataTemplate " + TemplateNamespaces + ">" +
        "  <Grid Width=\"{Binding Width}\">" +
        "    <ComboBox SelectedIndex=\"{Binding Expense.MonthIndex, Mode=TwoWay}\">" +
        "      <ComboBoxItem Content=\"Январь\"/><ComboBoxItem Content=\"Февраль\"/>" +
        "      <ComboBoxItem Content=\"Март\"/><ComboBoxItem Content=\"Апрель\"/>" +
        "      <ComboBoxItem Content=\"Май\"/><ComboBoxItem Content=\"Июнь\"/>" +
        "      <ComboBoxItem Content=\"Июль\"/><ComboBoxItem Content=\"Август\"/>" +
        "      <ComboBoxItem Content=\"Сентябрь\"/><ComboBoxItem Content=\"Октябрь\"/>" +
        "      <ComboBoxItem Content=\"Ноябрь\"/><ComboBoxItem Content=\"Декабрь\"/>" +
        "    </ComboBox>" +
        "  </Grid>" +
        "</DataTemplate>";

    // Self-buyout units cell: a number box, enabled only for a self-buyout expense.
    private const string SelfBuyoutUnitsCellXaml =
        "<DataTemplate " + TemplateNamespaces + ">" +
        "  <Grid Width=\"{Binding Width}\">" +
        "    <NumberBox Value=\"{Binding Expense.SelfBuyoutUnits, Mode=TwoWay}\"" +
        "               IsEnabled=\"{Binding Expense.IsSelfBuyout}\"/>" +
        "  </Grid>" +
        "</DataTemplate>";

    /// <summary>
    /// Not cached: each read parses the XAML again and yields a new DataTemplate, so a caller
    /// wanting one shared instance must keep the result.
    /// </summary>
    internal static DataTemplate AmountCellTemplate => LoadTemplate(AmountCellXaml);

    internal static DataTemplate StoresCellTemplate => LoadTemplate(StoresCellXaml);

    internal static DataTemplate CategoryCellTemplate => LoadTemplate(CategoryCellXaml);

    /// <summary>
    /// The items are listed in calendar order, so MonthIndex 0 selects the first month and 11 the
    /// last.
    /// </summary>
    internal static DataTemplate MonthCellTemplate => LoadTemplate(MonthCellXaml);

    internal static DataTemplate SelfBuyoutUnitsCellTemplate => LoadTemplate(SelfBuyoutUnitsCellXaml);

    /// <summary>
    /// Malformed XAML in any constant makes XamlReader.Load throw, so such an error shows up when
    /// that property is first read rather than when the class loads.
    /// </summary>
    private static DataTemplate LoadTemplate(string xaml)
    {
        // The cast holds because every constant above has a DataTemplate as its root element.
        return (DataTemplate)XamlReader.Load(xaml);
    }
}
