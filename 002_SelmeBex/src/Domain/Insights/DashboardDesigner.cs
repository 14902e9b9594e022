namespace SelmeBex.Domain.Insights;

/// <summary>Visibility, order and tile width for a dashboard metric.</summary>
public sealed record DashboardMetricLayout
{
    public required string Key { get; init; }
    /// <summary>
    /// Unset layouts all default to 0 and share one position value.
    /// </summary>
    public int Order { get; init; }
    public bool IsVisible { get; init; } = true;
    public DashboardWidgetSize Size { get; init; } = DashboardWidgetSize.Standard;
    /// <summary>
    /// Each bound is optional and set independently of the other.
    /// </summary>
    public decimal? AlertBelow { get; init; }
    public decimal? AlertAbove { get; init; }
}

/// <summary>A section-local filter override.</summary>
public sealed record DashboardWidgetFilter
{
    public required string SectionKey { get; init; }
    /// <summary>False pins this section to its own marketplace and product filter.</summary>
    public bool UseGlobalFilters { get; init; } = true;
    public int MarketplaceFilterIndex { get; init; }
    public string StoreId { get; init; } = "";
    public string ProductSearch { get; init; } = "";
}

/// <summary>Column layout for a dashboard columns table.</summary>
public sealed record DashboardTableColumnLayout
{
    public required string Key { get; init; }
    public int Order { get; init; }
    public bool IsVisible { get; init; } = true;
    /// <summary>
    /// Null is a third state, distinct from an explicit false, so a missing freezing choice can be
    /// told apart from an unfrozen column.
    /// </summary>
    public bool? IsFrozen { get; init; }
    public double Width { get; init; } = 110;
}
