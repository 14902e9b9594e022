/*
 * Header view model for one table column. It turns init-only settings such as value kind, sort
 * flags, editability and filter state into the visibilities, margins, widths and accessible texts
 * that a header template binds to. Text columns never sort: SortState is forced to None for them,
 * which hides every sort indicator and the sort action, so their header action only filters. Only
 * width can change after creation, through Resize, which also notifies HeaderTextMaxWidth because
 * that value depends on Width.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels.DataTable;

public sealed class DataTableColumn : INotifyPropertyChanged
{
    private double _width;

    public required string Key { get; init; }

    public required string Name { get; init; }

    public string Description { get; init; } = "";

    public TableValueKind ValueKind { get; init; }

    public bool IsFilterActive { get; init; }

    public bool IsSorted { get; init; }

    public bool SortDescending { get; init; }

    public bool IsFrozen { get; init; }

    public bool IsEditable { get; init; }

    public Visibility EditActionVisibility =>
        IsEditable
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool IsValueEditable { get; init; }

    public Visibility ValueEditableHeaderVisibility =>
        IsValueEditable
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string EditToolTip => "Изменить столбец: " + Name;

    public string EditAutomationName => EditToolTip;

    public string DragAutomationName => "Перетащить столбец " + Name;

    /// <summary>
    /// Editable headers start the title 26 units from the left instead of 8.
    /// </summary>
    public Thickness HeaderTitleMargin => IsEditable
        ? new Thickness(26, 0, 2, 0)
        : new Thickness(8, 0, 2, 0);

    public bool IsWeekend { get; init; }

    public Visibility WeekendHeaderVisibility =>
        IsWeekend ? Visibility.Visible : Visibility.Collapsed;

    public Visibility WeekdayHeaderVisibility =>
        IsWeekend ? Visibility.Collapsed : Visibility.Visible;

    public double Width
    {
        get => _width;
        init => _width = value;
    }

    public string DisplayName => Name;

    /// <summary>
    /// Subtracts a fixed 50, then 24 more for an editable column and 12 more when a sort indicator
    /// shows, and clamps at 0. For example, Width 150 on an editable, sorted column gives 150 − 50
    /// − 24 − 12 = 64; Width 60 gives 0.
    /// </summary>
    public double HeaderTextMaxWidth => Math.Max(
        0,
        Width - 50
            - (IsEditable ? 24 : 0)
            - (SortIndicatorVisibility == Visibility.Visible ? 12 : 0));

    /// <summary>
    /// The help icon needs a non-empty description and is hidden on editable columns.
    /// </summary>
    public Visibility HelpVisibility =>
        Description.Length > 0 && !IsEditable ? Visibility.Visible : Visibility.Collapsed;

    public string HelpToolTip => Description;

    public string HelpAutomationName => "Что показывает столбец «" + Name + "»";

    public string ResizeAutomationName => "Изменить ширину столбца " + Name;

    public string HeaderActionGlyph => "\uE71C";

    /// <summary>
    /// Columns that can sort name both sorting and filtering in the tooltip; text columns name only
    /// the filter.
    /// </summary>
    public string HeaderActionToolTip => SortActionVisibility == Visibility.Visible
        ? "Сортировка и фильтр: " + Name
        : "Фильтр: " + Name;

    public string HeaderActionAutomationName => HeaderActionToolTip;

    public string FilterMenuCaption => ValueKind != TableValueKind.Text
        ? "Диапазон значений…"
        : "Фильтр…";

    public Visibility FilterActionVisibility =>
        IsFilterable
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Defaults to true, so a column is filterable unless it is created with false.
    /// </summary>
    public bool IsFilterable { get; init; } = true;

    /// <summary>
    /// Editable columns never show the header action; otherwise it appears when filtering or
    /// sorting is available.
    /// </summary>
    public Visibility HeaderActionVisibility =>
        !IsEditable && (IsFilterable || SortActionVisibility == Visibility.Visible)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility SortIndicatorVisibility =>
        SortState == TableSortState.None ? Visibility.Collapsed : Visibility.Visible;

    public Visibility SortDescendingIndicatorVisibility =>
        SortState == TableSortState.Descending ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SortAscendingIndicatorVisibility =>
        SortState == TableSortState.Ascending ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SortResetVisibility => SortIndicatorVisibility;

    public Visibility SortActionVisibility =>
        ValueKind != TableValueKind.Text ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Non-text columns pass IsSorted and SortDescending to TableSortPolicy.Resolve; for text
    /// columns the flags are ignored.
    /// </summary>
    public TableSortState SortState => ValueKind == TableValueKind.Text
        ? TableSortState.None
        : TableSortPolicy.Resolve(IsSorted, SortDescending);

    public Visibility HeaderActionActiveVisibility =>
        IsFilterActive
            ? Visibility.Visible
            : Visibility.Collapsed;

    public void Resize(double width)
    {
        // Uses the same 0.01 threshold as DataTableCell.Resize, so small width differences raise
        // no notifications.
        if (Math.Abs(_width - width) < 0.01)
            return;

        _width = width;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Width)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HeaderTextMaxWidth)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
