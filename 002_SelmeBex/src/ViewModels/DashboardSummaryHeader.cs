/*
 * Data shapes for the dashboard summary table and the drilldown list. Headers and cells carry text
 * and a column width. Summary rows turn their total, expand and child flags into toggle
 * visibility, glyph, tooltip and indent for binding. Drilldown rows build a one-line ranked
 * description.
 */
namespace SelmeBex.ViewModels;

public sealed class DashboardSummaryHeader
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public double Width { get; init; }
}

public sealed class DashboardSummaryCell
{
    public required string Text { get; init; }
    public double Width { get; init; }
}

public sealed record DashboardSummaryRow
{
    public bool IsTotal { get; init; }
    public string RowKey { get; init; } = "";
    public bool HasChildren { get; init; }
    public bool IsExpanded { get; init; }
    public bool IsChild { get; init; }
    public IReadOnlyList<DashboardSummaryCell> Cells { get; init; } = [];
    /// <summary>
    /// The toggle is collapsed for rows without children, so leaf and total rows show no expander.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility ToggleVisibility =>
        HasChildren ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public string ToggleGlyph => IsExpanded ? "\uE70D" : "\uE70E";
    public string ToggleTooltip => IsExpanded ? "Скрыть маркетплейсы" : "Показать маркетплейсы";
    /// <summary>
    /// Child rows are indented 16 units on the left under their parent, and other rows get no
    /// margin.
    /// </summary>
    public Microsoft.UI.Xaml.Thickness ContentMargin => IsChild ? new(16, 0, 0, 0) : new(0);
}

public sealed class DashboardDrilldownRow
{
    public int Position { get; init; }
    public required string ProductId { get; init; }
    public required string ProductName { get; init; }
    public required string StoreName { get; init; }
    public required string MarketplaceName { get; init; }
    public decimal Value { get; init; }
    public required string ValueText { get; init; }
    public decimal Share { get; init; }
    /// <summary>
    /// Share uses the P1 percent format, so 0.125 shows as about 12.5% in the current culture's
    /// percent style.
    /// </summary>
    public string DisplayText => $"{Position}. {ProductName} · {MarketplaceName} · {StoreName} · {ValueText} · {Share:P1}";
}
