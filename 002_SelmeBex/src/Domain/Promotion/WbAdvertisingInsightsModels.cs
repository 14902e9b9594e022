/*
 * Immutable records that carry an advertising report: one totals record, per-product rows and
 * per-zone bid rows, grouped under a report record. Product rows compute their two spend ratios
 * each time they are read. Product and zone rows expose text properties that format money with two
 * decimals and a ruble sign in the current culture. Nothing here computes values across records;
 * the report only holds them, with empty lists by default.
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

public sealed record WbAdvertisingInsightsTotals
{
    public decimal TotalRevenue { get; init; }
    public decimal AdvertisingRevenue { get; init; }
    public decimal EstimatedOrganicRevenue { get; init; }
    public decimal AdvertisingSpend { get; init; }
    public decimal TacOs { get; init; }
    public decimal AdvertisingDrr { get; init; }
    public decimal EstimatedOrganicShare { get; init; }
    public int AdvertisingOrders { get; init; }
}

public sealed record WbAdvertisingProductInsight
{
    public long NmId { get; init; }
    public string Name { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public decimal TotalRevenue { get; init; }
    public decimal AdvertisingRevenue { get; init; }
    public decimal EstimatedOrganicRevenue { get; init; }
    public decimal AdvertisingSpend { get; init; }
    public decimal TotalUnits { get; init; }
    public int AdvertisingOrders { get; init; }
    public int CampaignCount { get; init; }
    /// <summary>
    /// Ratio of spend to all revenue, not a percentage: spend 500 over revenue 4000 gives 0.125,
    /// and zero revenue gives 0 instead of throwing.
    /// </summary>
    public decimal TacOs => Divide(AdvertisingSpend, TotalRevenue);
    public decimal AdvertisingDrr => Divide(AdvertisingSpend, AdvertisingRevenue);

    public string NmIdText => NmId > 0 ? NmId.ToString(CultureInfo.InvariantCulture) : "—";
    /// <summary>
    /// Falls back from Name to VendorCode to the nmID label, treating whitespace-only strings as
    /// missing.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Name)
        ? Name
        : !string.IsNullOrWhiteSpace(VendorCode) ? VendorCode : $"nmID {NmId}";
    public string TotalRevenueText => Money(TotalRevenue);
    public string AdvertisingRevenueText => Money(AdvertisingRevenue);
    public string EstimatedOrganicRevenueText => Money(EstimatedOrganicRevenue);
    public string AdvertisingSpendText => Money(AdvertisingSpend);
    public string TacOsText => Percent(TacOs);
    public string AdvertisingDrrText => Percent(AdvertisingDrr);
    public string OrdersText => $"{AdvertisingOrders:N0} рекл. · {TotalUnits:N0} продаж";

    /// <summary>
    /// Returns 0 when the denominator is zero, because dividing a decimal by zero throws
    /// DivideByZeroException.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) =>
        denominator == 0 ? 0m : numerator / denominator;

    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// P1 multiplies by 100, so 0.125 is shown as 12.5 with the current culture's percent sign.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}

public sealed record WbAdvertisingZoneInsight
{
    public string Zone { get; init; } = "";
    public int CampaignCount { get; init; }
    public int ProductCount { get; init; }
    public decimal AverageBidRubles { get; init; }
    public decimal MinimumBidRubles { get; init; }
    public decimal MaximumBidRubles { get; init; }
    public string CampaignCountText => CampaignCount.ToString("N0", CultureInfo.CurrentCulture);
    public string ProductCountText => ProductCount.ToString("N0", CultureInfo.CurrentCulture);
    public string AverageBidText => Money(AverageBidRubles);
    /// <summary>
    /// A zone with no products shows a dash instead of a meaningless 0.00–0.00 range.
    /// </summary>
    public string BidRangeText => ProductCount == 0 ? "—" : Money(MinimumBidRubles) + "–" + Money(MaximumBidRubles);
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
}

public sealed record WbAdvertisingInsightsReport
{
    public WbAdvertisingInsightsTotals Totals { get; init; } = new();
    /// <summary>
    /// Defaults to an empty array so consumers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<WbAdvertisingProductInsight> Products { get; init; } = Array.Empty<WbAdvertisingProductInsight>();
    public IReadOnlyList<WbAdvertisingZoneInsight> Zones { get; init; } = Array.Empty<WbAdvertisingZoneInsight>();
    public decimal ProductRevenueCoverage { get; init; }
}
