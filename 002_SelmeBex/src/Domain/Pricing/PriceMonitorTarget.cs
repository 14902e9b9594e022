/*
 * Immutable record describing one price-monitoring target: which store, marketplace and product it
 * belongs to, the keyword or competitor it compares against, the region, and the outcome of its
 * latest attempt.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Pricing;

public sealed record PriceMonitorTarget
{
    /// <summary>
    /// Defaults to a fresh GUID written as 32 hex digits without hyphens, so each instance gets its
    /// own identifier unless one is supplied.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string StoreId { get; init; } = "";
    public MarketplaceKind Marketplace { get; init; }
    public PriceMonitoringMode Mode { get; init; }
    public long ProductId { get; init; }
    public string ProductName { get; init; } = "";
    public string ProductImageUrl { get; init; } = "";
    public string Keyword { get; init; } = "";
    public long CompetitorProductId { get; init; }
    public string CompetitorUrl { get; init; } = "";
    public string RegionName { get; init; } = "Москва";
    public int Destination { get; init; } = -1257786;
    public bool IsEnabled { get; init; } = true;
    /// <summary>
    /// DateTimeOffset.Now stamps the creation time with the running machine's local offset.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    public DateTimeOffset? LastAttemptAt { get; init; }
    public string LastError { get; init; } = "";
    public string LastTiming { get; init; } = "";
}
