/*
 * Immutable records describing advertising results, keyed per product in one record and per date
 * in another, plus a report that holds product rows next to report-level counts and money sums.
 * Every property is init-only, so values are fixed when each instance is built.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.Operational;

/// <summary>
/// Per-product advertising figures; text fields start as empty strings and Breakdowns as an empty
/// array, so an initializer that skips them leaves nothing null.
/// </summary>
public sealed record OperationalAdvertisingMetric
{
    public string ProductId { get; init; } = "";

    public string ProductName { get; init; } = "";

    public int Impressions { get; init; }

    public int Clicks { get; init; }

    public int Baskets { get; init; }

    public int Orders { get; init; }

    public int DirectOrders { get; init; }

    public int AssociatedOrders { get; init; }

    /// <summary>
    /// Defaults to true, so an initializer that omits it marks the figures as attributed.
    /// </summary>
    public bool HasOrderAttribution { get; init; } = true;

    public decimal Revenue { get; init; }

    public decimal OrderedAmount { get; init; }

    public decimal Spend { get; init; }

    public OperationalAdvertisingSegment SegmentFlags { get; init; }

    public IReadOnlyList<OperationalAdvertisingBreakdown> Breakdowns { get; init; } = Array.Empty<OperationalAdvertisingBreakdown>();
}

/// <summary>
/// Per-date counterpart with the same counters and defaults, without product identity or segment
/// flags.
/// </summary>
public sealed record OperationalAdvertisingDay
{
    public DateOnly Date { get; init; }

    public int Impressions { get; init; }

    public int Clicks { get; init; }

    public int Baskets { get; init; }

    public int Orders { get; init; }

    public int DirectOrders { get; init; }

    public int AssociatedOrders { get; init; }

    public bool HasOrderAttribution { get; init; } = true;

    public decimal Revenue { get; init; }

    public decimal OrderedAmount { get; init; }

    public decimal Spend { get; init; }

    public IReadOnlyList<OperationalAdvertisingBreakdown> Breakdowns { get; init; } = Array.Empty<OperationalAdvertisingBreakdown>();
}

public sealed record OperationalReport
{
    /// <summary>
    /// System.Text.Json skips this property both ways, so it is absent from written JSON and null
    /// after deserializing.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? TradingCapturedAt { get; init; }

    public DateTimeOffset? StockCapturedAt { get; init; }

    public IReadOnlyList<OperationalProductRow> Rows { get; init; } = Array.Empty<OperationalProductRow>();

    public int Orders { get; init; }

    public decimal OrderSum { get; init; }

    public int Buyouts { get; init; }

    public decimal BuyoutSum { get; init; }

    public int StockQuantity { get; init; }

    public int InWayToClient { get; init; }

    public int InWayFromClient { get; init; }

    public int Opens { get; init; }

    public int Carts { get; init; }

    public decimal AdSpend { get; init; }

    public decimal Profit { get; init; }

    /// <summary>
    /// Profit defaults to 0, so this flag tells a real zero apart from an unset value.
    /// </summary>
    public bool HasProfitData { get; init; }
}
