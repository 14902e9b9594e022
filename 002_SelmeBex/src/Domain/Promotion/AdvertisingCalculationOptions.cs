/*
 * Immutable record of settings: a set of campaign ids, a target profit share, a period length in
 * days, and stock and funnel lookups keyed by nmId.
 */
using System.Collections.Generic;
namespace SelmeBex.Domain.Promotion;
public sealed record AdvertisingCalculationOptions
{
    /// <summary>
    /// Unlike the two dictionaries, this has no initializer, so it stays null unless it is set.
    /// </summary>
    public IReadOnlySet<long> CampaignsWithCompleteStatistics { get; init; }
    /// <summary>
    /// Defaults to 0.30 when not given in an initializer.
    /// </summary>
    public decimal TargetProfitShare { get; init; } = 0.30m;
    public int DaysInPeriod { get; init; }
    public IReadOnlyDictionary<long, int> StockUnitsByNmId { get; init; } = new Dictionary<long, int>();
    public IReadOnlyDictionary<long, AdvertisingCardFunnel> CardFunnelByNmId { get; init; } = new Dictionary<long, AdvertisingCardFunnel>();
}
