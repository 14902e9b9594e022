/*
 * Builds the column catalog for the operational table: a frozen product column first, then one
 * column per metric from OperationalMetricCatalog in its order. Each metric column maps its unit
 * to a table value kind and takes a width from its unit and display-name length.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Operational;

/// <summary>Колонки таблицы оперативного анализа: товар и метрики каталога.</summary>
public static class OperationalTableColumns
{
    public const string ProductKey = "operational_product";
    public const string SectionKey = "operational.metrics";

    private static readonly TableColumnDefinition Product = new()
    {
        Key = ProductKey,
        DisplayName = "Товар / артикул",
        Description = "Название товара, артикул продавца, nmID и площадка.",
        ValueKind = TableValueKind.Text,
        DefaultWidth = 260,
        IsVisibleByDefault = true,
        IsFrozenByDefault = true,
        MinWidth = 180,
        MaxWidth = 460,
        IsFilterable = false
    };

    /// <summary>
    /// Product is declared above Catalog, so static initialization sets it before this collection
    /// expression reads it.
    /// </summary>
    public static TableColumnCatalog Catalog { get; } = new([Product, .. OperationalMetricCatalog.All.Select(Column)]);

    /// <summary>
    /// Ordinal, case-sensitive comparison.
    /// </summary>
    public static bool IsProductColumn(string key) =>
        string.Equals(key, ProductKey, StringComparison.Ordinal);

    // Текстовые колонки шире обычных метрик – иначе значения прячутся за многоточием.
    public static double ColumnWidth(OperationalMetricDefinition metric) =>
        metric.Unit is OperationalMetricUnit.Text ? 260
        : metric.DisplayName.Length < 34 ? 150
        : 190;

    /// <summary>
    /// Any unit other than Money, Percent or Text falls back to Quantity.
    /// </summary>
    public static TableValueKind ValueKind(OperationalMetricUnit unit) => unit switch
    {
        OperationalMetricUnit.Money => TableValueKind.Money,
        OperationalMetricUnit.Percent => TableValueKind.Percent,
        OperationalMetricUnit.Text => TableValueKind.Text,
        _ => TableValueKind.Quantity
    };

    /// <summary>
    /// Metric columns put the group name in Description and use limits of 90 to 420. Example: a
    /// non-text metric with a 20-character name gets width 150, and one with 40 characters gets
    /// 190.
    /// </summary>
    private static TableColumnDefinition Column(OperationalMetricDefinition metric) => new()
    {
        Key = metric.Key,
        DisplayName = metric.DisplayName,
        Description = metric.GroupName,
        ValueKind = ValueKind(metric.Unit),
        DefaultWidth = ColumnWidth(metric),
        IsVisibleByDefault = metric.IsVisibleByDefault,
        MinWidth = 90,
        MaxWidth = 420
    };
}
