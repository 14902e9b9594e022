/*
 * Holds a fixed list of column definitions, indexes them by key for lookups, and builds starting
 * layouts from the per-column defaults. Lookups with an unknown key return null from Find, leave
 * widths unchanged and report the column as not frozen; only Require throws. Both layout builders
 * place frozen-by-default columns first and number positions from zero.
 */
namespace SelmeBex.Domain.Tables;

/// <summary>
/// Describes column behaviour without any WinUI, database, or DataGrid types.
/// </summary>
public sealed class TableColumnCatalog
{
    private readonly IReadOnlyDictionary<string, TableColumnDefinition> _byKey;

    public TableColumnCatalog(IReadOnlyList<TableColumnDefinition> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        All = columns;
        // ToDictionary throws on a duplicate or null Key, so every definition needs a distinct key
        // under ordinal, case-sensitive comparison.
        _byKey = columns.ToDictionary(column => column.Key, StringComparer.Ordinal);
        Keys = _byKey.Keys.ToHashSet(StringComparer.Ordinal);
    }

    public IReadOnlyList<TableColumnDefinition> All { get; }
    public IReadOnlySet<string> Keys { get; }

    public TableColumnDefinition? Find(string key) =>
        _byKey.TryGetValue(key, out var column) ? column : null;

    public TableColumnDefinition Require(string key) =>
        Find(key) ?? throw new InvalidOperationException("Неизвестный столбец таблицы: " + key);

    public double ClampWidth(string key, double width)
    {
        var column = Find(key);
        // The width is clamped only for a known column, so with the defaults of 70 and 420 a width
        // of 500 becomes 420, while an unknown key returns 500.
        return column is null ? width : Math.Clamp(width, column.MinWidth, column.MaxWidth);
    }

    public bool IsFrozenByDefault(string key) =>
        Find(key)?.IsFrozenByDefault ?? false;

    /// <summary>
    /// OrderBy on the negated flag sorts frozen columns (false) ahead of the others, and because it
    /// is stable, catalog order is kept within each group; for A unfrozen and B frozen, B gets
    /// Order 0 and A gets Order 1. Hidden columns are included, with IsVisible false.
    /// </summary>
    public IReadOnlyList<TableColumnLayout> FullLayout() =>
        All.OrderBy(column => !column.IsFrozenByDefault)
            .Select((column, index) => new TableColumnLayout
            {
                Key = column.Key,
                Order = index,
                IsVisible = column.IsVisibleByDefault,
                IsFrozen = column.IsFrozenByDefault,
                Width = column.DefaultWidth
            })
            .ToArray();

    /// <summary>
    /// Hidden columns are dropped before numbering, so the Order values stay consecutive among the
    /// visible columns only.
    /// </summary>
    public IReadOnlyList<TableColumnLayout> DefaultLayout() =>
        All.Where(column => column.IsVisibleByDefault)
            .OrderBy(column => !column.IsFrozenByDefault)
            .Select((column, index) => new TableColumnLayout
            {
                Key = column.Key,
                Order = index,
                IsVisible = true,
                IsFrozen = column.IsFrozenByDefault,
                Width = column.DefaultWidth
            })
            .ToArray();
}

public sealed record TableColumnDefinition
{
    public required string Key { get; init; }
    public required string DisplayName { get; init; }
    public string Description { get; init; } = "";
    public TableValueKind ValueKind { get; init; }
    public double DefaultWidth { get; init; } = 120;
    public bool IsVisibleByDefault { get; init; }
    public bool IsFrozenByDefault { get; init; }
    public double MinWidth { get; init; } = 70;
    public double MaxWidth { get; init; } = 420;
    public bool IsFilterable { get; init; } = true;
    /// <summary>
    /// Text columns are the only ones that cannot be sorted.
    /// </summary>
    public bool IsSortable => ValueKind != TableValueKind.Text;
}
