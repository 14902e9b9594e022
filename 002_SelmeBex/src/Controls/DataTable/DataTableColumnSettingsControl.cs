/*
 * Edits working copies of table columns or rows, so the caller's rows change only once it reads
 * GetRows. Configure copies the rows into _rows and builds a TableColumnPresetEditor when a
 * catalog is given. _visibleRows is the subset shown by the list, rebuilt on every search or group
 * change. Drag reordering is possible only when nothing is filtered out, and it copies the new
 * order back into _rows. Picking a preset replaces the rows, while save, delete and rename go
 * through the editor and then relist the presets. Before the owner accepts the dialog, it calls
 * TryValidateWithInlineErrors, which may save a new preset.
 */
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
    /// <summary>
    /// The bindings point at DataTableColumnEditorRow members. The two-way ones write the checkbox
    /// and toggle states straight into the working copies.
    /// </summary>
    private const string RowTemplate =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<Grid ColumnSpacing=\"8\"><Grid.ColumnDefinitions><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"Auto\"/></Grid.ColumnDefinitions>" +
        "<CheckBox IsChecked=\"{Binding IsVisible, Mode=TwoWay}\" Content=\"{Binding Name}\" ToolTipService.ToolTip=\"{Binding Description}\"/>" +
        "<ToggleButton Grid.Column=\"1\" Content=\"&#xE718;\" FontFamily=\"Segoe MDL2 Assets\" IsChecked=\"{Binding IsFrozen, Mode=TwoWay}\"" +
        " Visibility=\"{Binding PinVisibility}\" ToolTipService.ToolTip=\"{Binding PinToolTip}\"/></Grid></DataTemplate>";

    /// <summary>
    /// The full working list in its current order, which GetRows returns.
    /// </summary>
    private readonly ObservableCollection<DataTableColumnEditorRow> _rows = [];
    /// <summary>
    /// A filtered view holding the same row instances as _rows, so edits made through the list
    /// reach _rows.
    /// </summary>
    private readonly ObservableCollection<DataTableColumnEditorRow> _visibleRows = [];
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.None, MaxHeight = 460 };
    private readonly TextBox _searchBox = new();
    private readonly ComboBox _filterBox = new() { MinWidth = 200 };
    private readonly ComboBox _presetBox = new() { MinWidth = 240, PlaceholderText = "Шаблон столбцов" };
    private readonly TextBox _presetNameBox = new() { PlaceholderText = "Сохранить как шаблон", MinWidth = 240 };
    private readonly Button _savePresetButton = new() { Content = "Сохранить" };
    private readonly Button _deletePresetButton = new() { Content = "Удалить" };
    private readonly Button _copyPresetButton = new() { Content = "Копия" };
    private readonly Button _renamePresetButton = new() { Content = "Переименовать" };
    private readonly TextBlock _errorText = new() { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed), TextWrapping = TextWrapping.Wrap };
    private readonly Button _resetButton = new();
    /// <summary>
    /// Copies taken by Configure. Reset copies them again, so edits never change the stored
    /// defaults.
    /// </summary>
    private IReadOnlyList<DataTableColumnEditorRow> _defaults = [];
    private TableColumnCatalog? _catalog;
    private TableColumnPresetEditor? _editor;
    /// <summary>
    /// Parallel to the preset box items, which show only names. An index in the box is looked up
    /// here to find the id.
    /// </summary>
    private IReadOnlyList<ColumnPresetChoice> _choices = [];

    public DataTableColumnSettingsControl()
    {
        _list.ItemTemplate = (DataTemplate)XamlReader.Load(RowTemplate);
        _list.ItemsSource = _visibleRows;
        _searchBox.TextChanged += (_, _) => RebuildVisibleRows();
        _filterBox.SelectionChanged += (_, _) => RebuildVisibleRows();
        // Runs after a drag has already reordered _visibleRows.
        _list.DragItemsCompleted += (_, _) => CopyOrderFromList();
        _resetButton.Click += (_, _) => ReplaceRows(_defaults);
        _presetBox.SelectionChanged += (_, _) => ApplySelectedPreset();
        // Lets the owner refresh ApplyButtonText as the name is typed.
        _presetNameBox.TextChanged += (_, _) => PresetStateChanged?.Invoke(this, EventArgs.Empty);
        _savePresetButton.Click += (_, _) => SaveSelectedPreset();
        _deletePresetButton.Click += (_, _) => DeleteSelectedPreset();
        // The copy button only suggests a name. The copy is created when the dialog validates with
        // that name filled in.
        _copyPresetButton.Click += (_, _) => _presetNameBox.Text = _editor?.SuggestCopyName() ?? "";
        _renamePresetButton.Click += (_, _) => RenameSelectedPreset();
        ToolTipService.SetToolTip(_copyPresetButton, "Предложить название копии выбранного шаблона");
        ToolTipService.SetToolTip(_renamePresetButton, "Переименовать выбранный шаблон в название из поля");
    }

    public event EventHandler? PresetStateChanged;

    public string ListCaption { get; private set; } = "";

    public string SearchPlaceholder { get; private set; } = "";

    public string ResetCaption { get; private set; } = "";

    /// <summary>
    /// These are plain properties without change notification, so the owner reads them after
    /// Configure.
    /// </summary>
    public Visibility FilterVisibility { get; private set; } = Visibility.Collapsed;

    public string SelectedPresetId => _editor?.SelectedId ?? "";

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
        // Without separate defaults, the opening rows become the defaults, and reset restores the
        // dialog's starting state.
        _defaults = (defaults ?? rows).Select(row => row.Copy()).ToArray();
        _catalog = presetCatalog;
        // The row dialog passes no catalog and so gets no presets.
        _editor = presetCatalog is null ? null : new TableColumnPresetEditor(presetCatalog,
            TableColumnPresetMapper.Snapshot(rows), TableColumnPresetMapper.Snapshot(_defaults),
            userPresets ?? [], builtInPresets ?? [], activePresetId);

        _searchBox.PlaceholderText = searchPlaceholder;
        // The "all" entry is put first at index 0. RebuildVisibleRows treats only indexes above 0
        // as a group. With no options, index -1 hides the box.
        FilterVisibility = filterOptions is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        _filterBox.ItemsSource = filterOptions is { Count: > 0 } ? new[] { "Все" }.Concat(filterOptions).ToArray() : null;
        _filterBox.SelectedIndex = filterOptions is { Count: > 0 } ? 0 : -1;
        _filterBox.Visibility = FilterVisibility;
        _resetButton.Content = resetCaption;
        // Relisting sets the preset box index, which raises SelectionChanged. ApplySelectedPreset
        // then finds the editor's own id and does nothing.
        ShowPresets();
        var presetVisibility = _editor is null ? Visibility.Collapsed : Visibility.Visible;

        // The rows are copied, and the pin toggle is shown only when freezing is allowed.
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
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = presetVisibility, Children = { _presetBox, _savePresetButton, _deletePresetButton } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = presetVisibility, Children = { _presetNameBox, _copyPresetButton, _renamePresetButton } },
                new TextBlock { Text = listCaption, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _searchBox, _filterBox, _resetButton } },
                _list,
                _errorText,
            },
        };
    }

    public IReadOnlyList<DataTableColumnEditorRow> GetRows() => _rows.ToArray();

    public IReadOnlyList<TableColumnPreset> GetUserPresets() => _editor?.GetUserPresets() ?? [];

    /// <summary>
    /// A typed preset name is saved as a new preset of the current rows; an invalid name keeps the
    /// dialog open with the reason shown under the list.
    /// </summary>
    public bool TryValidateWithInlineErrors()
    {
        _errorText.Text = "";
        // Without a preset editor or a typed name, there is nothing to save and the dialog may
        // close.
        if (_editor is null || _presetNameBox.Text.Trim().Length == 0)
            return true;

        // The on-screen rows are taken as a snapshot first, so the new preset stores what the user
        // sees.
        _editor.SetColumns(TableColumnPresetMapper.Snapshot(_rows));
        if (!_editor.TryCreate(_presetNameBox.Text, false, out var error))
        {
            _errorText.Text = error;
            return false;
        }
        // Clearing the name turns the apply caption back and keeps a second validation from
        // creating the preset again.
        _presetNameBox.Text = "";
        return true;
    }

    private void ApplySelectedPreset()
    {
        // This guards against index -1 from a cleared box and against an index outside the current
        // choice list.
        if (_editor is null || _catalog is null || _presetBox.SelectedIndex < 0 || _presetBox.SelectedIndex >= _choices.Count)
            return;
        var id = _choices[_presetBox.SelectedIndex].Id;
        // Relisting the presets reselects the editor's own choice, which changes nothing.
        if (id == _editor.SelectedId)
            return;

        // Picking a preset replaces the columns on screen, as the toolbar's preset menu does.
        _editor.TrySelect(id, discardChanges: true);
        // Built from the editor's state after the selection, so the columns come from the chosen
        // preset.
        var preset = new TableColumnPreset { Id = id, Name = _editor.SelectedName, Columns = _editor.Columns };
        // The preset is mapped onto the current rows through the catalog. ReplaceRows then copies
        // the result.
        ReplaceRows(TableColumnPresetMapper.Apply(_rows, preset, _catalog));
        _errorText.Text = "";
        UpdatePresetButtons();
        PresetStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SaveSelectedPreset()
    {
        if (_editor is null) return;
        // Saving writes the on-screen columns into the selected preset before relisting.
        _editor.SetColumns(TableColumnPresetMapper.Snapshot(_rows));
        _editor.SaveSelected();
        _errorText.Text = "";
        ShowPresets();
    }

    private void RenameSelectedPreset()
    {
        if (_editor is null) return;
        // The new name is taken from the name box. On failure, the editor's reason is shown and
        // the box keeps its text.
        if (!_editor.TryRename(_presetNameBox.Text, out var error))
        {
            _errorText.Text = error;
            return;
        }
        _errorText.Text = "";
        _presetNameBox.Text = "";
        ShowPresets();
    }

    private void DeleteSelectedPreset()
    {
        if (_editor is null) return;
        // The columns on screen stay and become the «current setting».
        _editor.SetColumns(TableColumnPresetMapper.Snapshot(_rows));
        _editor.DeleteSelected();
        _errorText.Text = "";
        ShowPresets();
    }

    private void ShowPresets()
    {
        if (_editor is null) return;
        _choices = _editor.Choices;
        _presetBox.ItemsSource = _choices.Select(choice => choice.Name).ToArray();
        // IndexOf gives -1 when the selected id is not among the choices, which leaves the box
        // showing its placeholder.
        _presetBox.SelectedIndex = _choices.Select(choice => choice.Id).ToList().IndexOf(_editor.SelectedId);
        UpdatePresetButtons();
    }

    private void UpdatePresetButtons()
    {
        // With no editor, canEdit is false and all three buttons stay disabled.
        var canEdit = _editor?.CanEditSelected == true;
        _savePresetButton.IsEnabled = canEdit;
        _deletePresetButton.IsEnabled = canEdit;
        _renamePresetButton.IsEnabled = canEdit;
    }

    private void ReplaceRows(IEnumerable<DataTableColumnEditorRow> source)
    {
        // The allow-freeze choice is not stored, so it is read from the current rows. An empty
        // list falls back to Visible.
        var pinVisibility = _rows.FirstOrDefault()?.PinVisibility ?? Visibility.Visible;
        _rows.Clear();
        foreach (var row in source)
        {
            var copy = row.Copy();
            copy.PinVisibility = pinVisibility;
            _rows.Add(copy);
        }
        // Setting the text to "" raises TextChanged only if it was not already empty. The explicit
        // rebuild below covers that case.
        _searchBox.Text = "";
        RebuildVisibleRows();
    }

    private void RebuildVisibleRows()
    {
        var needle = _searchBox.Text.Trim();
        // Index 0 is the "all" entry, so it means no group filter.
        var group = _filterBox.SelectedIndex > 0 ? _filterBox.SelectedItem as string : null;
        _visibleRows.Clear();
        foreach (var row in _rows)
        {
            // Names and group keys are compared ignoring case under the current culture. A row
            // must pass both the search and the group.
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
        // The drag left the same instances in a new order. They are copied back only when the view
        // holds every row.
        if (_visibleRows.Count != _rows.Count) return;
        _rows.Clear();
        foreach (var row in _visibleRows) _rows.Add(row);
    }
}
