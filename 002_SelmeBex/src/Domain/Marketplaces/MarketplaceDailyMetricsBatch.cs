/*
 * Decides when buyer cashback values count as missing for Ozon, and defines per-product daily
 * metric rows, a batch of rows for a From–To range, and per-date coverage records, each tagged
 * with a DailyMetricAvailability.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceBuyerCashbackAvailability
{
    /// <summary>
    /// True only when the marketplace is Ozon and the key is one of the two buyer-cashback keys;
    /// any other marketplace or key gives false.
    /// </summary>
    public static bool IsProductValueMissing(MarketplaceKind marketplace, string key)
        => marketplace == MarketplaceKind.Ozon && key is "excel_product_buyer_cashback" or "excel_product_buyer_cashback_rate";

    /// <summary>
    /// Ozon data in either period makes the value missing even when another marketplace, or none,
    /// is selected.
    /// </summary>
    public static bool IsDashboardValueMissing(
        MarketplaceDashboardMetrics current,
        MarketplaceDashboardMetrics previous,
        MarketplaceKind? selectedMarketplace) =>
        selectedMarketplace == MarketplaceKind.Ozon || current.HasOzonData || previous.HasOzonData;
}

public sealed record MarketplaceDailyMetric
{
    /// <summary>
    /// Kept out of JSON output, so serialized rows carry no availability.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DailyMetricAvailability Availability { get; init; }

    public string StoreId { get; init; } = "";
    public MarketplaceKind Marketplace { get; init; }
    public string ProductId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public DateOnly Date { get; init; }
    public int Opens { get; init; }
    public int Carts { get; init; }
    public int Orders { get; init; }
    public int Units { get; init; }
    public int Buyouts { get; init; }
    public int Returns { get; init; }
    public int Cancellations { get; init; }
    public decimal Revenue { get; init; }

    /// <summary>
    /// False only when every counter and Revenue are zero; a row with just Returns = 1 still counts
    /// as movement.
    /// </summary>
    public bool HasMovement =>
        Opens != 0 || Carts != 0 || Orders != 0 || Units != 0 || Buyouts != 0
        || Returns != 0 || Cancellations != 0 || Revenue != 0;
}

public sealed record MarketplaceDailyMetricsBatch
{
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public IReadOnlyList<MarketplaceDailyMetric> Rows { get; init; } = Array.Empty<MarketplaceDailyMetric>();
    public DailyMetricAvailability Availability { get; init; }
}

public sealed record MarketplaceDailyCoverage(
    DateOnly Date,
    DailyMetricAvailability Availability,
    DateTimeOffset UpdatedAt);
