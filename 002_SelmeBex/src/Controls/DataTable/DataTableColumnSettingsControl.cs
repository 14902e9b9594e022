using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.Domain.Tables;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Controls.DataTable;

/// <summary>
/// Dialog content for the column (or row) settings of a table: visibility, pinning and order of
/// the rows, a search box, an optional group filter, reset to defaults and column presets.
/// </summary>
public sealed class DataTableColumnSettingsControl : UserControl
{
    private const string RowTemplate =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<Grid ColumnSpacing=\"8\"><Grid.ColumnDefinitions><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions>" +
        "<CheckBox IsChecked=\"{Binding IsVisible, Mode=TwoWay}\" Content=\"{Binding Name}\" ToolTipService.ToolTip=\"{Binding Description}\"/>" +
        "<ToggleButton Grid.Column=\"1\" Content=\"&#xE718;\" FontFamily=\"Segoe MDL2 Assets\" IsChecked=\"{Binding IsFrozen, Mode=TwoWay}\"" +
        " Visibility=\"{Binding PinVisibility}\" ToolTipService.ToolTip=\"{Binding PinToolTip}\"/></Grid></DataTemplate>";

    private readonly ObservableCollection<DataTableColumnEditorRow> _rows = [];
    private readonly ObservableCollection<DataTableColumnEditorRow> _visibleRows = [];
    private readonly List<TableColumnPreset> _userPresets = [];
    private readonly List<TableColumnPreset> _presets = [];
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.None, MaxHeight = 460 };
    private readonly TextBox _searchBox = new();
    private readonly ComboBox _filterBox = new() { MinWidth = 200 };
    private readonly ComboBox _presetBox = new() { MinWidth = 240, PlaceholderText = "Шаблон столбцов" };
    private readonly TextBox _presetNameBox = new() { PlaceholderText = "Сохранить как шаблон", MinWidth = 240 };
    private readonly TextBlock _errorText = new() { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed), TextWrapping = TextWrapping.Wrap };
    private readonly Button _resetButton = new();
    private IReadOnlyList<DataTableColumnEditorRow> _defaults = [];
    private TableColumnCatalog? _catalog;

    public DataTableColumnSettingsControl()
    {
        _list.ItemTemplate = (DataTemplate)XamlReader.Load(RowTemplate);
        _list.ItemsSource = _visibleRows;
        _searchBox.TextChanged += (_, _) => RebuildVisibleRows();
        _filterBox.SelectionChanged += (_, _) => RebuildVisibleRows();
        _list.DragItemsCompleted += (_, _) => CopyOrderFromList();
        _resetButton.Click += (_, _) => ReplaceRows(_defaults);
        _presetBox.SelectionChanged += (_, _) => ApplySelectedPreset();
        _presetNameBox.TextChanged += (_, _) => PresetStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? PresetStateChanged;

    public string ListCaption { get; private set; } = "";

    public string SearchPlaceholder { get; private set; } = "";

    public string ResetCaption { get; private set; } = "";

    public Visibility FilterVisibility { get; private set; } = Visibility.Collapsed;

    public string SelectedPresetId { get; private set; } = "";

    /// <summary>A typed preset name turns «apply» into «save the preset and apply».</summary>
    public string ApplyButtonText => _presetNameBox.Text.Trim().Length > 0 ? "Сохранить шаблон и применить" : "Применить";

    public void Configure(
        IReadOnlyList<DataTableColumnEditorRow> rows,
        IReadOnlyList<DataTableColumnEditorRow>? defaults,
        string listCaption,
        string searchPlaceholder,
        bool allowFreeze,
        IReadOnlyList<string>? filterOptions,
        string resetCaption,
        TableColumnCatalog? presetCatalog,
        IReadOnlyList<TableColumnPreset>? userPresets,
        IReadOnlyList<TableColumnPreset>? builtInPresets,
        string activePresetId)
    {
        ListCaption = listCaption;
        SearchPlaceholder = searchPlaceholder;
        ResetCaption = resetCaption;
        _defaults = (defaults ?? rows).Select(row => row.Copy()).ToArray();
        _catalog = presetCatalog;
        _userPresets.Clear();
        _userPresets.AddRange(userPresets ?? []);
        _presets.Clear();
        _presets.AddRange((builtInPresets ?? []).Concat(_userPresets));
        SelectedPresetId = activePresetId;

        _searchBox.PlaceholderText = searchPlaceholder;
        FilterVisibility = filterOptions is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        _filterBox.ItemsSource = filterOptions is { Count: > 0 } ? new[] { "Все" }.Concat(filterOptions).ToArray() : null;
        _filterBox.SelectedIndex = filterOptions is { Count: > 0 } ? 0 : -1;
        _filterBox.Visibility = FilterVisibility;
        _resetButton.Content = resetCaption;
        _presetBox.ItemsSource = _presets.Select(preset => preset.Name).ToArray();
        _presetBox.SelectedIndex = _presets.FindIndex(preset => preset.Id == activePresetId);
        var presetVisibility = presetCatalog is null ? Visibility.Collapsed : Visibility.Visible;
        _presetBox.Visibility = presetVisibility;
        _presetNameBox.Visibility = presetVisibility;

        _rows.Clear();
        foreach (var row in rows)
        {
            var copy = row.Copy();
            copy.PinVisibility = allowFreeze ? Visibility.Visible : Visibility.Collapsed;
            _rows.Add(copy);
        }
        RebuildVisibleRows();

        Content = new StackPanel
        {
            Spacing = 8,
            MinWidth = 560,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _presetBox, _presetNameBox } },
                new TextBlock { Text = listCaption, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _searchBox, _filterBox, _resetButton } },
                _list,
                _errorText,
            },
        };
    }

    public IReadOnlyList<DataTableColumnEditorRow> GetRows() => _rows.ToArray();

    public IReadOnlyList<TableColumnPreset> GetUserPresets() => _userPresets.ToArray();

    /// <summary>
    /// A typed preset name is saved as a new preset of the current rows; an invalid name keeps the
    /// dialog open with the reason shown under the list.
    /// </summary>
    public bool TryValidateWithInlineErrors()
    {
        _errorText.Text = "";
        var name = _presetNameBox.Text.Trim();
        if (name.Length == 0)
            return true;

        var preset = new TableColumnPreset
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            Columns = _rows.Select((row, order) => new TableColumnLayout
            {
                Key = row.Key, Order = order, IsVisible = row.IsVisible, IsFrozen = row.IsFrozen, Width = row.Width,
            }).ToArray(),
        };
        try
        {
            var validated = TableColumnPresetPolicy.Validate([.. _userPresets, preset]);
            _userPresets.Clear();
            _userPresets.AddRange(validated);
            SelectedPresetId = preset.Id;
            _presetNameBox.Text = "";
            return true;
        }
        catch (ArgumentException error)
        {
            _errorText.Text = error.Message;
            return false;
        }
    }

    private void ApplySelectedPreset()
    {
        if (_presetBox.SelectedIndex < 0 || _presetBox.SelectedIndex >= _presets.Count)
            return;
        var preset = _presets[_presetBox.SelectedIndex];
        if (preset.Id == SelectedPresetId && _catalog is not null && TableColumnPresetPolicy.Matches(_catalog, CurrentLayout(), preset.Columns))
            return;

        // Preset columns come first in the preset's order; columns it does not name follow hidden.
        var byKey = preset.Columns.ToDictionary(column => column.Key, StringComparer.Ordinal);
        var ordered = _rows
            .OrderBy(row => byKey.TryGetValue(row.Key, out var column) ? column.Order : int.MaxValue)
            .ToArray();
        foreach (var row in ordered)
        {
            var known = byKey.TryGetValue(row.Key, out var column);
            row.IsVisible = known && column!.IsVisible;
            row.IsFrozen = known && column!.IsFrozen == true;
            if (known) row.Width = column!.Width;
        }
        _rows.Clear();
        foreach (var row in ordered) _rows.Add(row);
        SelectedPresetId = preset.Id;
        RebuildVisibleRows();
        PresetStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlyList<TableColumnLayout> CurrentLayout() =>
        _rows.Select((row, order) => new TableColumnLayout
        {
            Key = row.Key, Order = order, IsVisible = row.IsVisible, IsFrozen = row.IsFrozen, Width = row.Width,
        }).ToArray();

    private void ReplaceRows(IEnumerable<DataTableColumnEditorRow> source)
    {
        var pinVisibility = _rows.FirstOrDefault()?.PinVisibility ?? Visibility.Visible;
        _rows.Clear();
        foreach (var row in source)
        {
            var copy = row.Copy();
            copy.PinVisibility = pinVisibility;
            _rows.Add(copy);
        }
        _searchBox.Text = "";
        RebuildVisibleRows();
    }

    private void RebuildVisibleRows()
    {
        var needle = _searchBox.Text.Trim();
        var group = _filterBox.SelectedIndex > 0 ? _filterBox.SelectedItem as string : null;
        _visibleRows.Clear();
        foreach (var row in _rows)
        {
            if ((needle.Length == 0 || row.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
                && (group is null || string.Equals(row.FilterKey, group, StringComparison.CurrentCultureIgnoreCase)))
                _visibleRows.Add(row);
        }
        // A filtered subset cannot be mapped back onto the full order, so it is not reorderable.
        var filtered = _visibleRows.Count != _rows.Count;
        _list.CanReorderItems = !filtered;
        _list.CanDragItems = !filtered;
        _list.AllowDrop = !filtered;
    }

    private void CopyOrderFromList()
    {
        if (_visibleRows.Count != _rows.Count) return;
        _rows.Clear();
        foreach (var row in _visibleRows) _rows.Add(row);
    }
}
