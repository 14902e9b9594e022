/*
 * Immutable records that carry supply-planning inputs to their consumers. One record holds general
 * catalog, order, sale, stock and finance rows, and one holds a separate catalog, snapshot and
 * finance set. A third pairs stock rows with the time they were captured.
 */
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Warehouse;

namespace SelmeBex.Services.SupplyExcel;

/// <summary>
/// Every collection defaults to empty and WarehouseBook to a new instance, so a result that sets
/// only Message still has no null lists.
/// </summary>
public sealed record SupplyPlanningDataResult
{
    public IReadOnlyList<SupplyProductCard> Products { get; init; } = [];
    public IReadOnlyList<SupplyOrderRecord> Orders { get; init; } = [];
    public IReadOnlyList<SupplySaleRecord> Sales { get; init; } = [];
    public IReadOnlyList<SupplyStockRecord> Stocks { get; init; } = [];
    public IReadOnlyList<RealizationRecord> FinanceRows { get; init; } = [];
    public IReadOnlyList<MarketplaceHistoryPeriod> OrderCoverage { get; init; } = [];
    public WarehouseBook WarehouseBook { get; init; } = new();
    public DateTimeOffset? UpdatedAt { get; init; }
    public bool HasHistoricalData { get; init; }
    public string Message { get; init; } = "";
}

public sealed record OzonSupplyPlanningDataResult
{
    public IReadOnlyList<OzonProductModel> Catalog { get; init; } = [];
    /// <summary>
    /// Unlike the collections, Snapshot has no default and stays null unless set.
    /// </summary>
    public OzonSupplySnapshot? Snapshot { get; init; }
    public IReadOnlyList<MarketplaceProductMetric> Economics { get; init; } = [];
    public WarehouseBook WarehouseBook { get; init; } = new();
    public DateTimeOffset? UpdatedAt { get; init; }
    public string Message { get; init; } = "";
    public DateOnly? PostingsFrom { get; init; }
    /// <summary>
    /// The default dictionary compares keys case-sensitively, so a SKU lookup must match the stored
    /// key's casing.
    /// </summary>
    public IReadOnlyDictionary<string, int> FbsStockBySku { get; init; } = new Dictionary<string, int>();
    public IReadOnlyList<OzonProfitabilityInput> FinanceInputs { get; init; } = [];
    public IReadOnlyList<MarketplaceHistoryPeriod> FinanceCoverage { get; init; } = [];
}

/// <summary>
/// Record equality compares Stocks by list reference, not by its contents.
/// </summary>
public sealed record SupplyAvailabilityStocks(
    IReadOnlyList<SupplyStockRecord> Stocks,
    DateTimeOffset CapturedAt);
