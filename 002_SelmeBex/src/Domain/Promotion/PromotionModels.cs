/*
 * Holds one day's advertising figures and formats them for display. The Metrics flags decide which
 * cells show a value; every other cell shows a dash. Derived ratios are always recomputed from the
 * raw counts through Divide. Aggregate merges days, keeping a flag only if every day has it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelmeBex.Domain.Promotion;

/// <summary>Дневная строка рекламного датасета; metrics определяют, какие ячейки можно считать.</summary>
public sealed record PromotionDailyProfitRow
{
    /// <summary>
    /// The check requires every bit of the argument, so Spend | Traffic passes only when both flags
    /// are present. By default a row has all metrics.
    /// </summary>
    public AdvertisingMetricAvailability Metrics { get; init; } = AdvertisingMetricAvailability.All; public bool HasMetric(AdvertisingMetricAvailability metric) => (Metrics & metric) == metric;
    /// <summary>
    /// Aggregate combines these two flags with AND across days, so a single day without the data
    /// clears the flag.
    /// </summary>
    public bool HasProfitData { get; init; } = true;
    public bool HasBuyoutData { get; init; } = true;
    public DateOnly Date { get; init; }
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
    public decimal ForecastSales { get; init; }
    public decimal ForecastProfitAfterAds { get; init; }
    /// <summary>
    /// These two bar heights are the only settable members, and nothing in this record computes
    /// them. Aggregate leaves them at 0.
    /// </summary>
    public double SpendBarHeight { get; set; }
    public double OrdersBarHeight { get; set; }
    /// <summary>
    /// The text shows day and month only, with no year.
    /// </summary>
    public string DateText => Date.ToString("dd.MM", CultureInfo.CurrentCulture);
    public string ViewsText => HasMetric(AdvertisingMetricAvailability.Traffic) ? Views.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string ClicksText => HasMetric(AdvertisingMetricAvailability.Traffic) ? Clicks.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string BasketsText => HasMetric(AdvertisingMetricAvailability.Baskets) ? Baskets.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string OrdersText => HasMetric(AdvertisingMetricAvailability.Conversions) ? Orders.ToString("N0", CultureInfo.CurrentCulture) : "—";
    public string RevenueText => HasMetric(AdvertisingMetricAvailability.Conversions) ? Money(Revenue) : "—";
    public string SpendText => HasMetric(AdvertisingMetricAvailability.Spend) ? Money(Spend) : "—";
    public string ForecastProfitText => HasProfitData ? Money(ForecastProfitAfterAds) : "—";
    /// <summary>
    /// The rates are fractions, not percentages. For example, 40 clicks from 1600 views gives a Ctr
    /// of 0.025.
    /// </summary>
    public decimal Ctr => Divide(Clicks, Views);
    public decimal Cpc => Divide(Spend, Clicks);
    /// <summary>
    /// The cost is per thousand views: spend 500 over 20000 views gives 500000 / 20000 = 25.
    /// </summary>
    public decimal Cpm => Divide(Spend * 1000m, Views);
    public decimal ClickToBasketRate => Divide(Baskets, Clicks);
    public decimal BasketToOrderRate => Divide(Orders, Baskets);
    public decimal Cr => Divide(Orders, Clicks);
    public decimal Cpl => Divide(Spend, Baskets);
    public decimal Cpo => Divide(Spend, Orders);
    public decimal Cps => Divide(Spend, ForecastSales);
    public decimal Drr => Divide(Spend, Revenue);
    public decimal Romi => Divide(ForecastProfitAfterAds, Spend);
    /// <summary>
    /// Each text also needs its denominator above zero, so the 0 that Divide returns on empty input
    /// is shown as a dash rather than 0 %. Derived values need the flags of both of their inputs.
    /// </summary>
    public string CtrText => HasMetric(AdvertisingMetricAvailability.Traffic) && Views > 0 ? Percent(Ctr) : "—";
    public string CpcText => HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic) && Clicks > 0 ? Money(Cpc) : "—";
    public string CpmText => HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic) && Views > 0 ? Money(Cpm) : "—";
    public string ClickToBasketText => HasMetric(AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Baskets) && Clicks > 0 ? Percent(ClickToBasketRate) : "—";
    public string BasketToOrderText => HasMetric(AdvertisingMetricAvailability.Baskets | AdvertisingMetricAvailability.Conversions) && Baskets > 0 ? Percent(BasketToOrderRate) : "—";
    public string CrText => HasMetric(AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Conversions) && Clicks > 0 ? Percent(Cr) : "—";
    public string CplText => HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Baskets) && Baskets > 0 ? Money(Cpl) : "—";
    public string CpoText => HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && Orders > 0 ? Money(Cpo) : "—";
    /// <summary>
    /// Cps also needs buyout data, because ForecastSales depends on it.
    /// </summary>
    public string CpsText => HasBuyoutData && HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && ForecastSales > 0m ? Money(Cps) : "—";
    public string DrrText => HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && Revenue > 0m ? Percent(Drr) : "—";
    /// <summary>
    /// RomiText checks only profit data and positive spend; the Spend flag plays no part.
    /// </summary>
    public string RomiText => HasProfitData && Spend > 0m ? Percent(Romi) : "—";

    /// <summary>Суммирует строго допустимые дни; weighted-ставки пересчитываются из сумм.</summary>
    public static PromotionDailyProfitRow Aggregate(IEnumerable<PromotionDailyProfitRow> rows)
    {
        // Rows are materialized once. An empty sequence throws at items[0]. The date is taken from
        // the first row.
        var items = System.Linq.Enumerable.ToArray(rows);
        // The flags start at All and are combined with AND row by row. If one day lacks Baskets,
        // the total shows a dash for Baskets even though the counts are summed. Rates come from
        // the sums: 10/100 and 30/100 clicks per views give 40/200 = 20 %, not an average of the
        // daily rates.
        return new PromotionDailyProfitRow { Date = items[0].Date, Metrics = System.Linq.Enumerable.Aggregate(items, AdvertisingMetricAvailability.All, (flags, row) => flags & row.Metrics), HasProfitData = items.All(row => row.HasProfitData), HasBuyoutData = items.All(row => row.HasBuyoutData), Views = items.Sum(x => x.Views), Clicks = items.Sum(x => x.Clicks), Baskets = items.Sum(x => x.Baskets), Orders = items.Sum(x => x.Orders), Revenue = items.Sum(x => x.Revenue), Spend = items.Sum(x => x.Spend), ForecastSales = items.Sum(x => x.ForecastSales), ForecastProfitAfterAds = items.Sum(x => x.ForecastProfitAfterAds) };
    }

    /// <summary>
    /// A zero denominator gives 0 instead of throwing DivideByZeroException.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0m ? 0m : numerator / denominator;
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// The P1 format multiplies by 100 and keeps one decimal place, so 0.025 becomes 2.5 % in the
    /// current culture's layout.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}
