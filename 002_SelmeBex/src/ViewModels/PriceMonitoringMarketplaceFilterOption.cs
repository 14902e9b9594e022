/*
 * Pairs an optional marketplace with its display name for filtering.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.ViewModels;

public sealed record PriceMonitoringMarketplaceFilterOption(
    MarketplaceKind? Marketplace,
    string Name);
