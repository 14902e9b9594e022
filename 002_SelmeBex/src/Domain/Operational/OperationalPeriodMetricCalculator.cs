/*
 * Recomputes a product row's period metrics by calculating every calendar day as its own
 * single-day bucket row and then aggregating the days, while point-in-time values come from the
 * last day. CanAggregateDays guards this path: it needs a non-day period with complete order
 * history, and the row's per-day order counts and sums must match its totals. Calculate relies on
 * that guard, since it reads From and To without checks. OperationalSalesAvailability decides
 * separately whether sales exist and supplies the explanation shown when they do not.
 */
namespace SelmeBex.Domain.Operational;

/// <summary>Пересчитывает метрики периода через суточные значения.</summary>
public static class OperationalPeriodMetricCalculator
{
    /// <summary>Истинная суточная детализация и полные суммы заказов разрешают независимый пересчёт по дням.</summary>
    public static bool CanAggregateDays(OperationalProductRow row)
    {
        // Example: Orders 12 with days of 5 and 7 orders passes the count check. OrderSum is used
        // only when OrderAmount is exactly zero, and the day sums must match it within 0.01.
        var context = row.CalculationContext;
        return context is { IsDay: false, HasCompleteOrderHistory: true, From: { } from, To: { } to } && from <= to
            && (row.Days.Count > 0 || context.TradingDays is { Count: > 0 })
            && row.Orders == row.Days.Sum(day => day.OrderCount)
            && Math.Abs((row.OrderAmount == 0m ? row.OrderSum : row.OrderAmount) - row.Days.Sum(day => day.OrderSum)) < 0.01m;
    }

    public static OperationalArticleMetricValues Calculate(OperationalProductRow row)
    {
        var context = row.CalculationContext;
        var first = context.From!.Value;
        var last = context.To!.Value;
        // Inclusive day count: From equal to To gives 1. The same number sizes the list, is passed
        // to every bucket row and divides the forecast below.
        var days = last.DayNumber - first.DayNumber + 1;
        var dayValues = new List<OperationalArticleMetricValues>(days);
        for (var date = first; date <= last; date = date.AddDays(1))
            dayValues.Add(OperationalArticleMetricCalculator.CalculateSingle(OperationalPeriodBreakdownBuilder.BuildBucketRow(
                row,
                new OperationalPeriodBucket
                { From = date, To = date, Caption = "" },
                days)));

        var sum = OperationalArticleMetricCalculator.Aggregate(dayValues);
        // dayValues is not empty because From <= To holds here, so [^1] is the To day.
        var lastDay = dayValues[^1];
        // Example: ForecastSales of 30 over 10 days gives 3 per day, and a last-day stock of 45
        // then gives 15 days of stock.
        var averageForecast = sum.ForecastSales / days;
        // Stock, buyout rate and seller prices are snapshots, so they come from the last day. The
        // period prices fall back to the last day only when the period had no actual orders.
        var values = sum with
        {
            BuyoutRate = lastDay.BuyoutRate,
            PriceBeforeSpp = sum.ActualOrders == 0 ? lastDay.SellerDiscountedPrice ?? lastDay.PriceBeforeSpp : sum.PriceBeforeSpp,
            PriceAfterSpp = sum.ActualOrders == 0 ? lastDay.PriceAfterSpp : sum.PriceAfterSpp,
            MarketplaceDiscountRate = sum.ActualOrders == 0 ? lastDay.MarketplaceDiscountRate : sum.MarketplaceDiscountRate,
            SellerDiscountedPrice = lastDay.SellerDiscountedPrice,
            SellerDiscountedPriceFromOrders = lastDay.SellerDiscountedPriceFromOrders,
            HasBuyoutRate = lastDay.HasBuyoutRate,
            MarketplaceStock = lastDay.MarketplaceStock,
            AllStock = lastDay.AllStock,
            HasStockData = lastDay.HasStockData,
            HasTransitData = lastDay.HasTransitData,
            DailySalesRate = averageForecast,
            DaysOfStock = sum.HasForecastData && lastDay.HasStockData && averageForecast > 0 ? lastDay.MarketplaceStock / averageForecast : null
        };
        // Without per-day trading facts, buyouts come from the row totals: SalesUnits, or Buyouts
        // when it is zero, clamped at 0.
        return values with
        {
            ActualBuyouts = context.TradingDays == null
                ? Math.Max(0, row.SalesUnits == 0 ? row.Buyouts : row.SalesUnits)
                : sum.ActualBuyouts,
            ActualBuyoutAmount = context.TradingDays == null
                ? Math.Max(0, row.SalesAmount == 0 ? row.BuyoutSum : row.SalesAmount)
                : sum.ActualBuyoutAmount
        };
    }
}

public static class OperationalSalesAvailability
{
    /// <summary>Ozon считает Sales по дате доставки, а не по дате заказа или обновления строки.</summary>
    public static bool HasSales(OperationalProductRow row, bool amount = false)
    {
        // Without trading days, every non-Ozon row counts as having sales and an Ozon row never
        // does.
        if (row.CalculationContext?.TradingDays == null)
            return !string.Equals(row.Marketplace, "Ozon", StringComparison.OrdinalIgnoreCase);
        if (row.CalculationContext is not { From: { } from, To: { } to } || from > to)
            return false;
        var days = OperationalTradingFacts.ForPeriod(row.CalculationContext);
        // Needs exactly one fact per day with no duplicate dates, and a non-null Sales
        // (SalesAmount when amount is true) on every day. For example, a 7-day period with 6 facts
        // fails.
        return days.Length == to.DayNumber - from.DayNumber + 1
            && days.Select(day => day.Date).Distinct().Count() == to.DayNumber - from.DayNumber + 1
            && days.All(day => amount ? day.SalesAmount != null : day.Sales != null);
    }

    public static string MissingReason(string key, OperationalProductRow? row, OperationalArticleMetricValues values)
    {
        var missing = key switch
        {
            "actual_buyouts_units" => !values.HasActualSales,
            "actual_buyouts_amount" => !values.HasActualSalesAmount,
            _ => false
        };
        // Only the two actual-buyout keys can be missing. Every other key, and any present value,
        // gives an empty string.
        if (!missing) return "";
        return string.Equals(row?.Marketplace, "Ozon", StringComparison.OrdinalIgnoreCase)
            ? "Нет полного источника продаж Ozon с подтверждённой датой вручения за выбранный период. Статус «Доставлен», дата заказа и дата обновления не определяют день продажи. Прочерк означает отсутствие данных, а не нулевые продажи."
            : "Нет подтверждённых данных о продажах за весь выбранный период для всех товаров. Частичный итог не показывается как полный; прочерк не означает нулевые продажи.";
    }
}
