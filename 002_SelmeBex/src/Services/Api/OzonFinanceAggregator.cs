/*
 * Holds the types used to sum finance data for each SKU and calendar month. OzonFinanceKey
 * identifies a bucket and OzonFinanceAggregate holds that bucket's mutable totals. Each aggregate
 * owns a MarketplaceMetricBreakdownAccumulator that collects named, non-zero amounts per metric
 * kind. ToItems hands the collected items to MarketplaceMetricBreakdowns.Merge to combine them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Api;

/// <summary>
/// As a record struct it compares by value, so it can key a dictionary of aggregates directly.
/// </summary>
public readonly record struct OzonFinanceKey(
    string Sku,
    int Year,
    int Month);

public readonly record struct OzonAccrualTypeInfo(
    string Name,
    string Description);

public sealed class OzonFinanceAggregate
{
    public string ProductName { get; set; } = "";
    public decimal OrderRevenue { get; set; }
    public decimal ReturnRevenue { get; set; }
    public decimal RealizationAmount { get; set; }
    public bool HasAccruals { get; set; }
    public int SoldUnits { get; set; }
    public int ReturnedUnits { get; set; }
    public int NotBuyoutUnits { get; set; }
    public decimal MarketplaceDiscount { get; set; }
    public decimal Coinvestment { get; set; }
    public decimal Commission { get; set; }
    public decimal Acquiring { get; set; }
    public decimal Logistics { get; set; }
    public decimal DeliveryLogistics { get; set; }
    public decimal ReturnLogistics { get; set; }
    public decimal Storage { get; set; }
    public decimal Advertising { get; set; }
    public decimal OtherExpenses { get; set; }
    public decimal Compensation { get; set; }
    public decimal CompensationWithPoints { get; set; }
    public decimal CompensationWithoutPoints { get; set; }
    public decimal Payout { get; set; }
    public decimal UtilizationUnits { get; set; }
    public decimal UtilizationDeduction { get; set; }
    /// <summary>
    /// Get-only, so each aggregate keeps the same accumulator for its whole life.
    /// </summary>
    public MarketplaceMetricBreakdownAccumulator Breakdowns { get; } = new();
}

public sealed class MarketplaceMetricBreakdownAccumulator
{
    private readonly List<MarketplaceMetricBreakdownItem> _items = [];

    public void Add(MarketplaceMetricBreakdownKind kind, string? name, decimal amount)
    {
        // Zero amounts are dropped, so they never produce a breakdown line.
        if (amount == 0m)
        {
            return;
        }

        // A missing or blank name falls back to a fixed label, and other names are trimmed. Each
        // call records one operation.
        _items.Add(new MarketplaceMetricBreakdownItem
        {
            Kind = kind,
            Name = string.IsNullOrWhiteSpace(name) ? "Другие операции" : name.Trim(),
            Amount = amount,
            Operations = 1,
        });
    }

    /// <summary>
    /// Items are kept in the order they were added until this call combines them.
    /// </summary>
    public IReadOnlyList<MarketplaceMetricBreakdownItem> ToItems() =>
        MarketplaceMetricBreakdowns.Merge(_items);
}
