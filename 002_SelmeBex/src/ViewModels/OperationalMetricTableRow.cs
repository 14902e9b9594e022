using Microsoft.UI.Xaml.Media;

namespace SelmeBex.ViewModels;

/// <summary>Ячейка одного показателя операционной таблицы.</summary>
public sealed record OperationalMetricCell
{
    public required string Text { get; init; }
    /// <summary>
    /// Tooltip is required, so every metric cell has one, even if it is empty.
    /// </summary>
    public required string Tooltip { get; init; }
    /// <summary>Числовое значение для сумм и процентов; текстовые строки остаются пустыми.</summary>
    public decimal? NumericValue { get; init; }
    public Brush? Background { get; init; }
}

/// <summary>Строка одного товара, размера, показателя или периода.</summary>
public sealed record OperationalMetricTableRow
{
    public required string DisplayName { get; init; }
    public required string ArticleText { get; init; }
    public required string MarketplaceShortName { get; init; }
    /// <summary>
    /// PhotoUrl defaults to empty, not null, so rows without a photo can leave it unset.
    /// </summary>
    public string PhotoUrl { get; init; } = "";
    public required IReadOnlyList<OperationalMetricCell> Metrics { get; init; }
    public bool IsTotal { get; init; }
}
