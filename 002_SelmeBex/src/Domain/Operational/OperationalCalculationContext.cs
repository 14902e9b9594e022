/*
 * An immutable record holding the inputs an operational calculation needs: the store, the date
 * range, stock and transit capture times, flags about advertising and history, trading days, and
 * economics references. Two derived flags check whether stock or transit data falls on the
 * period's last day, and ReferenceForDate picks the latest earlier reference that has sales.
 */
namespace SelmeBex.Domain.Operational;

public sealed record OperationalCalculationContext
{
    public string StoreId { get; init; } = "";

    public DateOnly? From { get; init; }

    public DateOnly? To { get; init; }

    public DateTimeOffset? StockCapturedAt { get; init; }

    public DateOnly? StockAsOfDate { get; init; }

    public IReadOnlyDictionary<DateOnly, int> StockDailyQuantities { get; init; }

    public IReadOnlyDictionary<DateOnly, DateTimeOffset> StockDailyCapturedAt { get; init; }

    public DateTimeOffset? TransitCapturedAt { get; init; }

    public bool HasTransitSource { get; init; }

    public bool HasMarketplaceDiscount { get; init; }

    public bool RequireHistoricalEconomics { get; init; }

    public bool AdvertisingIsEstimated { get; init; }

    /// <summary>
    /// These advertising flags default to true, so a context that leaves them unset assumes the
    /// data exists.
    /// </summary>
    public bool HasAdvertisingStatistics { get; init; } = true;

    public bool HasAdvertisingTrafficStatistics { get; init; } = true;

    public bool HasAdvertisingAttribution { get; init; } = true;

    public bool IsDay { get; init; }

    public IReadOnlyList<OperationalTradingDay> TradingDays { get; init; }

    public DateTimeOffset? TradingCapturedAt { get; init; }

    public DateTimeOffset? SalesCapturedAt { get; init; }

    public decimal? KnownMarketplaceDiscountRate { get; init; }

    public IReadOnlyList<OperationalSellerPriceObservation> SellerPriceObservations { get; init; } =
        Array.Empty<OperationalSellerPriceObservation>();

    public bool HasCompleteOrderHistory { get; init; } = true;

    public OperationalProductRow? SourceRow { get; init; }

    public IReadOnlyList<OperationalEconomicsReference> References { get; init; } =
        Array.Empty<OperationalEconomicsReference>();

    /// <summary>
    /// Needs To to be set, then either an exact as-of date match or a capture time whose local
    /// calendar day equals To.
    /// </summary>
    public bool HasStockAtPeriodEnd => To is { } to
        && (StockAsOfDate == to
            || StockCapturedAt is { } capturedAt
                && DateOnly.FromDateTime(capturedAt.LocalDateTime) == to);

    /// <summary>
    /// Uses the stock capture time when no transit time is set, but only when a transit source
    /// exists.
    /// </summary>
    public bool HasTransitAtPeriodEnd => HasTransitSource
        && To is { } to
        && (TransitCapturedAt ?? StockCapturedAt) is { } capturedAt
        && DateOnly.FromDateTime(capturedAt.LocalDateTime) == to;

    /// <summary>
    /// Returns null when no reference qualifies; a reference ending on the date itself is skipped
    /// because the comparison is strict.
    /// </summary>
    public OperationalEconomicsReference? ReferenceForDate(DateOnly date)
        => References
            .Where(value => value.To < date && value.SalesUnits > 0m)
            .OrderByDescending(value => value.To)
            .FirstOrDefault();
}
