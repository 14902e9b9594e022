/*
 * Rebuilds its content on each Configure call from a TableColumnFilterState. The content is a
 * header, then either min and max text boxes or a search box with one checkbox for each value,
 * then the apply and reset buttons. After ApplyRequested, the owner reads IsNumeric and then
 * either NumericFilter or SelectedValues. Typing in the search box only hides checkboxes and never
 * changes which values are ticked.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Domain.Tables;

namespace SelmeBex.Controls.DataTable;

/// <summary>
/// Column filter editor shown in a flyout: a min/max range for numeric columns, a checklist of
/// values for text columns. Apply and reset only raise events; the owner changes the filter.
/// </summary>
public sealed class DataTableColumnFilterControl : UserControl
{
    private readonly StackPanel _root = new() { Spacing = 8, Padding = new Thickness(8), MinWidth = 240 };
    private readonly TextBox _minBox = new() { Header = "От" };
    private readonly TextBox _maxBox = new() { Header = "До" };
    private readonly TextBox _searchBox = new() { PlaceholderText = "Поиск значения" };
    private readonly StackPanel _valuesPanel = new() { Spacing = 2 };
    /// <summary>
    /// Holds the same checkboxes as _valuesPanel. Each box's Tag keeps the raw value, whatever
    /// label is shown.
    /// </summary>
    private readonly List<CheckBox> _valueBoxes = [];
    /// <summary>
    /// Saved by Configure so that NumericFilter parses the boxes with the column's value kind.
    /// </summary>
    private TableValueKind _valueKind;

    public DataTableColumnFilterControl()
    {
        Content = _root;
        _searchBox.TextChanged += (_, _) => FilterValueList();
    }

    public event EventHandler? ApplyRequested;

    public event EventHandler? ResetRequested;

    public bool IsNumeric { get; private set; }

    /// <summary>
    /// The min and max text is parsed again on every read.
    /// </summary>
    public TableNumericFilter NumericFilter => TableNumericFilter.Parse(_minBox.Text, _maxBox.Text, _valueKind);

    /// <summary>
    /// Boxes hidden by the search still count when they are ticked, because the search only
    /// collapses them.
    /// </summary>
    public IReadOnlyCollection<string> SelectedValues =>
        _valueBoxes.Where(box => box.IsChecked == true).Select(box => (string)box.Tag).ToArray();

    public void Configure(TableColumnFilterState state)
    {
        _valueKind = state.ValueKind;
        IsNumeric = state.IsNumeric;
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = state.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        if (IsNumeric)
        {
            _minBox.Text = state.Numeric.MinText(state.ValueKind);
            _maxBox.Text = state.Numeric.MaxText(state.ValueKind);
            _root.Children.Add(_minBox);
            _root.Children.Add(_maxBox);
        }
        else
        {
            _valueBoxes.Clear();
            _valuesPanel.Children.Clear();
            foreach (var value in state.Values)
            {
                var box = new CheckBox
                {
                    Content = value.Length == 0 ? "(пусто)" : value,
                    Tag = value,
                    IsChecked = state.SelectedValues.Contains(value),
                };
                _valueBoxes.Add(box);
                _valuesPanel.Children.Add(box);
            }
            _root.Children.Add(_searchBox);
            _root.Children.Add(new ScrollViewer { Content = _valuesPanel, MaxHeight = 320 });
        }

        // The buttons are created fresh on each Configure, since _root was cleared. Each button
        // carries only its own single handler.
        var apply = new Button { Content = "Применить" };
        apply.Click += (_, _) => ApplyRequested?.Invoke(this, EventArgs.Empty);
        var reset = new Button { Content = "Сбросить" };
        reset.Click += (_, _) => ResetRequested?.Invoke(this, EventArgs.Empty);
        _root.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { apply, reset } });
    }

    private void FilterValueList()
    {
        var needle = _searchBox.Text.Trim();
        foreach (var box in _valueBoxes)
        {
            // The match is made against the Tag, so the placeholder label of an empty value never
            // matches. An empty or all-space search shows every box.
            var matches = needle.Length == 0 || ((string)box.Tag).Contains(needle, StringComparison.CurrentCultureIgnoreCase);
            box.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
