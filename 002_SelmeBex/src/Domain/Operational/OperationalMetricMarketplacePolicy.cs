/*
 * Decides which metrics apply to which marketplace. Wildberries-only keys and WB placement metrics
 * are supported only for rows whose marketplace is "Wildberries" or "WB", ignoring case; every
 * other metric applies to every row, including rows with a null marketplace. ForProducts uses this
 * to trim the column list and ProductsForMetric to trim the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Operational;

/// <summary>Single authority for metric-to-marketplace applicability.</summary>
public static class OperationalMetricMarketplacePolicy
{
    public static bool IsWildberriesOnly(string key) => key is "transitions" or "carts" or "cart_conversion"
        or "order_conversion" or "organic_clicks" or "ads_summary_cpl";

    public static bool Supports(string key, string? marketplace)
        => !(IsWildberriesOnly(key) || OperationalWbPlacementCoverage.IsPlacementMetric(key))
           || string.Equals(marketplace, "Wildberries", StringComparison.OrdinalIgnoreCase)
           || string.Equals(marketplace, "WB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only Wildberries-only metrics lose a trailing " (WB)", which is the five characters cut by
    /// [..^5], so "Name (WB)" becomes "Name".
    /// </summary>
    public static string TableDisplayName(OperationalMetricDefinition metric)
        => IsWildberriesOnly(metric.Key) && metric.DisplayName.EndsWith(" (WB)", StringComparison.Ordinal)
            ? metric.DisplayName[..^5] : metric.DisplayName;

    /// <summary>
    /// A marketplace-specific metric survives only if at least one product is Wildberries, so an
    /// empty product list drops them all.
    /// </summary>
    public static IReadOnlyList<OperationalMetricDefinition> ForProducts(
        IEnumerable<OperationalMetricDefinition> metrics, IReadOnlyCollection<OperationalProductRow> products)
        => metrics.Where(metric => (!IsWildberriesOnly(metric.Key) && !OperationalWbPlacementCoverage.IsPlacementMetric(metric.Key))
                                   || products.Any(product => Supports(metric.Key, product.Marketplace)))
            .ToArray();

    public static OperationalProductRow[] ProductsForMetric(string key, IEnumerable<OperationalProductRow> products)
        => products.Where(product => Supports(key, product.Marketplace)).ToArray();
}
