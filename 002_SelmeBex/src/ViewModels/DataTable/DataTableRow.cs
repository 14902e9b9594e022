/*
 * Represents one table row for binding, with its cells split into a frozen pane and a scrolling
 * pane. It tracks the horizontal offset and layout width that the table hands down, and passes
 * width, offset and column resizes on to any child rows. Child rows come from a factory that runs
 * once, the first time the row is expanded, or at once if it is built expanded. Each loaded child
 * takes the parent's current width and offset.
 */
using Microsoft.UI.Xaml;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelmeBex.ViewModels.DataTable;

public sealed class DataTableRow : INotifyPropertyChanged
{
    private readonly Func<IReadOnlyList<DataTableRow>>? _childFactory;
    private readonly int _childCount;
    private readonly string _childCaption;
    private readonly double _chromeWidth;
    private bool _childrenLoaded;
    private bool _isExpanded;
    private double _layoutWidth;
    private double _scrollingWidth;
    private double _scrollOffset;
    private bool? _canExpand;

    public DataTableRow(
        string rowKey,
        IReadOnlyList<DataTableCell> cells,
        double chromeWidth = 44)
        : this(rowKey, cells, 0, null, false, "", chromeWidth: chromeWidth)
    {
    }

    public ObservableCollection<DataTableRow> Children { get; } = [];

    public DataTableRow(
        string rowKey,
        IReadOnlyList<DataTableCell> cells,
        int childCount,
        Func<IReadOnlyList<DataTableRow>>? childFactory,
        bool isExpanded,
        string childCaption = "В разрезе размеров",
        double chromeWidth = 44)
    {
        RowKey = rowKey;
        Cells = cells;
        _chromeWidth = chromeWidth;
        _childCaption = childCaption;
        _childCount = childCount;
        _childFactory = childFactory;
        // The cells are split by IsFrozen only here, so changing a cell's flag later doesn't move
        // it between panes.
        FrozenCells = cells.Where(cell => cell.IsFrozen).ToArray();
        ScrollingCells = cells.Where(cell => !cell.IsFrozen).ToArray();
        // Cached, and refreshed only by ResizeColumn.
        _scrollingWidth = ScrollingCells.Sum(cell => cell.Width);
        _isExpanded = isExpanded;
        if (isExpanded)
            EnsureChildrenLoaded();
    }

    public string RowKey { get; }

    public IReadOnlyList<DataTableCell> Cells { get; }

    public IReadOnlyList<DataTableCell> FrozenCells { get; }

    public IReadOnlyList<DataTableCell> ScrollingCells { get; }

    public bool DrawsScrollingCells { get; init; }

    public bool UseFullScrollingCells => !DrawsScrollingCells;

    /// <summary>
    /// Negated so that content shifts left as the table scrolls right.
    /// </summary>
    public double ScrollingOffset => -_scrollOffset;

    public bool IsSummaryRow { get; init; }

    public bool IsSectionHeader { get; init; }

    public object? Model { get; init; }

    public bool IsPinned { get; init; }

    public double ScrollingWidth => _scrollingWidth;

    public double ChromeWidth => _chromeWidth;

    public double FrozenPaneWidth =>
        _chromeWidth + FrozenCells.Sum(cell => cell.Width);

    public Thickness ScrollingPaneMargin => new(FrozenPaneWidth, 0, 0, 0);

    // SizeChanged на вертикальном ScrollViewer уже исключает полосу прокрутки.
    // Меньшее значение превращает каждую строку в лишний горизонтальный скролл.
    public double ScrollingViewportWidth =>
        Math.Max(0, _layoutWidth - FrozenPaneWidth);

    public Thickness ScrollingScrollMargin => new(_scrollOffset, 0, 0, 0);

