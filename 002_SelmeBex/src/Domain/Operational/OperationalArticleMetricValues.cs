/*
 * Holds one article's operational metric values as an immutable sealed record. Every property is
 * init-only, so values are set in an object initializer or copied with a `with` expression. Two
 * instances compare equal when all their property values match. The record neither computes nor
 * checks any value, so any relation between totals, rates and per-unit figures is up to the code
 * that fills it.
 */
namespace SelmeBex.Domain.Operational;

public sealed record OperationalArticleMetricValues
{
    public decimal ActualOrders { get; init; }

    public decimal ActualOrderAmount { get; init; }

    public decimal ForecastSales { get; init; }

    public decimal ForecastSalesBeforeSpp { get; init; }

    public decimal PriceBeforeSpp { get; init; }

    /// <summary>
    /// Nullable values such as this one can stay null when unset, instead of reading as zero the
    /// way the non-nullable decimals do by default.
    /// </summary>
    public decimal? SellerDiscountedPrice { get; init; }

    /// <summary>
    /// Defaults to false. Nothing here ties it to SellerDiscountedPrice, so keeping the two
    /// consistent is up to the code that sets them.
    /// </summary>
    public bool SellerDiscountedPriceFromOrders { get; init; }

    public decimal? PriceAfterSpp { get; init; }

    public decimal? MarketplaceDiscountRate { get; init; }

    public decimal BuyoutRate { get; init; }

    public decimal ActualBuyouts { get; init; }

    public decimal ActualBuyoutAmount { get; init; }

    /// <summary>
    /// This flag, HasActualSalesAmount and the availability flags from HasStockData through
    /// HasOrderData default to true, so an initializer that omits one reports that data as present.
    /// HasFunnelData and HasEconomics are the flags in that span that start false.
    /// </summary>
    public bool HasActualSales { get; init; } = true;

    public bool HasActualSalesAmount { get; init; } = true;

    public decimal? ActualReturns { get; init; }

    public decimal? ActualReturnAmount { get; init; }

    public decimal? ActualCancellations { get; init; }

    public bool HasFunnelData { get; init; }

    public bool HasEconomics { get; init; }

    public decimal FunnelOrders { get; init; }

    public bool HasStockData { get; init; } = true;

    public bool HasTransitData { get; init; } = true;

    public bool HasForecastData { get; init; } = true;

    public bool HasBuyoutRate { get; init; } = true;

    public bool HasOrderData { get; init; } = true;

    /// <summary>
    /// Defaults to false, while the three advertising availability flags after it default to true.
    /// </summary>
    public bool AdvertisingIsEstimated { get; init; }

    public bool HasAdvertisingStatistics { get; init; } = true;

    public bool HasAdvertisingTrafficStatistics { get; init; } = true;

    public bool HasAdvertisingAttribution { get; init; } = true;

    public decimal? AdOrdersShare { get; init; }

    public decimal? BreakevenPrice { get; init; }

    public decimal EffectiveAdvertisingSpend { get; init; }

    public decimal OperatingExpenses { get; init; }

    public decimal TaxRate { get; init; }

    public decimal TaxPerUnit { get; init; }

    public decimal LogisticsPerUnit { get; init; }

    public decimal CommissionAcquiringPerUnit { get; init; }

    public decimal CommissionAcquiringRate { get; init; }

    public decimal StoragePerUnit { get; init; }

    public decimal CostPerUnit { get; init; }

    public decimal StorageTotal { get; init; }

    /// <summary>
    /// Profit, margin and ROI results are nullable, so a record can leave them empty while the cost
    /// inputs above carry values.
    /// </summary>
    public decimal? ForecastProfit { get; init; }

    public decimal? ForecastProfitPerUnit { get; init; }

    public decimal? ForecastMargin { get; init; }

    public decimal? Roi { get; init; }

    public decimal? BaseMargin { get; init; }

    public decimal? BaseMarginRate { get; init; }

    public decimal? BaseMarginPerOrder { get; init; }

    public decimal? MarginPerOrder { get; init; }

    public decimal? MarginPerOrderAfterCpo { get; init; }

    public decimal? DrrMargin { get; init; }

    public decimal DailySalesRate { get; init; }

    /// <summary>
    /// Unlike DailySalesRate, this can be left null rather than set to a number.
    /// </summary>
    public decimal? DaysOfStock { get; init; }

    public decimal MarketplaceStock { get; init; }

    public decimal AllStock { get; init; }

    public decimal DrrSales { get; init; }

    public decimal DrrOrders { get; init; }

    /// <summary>
    /// These counts default to 0, so an unset count looks the same as a real zero. Only the
    /// availability flags above tell the two apart.
    /// </summary>
    public decimal Transitions { get; init; }

    public decimal Carts { get; init; }

    public decimal CartConversion { get; init; }

    public decimal OrderConversion { get; init; }

    public decimal OrganicClicks { get; init; }

    public decimal AdImpressions { get; init; }

    public decimal AdClicks { get; init; }

    public decimal AdBaskets { get; init; }

    public decimal AdOrders { get; init; }

    public decimal AdAssociatedOrders { get; init; }
}
