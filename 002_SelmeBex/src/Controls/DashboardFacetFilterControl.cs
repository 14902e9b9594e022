/*
 * Shows a drop-down button for the DashboardFacetFilter set through Facet. Its flyout holds a
 * search box, a list of checkbox options and a reset button. Setting Facet rebinds the button's
 * content to the facet's summary, the search box two-way to its search text, and the list to its
 * options, each of which binds IsSelected two-way. Closing the flyout or pressing reset asks a
 * MarketplaceComparisonViewModel found in the DataContext to apply the dashboard facet filters.
 * With any other DataContext, closing or resetting changes only the facet.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.ViewModels;

namespace SelmeBex.Controls;

/// <summary>
/// A dashboard facet filter: a drop-down with the facet's summary that opens a searchable
/// checklist of its values and a reset.
/// </summary>
public sealed class DashboardFacetFilterControl : UserControl
{
    /// <summary>
    /// The change callback ignores its arguments and rebinds everything from the new Facet value,
    /// null included.
    /// </summary>
    public static readonly DependencyProperty FacetProperty =
        DependencyProperty.Register(nameof(Facet), typeof(DashboardFacetFilter), typeof(DashboardFacetFilterControl),
            new PropertyMetadata(null, (d, _) => ((DashboardFacetFilterControl)d).Rebind()));

    /// <summary>
    /// The template is parsed at run time with plain Bindings, so each option object needs readable
    /// IsSelected and DisplayName members.
    /// </summary>
    private const string OptionTemplate =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<CheckBox IsChecked=\"{Binding IsSelected, Mode=TwoWay}\" Content=\"{Binding DisplayName}\"/></DataTemplate>";

    private readonly DropDownButton _button = new() { MinWidth = 160 };
    private readonly TextBox _search = new();
    private readonly ListView _options = new() { SelectionMode = ListViewSelectionMode.None, MaxHeight = 360 };

    public DashboardFacetFilterControl()
    {
        _options.ItemTemplate = (DataTemplate)XamlReader.Load(OptionTemplate);
        var reset = new Button { Content = "Сбросить" };
        // Reset applies the filters at once rather than waiting for the flyout to close. Closing
        // it afterwards applies them a second time.
        reset.Click += (_, _) =>
        {
            Facet?.Clear();
            ApplyFilters();
        };
        var flyout = new Flyout
        {
            Content = new StackPanel { Spacing = 8, MinWidth = 280, Children = { _search, _options, reset } },
        };
        // Ticking an option only picks it; the dashboard is filtered once the checklist closes.
        flyout.Closed += (_, _) => ApplyFilters();
        _button.Flyout = flyout;
        Content = _button;
    }

    private void ApplyFilters() => (DataContext as MarketplaceComparisonViewModel)?.ApplyDashboardFacetFilters();

    public DashboardFacetFilter? Facet
    {
        get => (DashboardFacetFilter?)GetValue(FacetProperty);
        set => SetValue(FacetProperty, value);
    }

    private void Rebind()
    {
        var facet = Facet;
        _options.ItemsSource = facet?.Options;
        _search.PlaceholderText = facet?.SearchPlaceholder ?? "";
        // ClearValue removes the bindings to the previous facet, so a null Facet leaves the button
        // and search box tied to nothing.
        if (facet is null)
        {
            _button.ClearValue(ContentControl.ContentProperty);
            _search.ClearValue(TextBox.TextProperty);
            return;
        }

        _button.SetBinding(ContentControl.ContentProperty, new Binding { Source = facet, Path = new PropertyPath(nameof(DashboardFacetFilter.SummaryText)) });
        // The PropertyChanged trigger writes every keystroke into SearchText, instead of waiting
        // for the box to lose focus.
        _search.SetBinding(TextBox.TextProperty, new Binding
        {
            Source = facet,
            Path = new PropertyPath(nameof(DashboardFacetFilter.SearchText)),
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
    }
}
