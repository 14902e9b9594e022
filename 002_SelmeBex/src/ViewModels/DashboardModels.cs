/*
 * Defines the view-model shapes that the dashboard UI binds to: metric choices, store filter
 * options, trend chart points and series, store table rows, and marketplace breakdown and platform
 * rows. Most are init-only carriers of values that are already formatted. The breakdown and
 * platform rows turn raw decimals into text themselves, using the current culture and a ruble
 * suffix. Bar widths come from whoever builds the rows.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using System;
using System.Collections.Generic;

namespace SelmeBex.ViewModels;

public sealed record DashboardMetricOption(
    string Key,
    string Name,
    string Formula = "",
    MetricUnit Unit = MetricUnit.Number,
    MetricGrowthDirection GrowthDirection = MetricGrowthDirection.HigherIsBetter,
    bool IsCustom = false,
    Guid? MetricId = null);

public sealed record MarketplaceStoreFilterOption(string StoreId, string Name)
{
    public string DisplayName => Name;
}

public sealed class DashboardTrendPoint
{
    public required string Label { get; init; }

    /// <summary>
    /// Each entry may be null, so a point can carry no value for some positions.
    /// </summary>
    public required IReadOnlyList<decimal?> Values { get; init; }
}

public sealed class DashboardTrendSeries
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    public required Brush Stroke { get; init; }
}

public sealed class DashboardStoreRow
{
    public required string StoreName { get; init; }

    public required string MarketplaceText { get; init; }

    public required string MarketplaceInitial { get; init; }

    public required SolidColorBrush MarketplaceBrush { get; init; }

    public required string RevenueText { get; init; }

    public required string ProfitText { get; init; }

    public required string MarginText { get; init; }

    public required string UpdatedText { get; init; }
}

public sealed class MarketplaceBreakdownRow
{
    public required string Name { get; init; }

    /// <summary>
    /// Defaults to an empty array, so HasDetails is false unless child rows are supplied.
    /// </summary>
    public IReadOnlyList<MarketplaceBreakdownRow> Details { get; init; } = Array.Empty<MarketplaceBreakdownRow>();

    public bool HasDetails => Details.Count > 0;

    public decimal Amount { get; init; }

    public decimal Revenue { get; init; }

    public string AmountText => Amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// Share is Amount divided by Revenue, shown as a percentage with one decimal, so 250 of 1000
    /// gives 25.0%. Zero revenue shows a dash instead of dividing by zero.
    /// </summary>
    public string ShareText => Revenue == 0m
        ? "—"
        : (Amount / Revenue).ToString("P1", System.Globalization.CultureInfo.CurrentCulture);

    public double BarWidth { get; init; }

    public int? ChartColorIndex { get; init; }

    public bool IsOutcome { get; init; }
}

public sealed class MarketplacePlatformRow
{
    public MarketplaceKind Marketplace { get; init; }

    public required MarketplaceDashboardMetrics Metrics { get; init; }

    /// <summary>
    /// Any marketplace kind other than the two listed yields an empty string.
    /// </summary>
    public string MarketplaceText => Marketplace switch
    {
        MarketplaceKind.Wildberries => "Wildberries",
        MarketplaceKind.Ozon => "Ozon",
        _ => string.Empty
    };

    public string RevenueText => Metrics.Revenue.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// When profit is flagged missing, the availability helper supplies the text instead of a
    /// number.
    /// </summary>
    public string ProfitText => MarketplaceDashboardValueAvailability.IsMissing(Metrics, "profit")
        ? MarketplaceDashboardValueAvailability.MissingText(Metrics, "profit")
        : Metrics.Profit.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// Unlike profit, a missing margin is always a plain dash. Margin is a fraction, so 0.125
    /// displays as 12.5%.
    /// </summary>
    public string MarginText => MarketplaceDashboardValueAvailability.IsMissing(Metrics, "margin")
        ? "—"
        : Metrics.Margin.ToString("P1", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// These widths have setters, so they can still be changed after the row is created.
    /// </summary>
    public double RevenueBarWidth { get; set; }

    public double ProfitBarWidth { get; set; }
}