    /// <summary>
    /// Moves under half a unit are ignored. The offset also reaches collapsed children, so they are
    /// aligned when they are shown.
    /// </summary>
    public void ApplyViewport(double scrollOffset)
    {
        if (Math.Abs(_scrollOffset - scrollOffset) < 0.5)
            return;
        _scrollOffset = scrollOffset;
        OnPropertyChanged(nameof(ScrollingScrollMargin));
        OnPropertyChanged(nameof(ScrollingOffset));
        foreach (var child in Children)
            child.ApplyViewport(scrollOffset);
    }

    public double LayoutWidth
    {
        // An unset width reads as NaN, which XAML treats as automatic sizing for a bound Width.
        get => _layoutWidth > 0 ? _layoutWidth : double.NaN;
        set
        {
            if (value <= 0 || Math.Abs(_layoutWidth - value) < 0.5)
                return;
            _layoutWidth = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ScrollingViewportWidth));
            foreach (var child in Children)
                child.LayoutWidth = value;
        }
    }

    public bool HasChildren => _childCount > 0;

    public bool CanExpand
    {
        // A value given at initialization overrides the default, which is whether any children are
        // declared.
        get => _canExpand ?? HasChildren;
        init => _canExpand = value;
    }

    public Visibility ExpanderVisibility =>
        CanExpand ? Visibility.Visible : Visibility.Collapsed;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
                return;
            _isExpanded = value;
            // Children load on the first expand only; collapsing keeps them in memory.
            if (value)
                EnsureChildrenLoaded();
            OnPropertyChanged();
            OnPropertyChanged(nameof(ExpansionGlyph));
            OnPropertyChanged(nameof(ChildRowsVisibility));
        }
    }

    public bool UsesPlusExpander { get; init; }

    public string ExpansionGlyph =>
        UsesPlusExpander
            ? _isExpanded ? "\uE738" : "\uE710"
            : _isExpanded ? "\uE70D" : "\uE76C";

    public Visibility ChildRowsVisibility =>
        _isExpanded ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The count is formatted with the current culture's group separators, for example 1234 becomes
    /// "1,234" in English.
    /// </summary>
    public string ChildHeader => $"{_childCaption} ({_childCount:N0})";

    public Visibility ChildHeaderVisibility =>
        HasChildren && CanExpand ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// For example, "product:42" gives "42". Any other key gives an empty string, which hides the
    /// pin and hide actions.
    /// </summary>
    public string ProductKey =>
        RowKey.StartsWith("product:", StringComparison.Ordinal)
            ? RowKey["product:".Length..]
            : "";

    public string PinCaption =>
        IsPinned ? "Открепить" : "Закрепить наверх";

    public Visibility PinVisibility =>
        ProductKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool CanHide { get; init; }

    public Visibility HideVisibility =>
        CanHide && ProductKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public void ResizeColumn(int columnIndex, double width)
    {
        // An out-of-range index leaves this row's cells alone, but the call still reaches the
        // children and refreshes the widths.
        if (columnIndex >= 0 && columnIndex < Cells.Count)
            Cells[columnIndex].Resize(width);
        foreach (var child in Children)
            child.ResizeColumn(columnIndex, width);
        // Recomputed over all scrolling cells, because the resized cell may sit in either pane.
        _scrollingWidth = ScrollingCells.Sum(cell => cell.Width);
        OnPropertyChanged(nameof(ScrollingWidth));
        OnPropertyChanged(nameof(FrozenPaneWidth));
        OnPropertyChanged(nameof(ScrollingPaneMargin));
        OnPropertyChanged(nameof(ScrollingViewportWidth));
    }

    private void EnsureChildrenLoaded()
    {
        if (_childrenLoaded || _childFactory is null)
            return;
        // Set before the factory runs, so the factory is called at most once. Because child
        // LayoutWidth ignores zero, children loaded before the first layout stay unsized until the
        // parent's width is set.
        _childrenLoaded = true;
        foreach (var child in _childFactory())
        {
            child.LayoutWidth = _layoutWidth;
            child.ApplyViewport(_scrollOffset);
            Children.Add(child);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

}
