/*
 * One period of a product trend, with revenue, units, profit and margin.
 */
using System;

namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceProductTrendPoint(
    DateOnly PeriodStart,
    string Label,
    decimal Revenue,
    decimal SalesUnits,
    decimal Profit,
    decimal Margin);
