/*
 * Immutable data carriers for marketplace analytics sync: a store's date range with its sync
 * state, timestamps, error and optional raw snapshot; a store's product catalog snapshot; and
 * event arguments carrying a store and date range.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

public sealed record MarketplaceAnalyticsPeriod
{
    public required string StoreId { get; init; }
    public required string StoreName { get; init; }
    public required MarketplaceKind Marketplace { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    public required MarketplaceAnalyticsSyncState State { get; init; }
    public DateTimeOffset? RequestedAt { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null, so it stays empty unless an error is set.
    /// </summary>
    public string Error { get; init; } = "";
    public MarketplaceRawAnalyticsSnapshot? RawSnapshot { get; init; }
}

public sealed record MarketplaceAnalyticsCatalogSnapshot
{
    public required string StoreId { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unset catalog reads as empty instead of null.
    /// </summary>
    public IReadOnlyList<OzonProductCatalogItem> Products { get; init; } = [];
}

public sealed class MarketplaceAnalyticsChangedEventArgs : EventArgs
{
    public required string StoreId { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
}
