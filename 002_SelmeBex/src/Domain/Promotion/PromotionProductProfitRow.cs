/*
 * Immutable per-product advertising row that holds raw campaign figures and turns them into
 * display strings for a report. Flags set at construction gate each text: the metric-availability
 * mask, HasProfitData, HasBuyoutData and IsBuyoutAdjustedProfit decide whether a real number or a
 * dash is shown. Ratio texts also check their divisor, so a zero denominator never reaches a
 * division. Break-even figures come from Economics and card-funnel figures from CardFunnel.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record PromotionProductProfitRow
{
    /// <summary>
    /// Defaults to true, so buyout-based texts show values unless an initializer clears this flag.
    /// </summary>
    public bool HasBuyoutData { get; init; } = true;

    public bool IsBuyoutAdjustedProfit { get; init; }

    /// <summary>
    /// Defaults to every metric, so a row built without this initializer is treated as fully
    /// measured.
    /// </summary>
    public AdvertisingMetricAvailability Metrics { get; init; } = AdvertisingMetricAvailability.All;

    /// <summary>
    /// A row passes only if it has every bit of the requested mask. For example, asking for Spend |
    /// Conversions when Metrics holds only Spend returns false.
    /// </summary>
    public bool HasMetric(AdvertisingMetricAvailability metric) => (Metrics & metric) == metric;

    public long NmId { get; init; }

    public string Name { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string BrandName { get; init; } = "";

    public string Category { get; init; } = "";

    public int Views { get; init; }

    public int Clicks { get; init; }

    public int Baskets { get; init; }

    public int Orders { get; init; }

    public decimal Revenue { get; init; }

    public decimal Spend { get; init; }

    public decimal ExpectedProfitPerOrder { get; init; }

    public decimal ExpectedBuyoutRate { get; init; }

    public decimal AveragePriceBeforeSpp { get; init; }

    public decimal AveragePriceAfterSpp { get; init; }

    public decimal SppRate { get; init; }

    public decimal ForecastSales { get; init; }

    public decimal ForecastBuyoutRevenue { get; init; }

    public decimal ProfitBeforeAds { get; init; }

    public decimal AdProfit { get; init; }

    public bool HasProfitData { get; init; }

    public bool AssumesZeroUnitCost { get; init; }

    public bool IsAssociatedConversion { get; init; }

    public int? StockUnits { get; init; }

    public decimal DailySalesRate { get; init; }

    public AdvertisingCardFunnel? CardFunnel { get; init; }

    /// <summary>
    /// Defaults to a new instance, so the delegating texts below can read it without a null check.
    /// </summary>
    public AdvertisingBreakEvenMetrics Economics { get; init; } = new();

    public decimal MaxCpo => Economics.MaxCpo;

    /// <summary>
    /// This is null when stock is unknown or the sales rate is zero or below. For example, 30 units
    /// at 2 per day gives 15 days.
    /// </summary>
    public decimal? StockCoverDays =>
        StockUnits is { } units && DailySalesRate > 0
            ? units / DailySalesRate
            : null;

    /// <summary>
    /// Returns 0 instead of dividing when forecast buyout revenue is zero.
    /// </summary>
    public decimal DrrBuyout => ForecastBuyoutRevenue == 0 ? 0 : Spend / ForecastBuyoutRevenue;

    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? $"nmID {NmId}" : Name;

    /// <summary>
    /// Uses the invariant culture so the id prints without group separators, unlike the counts
    /// below.
    /// </summary>
    public string NmIdText => NmId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string AssociatedText => IsAssociatedConversion ? "Связанная конверсия" : "";

    public string ViewsText => HasMetric(AdvertisingMetricAvailability.Traffic) ? Views.ToString("N0", Culture) : "—";

    public string ClicksText => HasMetric(AdvertisingMetricAvailability.Traffic) ? Clicks.ToString("N0", Culture) : "—";

    public string OrdersText => HasMetric(AdvertisingMetricAvailability.Conversions) ? Orders.ToString("N0", Culture) : "—";

    public string RevenueText => HasMetric(AdvertisingMetricAvailability.Conversions) ? Money(Revenue) : "—";

    public string SpendText => HasMetric(AdvertisingMetricAvailability.Spend) ? Money(Spend) : "—";

    public string ExpectedProfitText => HasProfitData ? Money(ExpectedProfitPerOrder) : "Нет данных";

    public string AdProfitText => HasProfitData ? Money(AdProfit) : "—";

    /// <summary>
    /// Shown only when profit data exists and spend is positive. For example, an AdProfit of 500 on
    /// a Spend of 1000 gives 0.5, which P1 formats as 50.0%.
    /// </summary>
    public string RomiText =>
        HasProfitData && Spend > 0 ? Percent(AdProfit / Spend) : "—";

    public string DrrText =>
        HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && Revenue > 0
            ? Percent(Spend / Revenue)
            : "—";

    public string BasketsText => HasMetric(AdvertisingMetricAvailability.Baskets) ? Baskets.ToString("N0", Culture) : "—";

    /// <summary>
    /// The cast to decimal avoids integer division. For example, 50 clicks on 1000 views gives
    /// 0.05, shown as 5.0%.
    /// </summary>
    public string CtrText =>
        HasMetric(AdvertisingMetricAvailability.Traffic) && Views > 0 ? Percent(Clicks / (decimal)Views) : "—";

    public string CrText =>
        HasMetric(AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Conversions) && Clicks > 0
            ? Percent(Orders / (decimal)Clicks)
            : "—";

    public string CpoText =>
        HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && Orders > 0
            ? Money(Spend / Orders)
            : "—";

    public string ForecastSalesText =>
        HasBuyoutData && HasMetric(AdvertisingMetricAvailability.Conversions) ? ForecastSales.ToString("N1", Culture) : "—";

    public string AveragePriceBeforeSppText => AveragePriceBeforeSpp > 0 ? Money(AveragePriceBeforeSpp) : "—";

    public string AveragePriceAfterSppText => AveragePriceAfterSpp > 0 ? Money(AveragePriceAfterSpp) : "—";

    /// <summary>
    /// This is gated on the price before the Spp discount, not on SppRate itself, so a zero rate
    /// still prints when a price exists.
    /// </summary>
    public string SppRateText => AveragePriceBeforeSpp > 0 ? Percent(SppRate) : "—";

    public string PriceSppText =>
        AveragePriceBeforeSpp > 0
            ? $"до СПП {AveragePriceBeforeSppText} · после СПП {AveragePriceAfterSppText} · СПП {SppRateText}"
            : "Цена и СПП недоступны";

    /// <summary>
    /// Profit per order as a share of the price before Spp. For example, a profit of 300 on a price
    /// of 1500 gives 0.2.
    /// </summary>
    public decimal ForecastMargin => AveragePriceBeforeSpp == 0 ? 0 : ExpectedProfitPerOrder / AveragePriceBeforeSpp;

    public string ForecastMarginText =>
        HasProfitData && AveragePriceBeforeSpp > 0 ? Percent(ForecastMargin) : "—";

    public string DrrBuyoutText =>
        HasBuyoutData && HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && ForecastBuyoutRevenue != 0
            ? Percent(DrrBuyout)
            : "—";

    public string BuyoutRateText => HasBuyoutData ? Percent(ExpectedBuyoutRate) : "—";

    public string BreakEvenDrrText => Economics.BreakEvenDrrText;

    public string MaxCpoText => Economics.MaxCpoText;

    public string TargetCpoText => Economics.TargetCpoText;

    public string MaxCpcText => Economics.MaxCpcText;

    public string MaxCpmText => Economics.MaxCpmText;

    public string DrrHeadroomText => Economics.DrrHeadroomText;

    public string SpendHeadroomText => Economics.SpendHeadroomText;

    /// <summary>
    /// The zero-unit-cost flag overrides the reliability summary from Economics.
    /// </summary>
    public string ReliabilityText =>
        AssumesZeroUnitCost ? "Оценка · себестоимость 0 ₽" : Economics.Reliability.SummaryText;

    public string StockText => StockUnits is { } stock ? $"{stock.ToString("N0", Culture)} шт." : "—";

    /// <summary>
    /// Cover values of 999 days or more collapse to a fixed text. Known stock without a positive
    /// sales rate gets its own text, and unknown stock gets a dash.
    /// </summary>
    public string StockCoverText =>
        StockCoverDays is { } days
            ? days >= 999 ? "> 999 дн." : $"{days.ToString("N0", Culture)} дн."
            : StockUnits.HasValue ? "нет продаж" : "—";

    /// <summary>
    /// Empty unless cover is under 7 days. The interpolation formats with the current culture, like
    /// the Culture helper.
    /// </summary>
    public string StockRiskText =>
        StockCoverDays is { } days && days < 7
            ? $"Остатка хватит на {days:N0} дн. — реклама разгоняет товар в ноль."
            : "";

    /// <summary>
    /// Buyout-adjusted profit is measured against forecast buyout revenue, and other profit against
    /// ordered revenue.
    /// </summary>
    private decimal MarginRevenue => IsBuyoutAdjustedProfit ? ForecastBuyoutRevenue : Revenue;

    public decimal NetProfitMargin => MarginRevenue == 0 ? 0 : AdProfit / MarginRevenue;

    /// <summary>
    /// When profit is buyout-adjusted, the margin is also hidden if buyout data is missing.
    /// </summary>
    public string NetProfitMarginText =>
        HasProfitData && MarginRevenue != 0 && (!IsBuyoutAdjustedProfit || HasBuyoutData)
            ? Percent(NetProfitMargin)
            : "—";

    public string NetProfitPerOrderText =>
        HasProfitData && Orders != 0 ? Money(AdProfit / Orders) : "—";

    /// <summary>
    /// Every card-funnel text falls back to a dash when no funnel is attached.
    /// </summary>
    public string CardClicksText => CardFunnel?.ClicksText ?? "—";

    public string CardBasketsText => CardFunnel?.BasketsText ?? "—";

    public string CardOrdersText => CardFunnel?.OrdersText ?? "—";

    public string CardRevenueText => CardFunnel?.RevenueText ?? "—";

    public string CardClickToBasketText => CardFunnel?.ClickToBasketText ?? "—";

    public string CardBasketToOrderText => CardFunnel?.BasketToOrderText ?? "—";

    public string CardBuyoutUnitsText => CardFunnel?.BuyoutUnitsText ?? "—";

    public string CardBuyoutRevenueText => CardFunnel?.BuyoutRevenueText ?? "—";

    public string CardBuyoutRateText => CardFunnel?.BuyoutRateText ?? "—";

    /// <summary>
    /// Follows the current thread culture, so separators and decimal marks change with the user's
    /// locale.
    /// </summary>
    private static System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.CurrentCulture;

    private static string Money(decimal value) => value.ToString("N2", Culture) + " ₽";

    /// <summary>
    /// P1 multiplies by 100 and keeps one decimal place, so callers pass fractions, not percents.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", Culture);
}
