/*
 * Immutable record bundling per-store summaries, per-product metrics and order, unit and revenue
 * totals; both lists default to empty.
 */
namespace SelmeBex.Domain.Marketplaces;

using System.Collections.Generic;

public sealed record MarketplaceComparisonReport
{
    public IReadOnlyList<MarketplaceStoreSummary> Stores { get; init; } = [];

    public IReadOnlyList<MarketplaceProductMetric> Products { get; init; } = [];

    public int Orders { get; init; }

    public int Units { get; init; }

    public decimal Revenue { get; init; }
}
