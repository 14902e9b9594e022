/*
 * Defines two immutable records for saved dashboard layouts: a view bundling its filters, period,
 * section, metric and column layouts, table sorting, top list and chart settings, and a state
 * holding all views plus an optional active view id. Every property has a default, so an empty
 * initializer yields a usable view.
 */
using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.Insights;

public sealed record DashboardViewDefinition
{
    /// <summary>
    /// Used by both TableSortKey and TopMetricKey, so they start on the same metric.
    /// </summary>
    public const string DefaultTableSortKey = "profit";

    /// <summary>
    /// A view built without an Id gets a new Guid, while a with-expression copy keeps the source's
    /// Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Name { get; init; } = "Основной вид";

    public bool IsDefault { get; init; }

    public int MarketplaceFilterIndex { get; init; }

    public string StoreId { get; init; } = "";

    public string ProductSearch { get; init; } = "";

    public int PeriodDays { get; init; } = 14;

    /// <summary>
    /// Lists default to empty arrays, not null, so they can be enumerated without null checks.
    /// </summary>
    public IReadOnlyList<DashboardSectionLayout> Sections { get; init; } = Array.Empty<DashboardSectionLayout>();

    public IReadOnlyList<DashboardMetricLayout> Metrics { get; init; } = Array.Empty<DashboardMetricLayout>();

    public IReadOnlyList<DashboardWidgetFilter> WidgetFilters { get; init; } = Array.Empty<DashboardWidgetFilter>();

    public IReadOnlyList<DashboardTableColumnLayout> TableColumns { get; init; } = Array.Empty<DashboardTableColumnLayout>();

    public IReadOnlyList<DashboardTableColumnLayout> SummaryColumns { get; init; } = Array.Empty<DashboardTableColumnLayout>();

    public int SummaryGroupingIndex { get; init; }

    public string TableSortKey { get; init; } = DefaultTableSortKey;

    public bool TableSortDescending { get; init; } = true;

    public int TopCount { get; init; } = 5;

    public string TopMetricKey { get; init; } = DefaultTableSortKey;

    public string ChartMetricKey { get; init; } = "revenue";

    public string ChartDimensionKey { get; init; } = "marketplace";

    public string ChartAggregationKey { get; init; } = "week";

    public string ChartTypeKey { get; init; } = "bars";

    public bool ComparePreviousPeriod { get; init; } = true;
}

public sealed record DashboardCustomizationState
{
    /// <summary>
    /// Null means no active view; nothing here checks that the id matches an entry in Views.
    /// </summary>
    public Guid? ActiveViewId { get; init; }

    public IReadOnlyList<DashboardViewDefinition> Views { get; init; } = Array.Empty<DashboardViewDefinition>();
}
