/*
 * Turns each DataTableCell in Cells into a ContentPresenter, using the cell's width and a template
 * from CellTemplateSelector. It then lays the cells out left to right, starting at minus
 * HorizontalOffset. Replacing Cells or the selector rebuilds all children. Changing the offset
 * only re-arranges them. The panel does not watch the collection itself, so the children reflect
 * its contents at the moment it was assigned.
 */
using System.Collections;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Controls.DataTable;

/// <summary>
/// Lays a row's scrolling cells side by side at their own widths, shifted left by
/// <see cref="HorizontalOffset"/>: one light panel per row instead of an ItemsControl.
/// </summary>
public sealed class DataTableCellsCanvas : Panel
{
    public static readonly DependencyProperty CellsProperty =
        DependencyProperty.Register(nameof(Cells), typeof(object), typeof(DataTableCellsCanvas), new PropertyMetadata(null, OnCellsChanged));

    /// <summary>
    /// This shares the Cells callback, so a selector set after the cells makes each cell pick its
    /// template again.
    /// </summary>
    public static readonly DependencyProperty CellTemplateSelectorProperty =
        DependencyProperty.Register(nameof(CellTemplateSelector), typeof(DataTemplateSelector), typeof(DataTableCellsCanvas), new PropertyMetadata(null, OnCellsChanged));

    /// <summary>
    /// An offset change only moves the children. Their widths stay the same, so no new measure is
    /// needed.
    /// </summary>
    public static readonly DependencyProperty HorizontalOffsetProperty =
        DependencyProperty.Register(nameof(HorizontalOffset), typeof(double), typeof(DataTableCellsCanvas), new PropertyMetadata(0d, (d, _) => ((DataTableCellsCanvas)d).InvalidateArrange()));

    public object? Cells
    {
        get => GetValue(CellsProperty);
        set => SetValue(CellsProperty, value);
    }

    public DataTemplateSelector? CellTemplateSelector
    {
        get => (DataTemplateSelector?)GetValue(CellTemplateSelectorProperty);
        set => SetValue(CellTemplateSelectorProperty, value);
    }

    public double HorizontalOffset
    {
        get => (double)GetValue(HorizontalOffsetProperty);
        set => SetValue(HorizontalOffsetProperty, value);
    }

    private static void OnCellsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var canvas = (DataTableCellsCanvas)sender;
        canvas.Children.Clear();
        // Null or non-enumerable Cells leave the canvas empty. Items that are not DataTableCell
        // are skipped.
        if (canvas.Cells is not IEnumerable cells)
            return;
        foreach (var cell in cells.OfType<DataTableCell>())
        {
            canvas.Children.Add(new ContentPresenter
            {
                Content = cell,
                ContentTemplate = canvas.CellTemplateSelector?.SelectTemplate(cell, canvas),
                Width = cell.Width,
            });
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        foreach (var child in Children)
        {
            // The infinite width keeps cells from being squeezed. Each presenter has a fixed
            // Width, so it measures to exactly its cell's width.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            width += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }
        // Cells of widths 100, 120 and 80 need 300. Given a finite 250, the panel reports 250;
        // given an infinite width, it reports 300. The height is that of the tallest cell.
        return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // With an offset of 50 and the widths above, the cells land at -50, 50 and 170.
        var left = -HorizontalOffset;
        foreach (var child in Children)
        {
            child.Arrange(new Rect(left, 0, child.DesiredSize.Width, finalSize.Height));
            left += child.DesiredSize.Width;
        }
        return finalSize;
    }
}
