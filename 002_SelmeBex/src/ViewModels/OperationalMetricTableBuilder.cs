/*
 * Turns operational product rows into display rows for a metric table, one row per product plus a
 * total row. Each row's cells are built in CreateCell: it picks a dash or a value text from
 * Resolve, then marks estimates and partial data and assembles a tooltip from the explanation and
 * the reasons any data is missing. Resolve handles named metric keys directly. Any other key goes
 * to ResolveSegmentMetric, which splits advertising keys into a segment and a suffix. Product rows
 * read per-product values and advertising, while the total row aggregates them over all products
 * or over the Wildberries subset.
 */
using System.Globalization;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels;

internal static class OperationalMetricTableBuilder
{
    /// <summary>
    /// Metric values are calculated once per product and shared by every cell. Advertising is
    /// fetched lazily per segment through a closure over the same product. ArticleText joins only
    /// non-blank parts, so vendor code "ABC-1" with an empty id gives just "ABC-1".
    /// </summary>
    public static OperationalMetricTableRow Build(
        OperationalProductRow product,
        IReadOnlyCollection<OperationalMetricDefinition> metrics,
        string photoUrl = "")
    {
        var values = OperationalArticleMetricCalculator.Calculate(product);
        // Partial placement coverage is a per-product flag that every cell receives, but
        // CreateCell only uses it for placement metrics.
        var hasPartialPlacement = OperationalWbPlacementCoverage.IsPartial(product);
        return new OperationalMetricTableRow
        {
            DisplayName = product.DisplayName,
            PhotoUrl = photoUrl,
            ArticleText = string.Join(" · ", new[] { product.VendorCode, product.NmIdText }
                .Where(value => !string.IsNullOrWhiteSpace(value))),
            MarketplaceShortName = MarketplaceShortName(product.MarketplaceText),
            Metrics = metrics.Select(metric => CreateCell(
                    metric,
                    product,
                    values,
                    segment => OperationalArticleMetricCalculator.AdvertisingFor(product, segment),
                    hasPartialPlacement))
                .ToArray()
        };
    }

    /// <summary>
    /// Builds the summary row. Cells get a null product, so CreateCell treats every metric as
    /// supported and ResolveSegmentMetric skips its marketplace check.
    /// </summary>
    public static OperationalMetricTableRow BuildTotal(
        IReadOnlyCollection<OperationalProductRow> source,
        IReadOnlyCollection<OperationalMetricDefinition> metrics)
    {
        // Two aggregates are kept: totals over every selected product, and wbTotals over the
        // subset the marketplace policy returns for the "transitions" metric.
        var values = source.Select(OperationalArticleMetricCalculator.Calculate).ToArray();
        var totals = OperationalArticleMetricCalculator.Aggregate(values);
        var products = source.ToArray();
        var wbProducts = OperationalMetricMarketplacePolicy.ProductsForMetric("transitions", products);
        var wbTotals = OperationalArticleMetricCalculator.Aggregate(wbProducts
            .Select(OperationalArticleMetricCalculator.Calculate).ToArray());
        // One partial product in the subset is enough to mark placement cells of the total as
        // partial.
        var hasPartialPlacement = wbProducts.Any(OperationalWbPlacementCoverage.IsPartial);
        // Placement metrics and Wildberries-only metrics read both values and advertising from the
        // subset, and all other metrics from every product. This keeps products from another
        // marketplace from diluting those totals. The label counts all products, for example "12
        // товаров".
        return new OperationalMetricTableRow
        {
            DisplayName = "Итого",
            ArticleText = $"{products.Length:N0} товаров",
            MarketplaceShortName = "Все выбранные",
            IsTotal = true,
            Metrics = metrics.Select(metric =>
                    CreateCell(
                        metric,
                        null,
                        OperationalWbPlacementCoverage.IsPlacementMetric(metric.Key) ||
                        OperationalMetricMarketplacePolicy.IsWildberriesOnly(metric.Key)
                            ? wbTotals : totals,
                        segment => AggregateAdvertising(
                            OperationalWbPlacementCoverage.IsPlacementMetric(metric.Key) ||
                            OperationalMetricMarketplacePolicy.IsWildberriesOnly(metric.Key)
                                ? wbProducts : products,
                            segment),
                        hasPartialPlacement))
                .ToArray()
        };
    }

    /// <summary>
    /// Delegates to the change policy, so the table and that policy rank growth for a key the same
    /// way.
    /// </summary>
    public static MetricGrowthDirection GrowthDirection(string key)
    {
        return OperationalMetricChangePolicy.GrowthDirection(key);
    }

    /// <summary>
    /// Produces one cell. The raw text feeds NumericValue, while displayText only adds decoration,
    /// so prefixes and asterisks never affect sorting or parsing.
    /// </summary>
    private static OperationalMetricCell CreateCell(
        OperationalMetricDefinition metric,
        OperationalProductRow? product,
        OperationalArticleMetricValues values,
        Func<OperationalAdvertisingSegment, OperationalAdvertisingBreakdown> advertisingFor,
        bool hasPartialPlacement)
    {
        var placementMetric = OperationalWbPlacementCoverage.IsPlacementMetric(metric.Key);
        // A null product means the total row, which is always treated as supported.
        var supported = product is null
            || OperationalMetricMarketplacePolicy.Supports(metric.Key, product.Marketplace);
        // A supported placement metric with no advertising statistics gets a dash and its own
        // tooltip line instead of a misleading value.
        var wbAdvertisingMetricWithoutStatistics = placementMetric
            && supported
            && !values.HasAdvertisingStatistics;
        // A dash wins over Resolve in three cases: a placement metric without statistics, a
        // summary metric the availability rules refuse, or a marketplace that does not support the
        // metric.
        var text = wbAdvertisingMetricWithoutStatistics
            || !OperationalAdvertisingSummaryAvailability.CanDisplay(metric.Key, values)
            || !supported
            ? "—"
            : Resolve(metric.Key, product, values, advertisingFor);
        var partialPlacement = placementMetric && hasPartialPlacement;
        // Under partial placement, an additive metric that parses to zero becomes a dash, since a
        // zero there may only mean that the full total is unknown.
        if (partialPlacement && OperationalWbPlacementCoverage.IsAdditiveMetric(metric.Key) &&
            TableNumericText.Parse(text, OperationalTableColumns.ValueKind(metric.Unit)) is 0)
        {
            text = "—";
        }

        // Spend can count as estimated even when advertising as a whole is not, so both flags are
        // checked below.
        var spendIsEstimated = OperationalAdvertisingSummaryAvailability.IsEstimatedSpend(
            metric.Key, values);
        var displayText = text;
        // The "≈ " prefix goes only on real values of metrics that use advertising, so "—" never
        // turns into "≈ —".
        if ((values.AdvertisingIsEstimated || spendIsEstimated)
            && text != "—"
            && OperationalMetricExplanation.UsesAdvertising(metric.Key))
        {
            displayText = "≈ " + text;
        }

        // The asterisk points to the partial-breakdown note added to the tooltip below.
        if (partialPlacement && text != "—")
        {
            displayText += " *";
        }

        var estimatedSuffix = values.AdvertisingIsEstimated
            ? "\n≈ Оценка по распределённой рекламе; дневные факты неполные."
            : string.Empty;
        // Summary metrics without any advertising statistics get one of two notes, depending on
        // whether spend was still estimated from financial charges.
        var missingAdvertisingSuffix = !values.HasAdvertisingStatistics
            && OperationalAdvertisingSummaryAvailability.IsSummaryMetric(metric.Key)
            ? (spendIsEstimated
                ? "\nНет статистики рекламы для периода. Расход из финансовых начислений показан как оценка; показы, клики и рекламные заказы неизвестны."
                : "\nНет статистики рекламы для периода; рекламные показатели неизвестны.")
            : string.Empty;
        // Traffic and attribution notes apply only when statistics exist but lack that detail, so
        // they never repeat the missing-statistics note.
        var missingTrafficSuffix = values.HasAdvertisingStatistics
            && !values.HasAdvertisingTrafficStatistics
            && OperationalAdvertisingSummaryAvailability.RequiresTraffic(metric.Key)
            ? "\nНе все виды рекламы передают показы и клики. Сводный показатель трафика недоступен."
            : string.Empty;
        var missingAttributionSuffix = values.HasAdvertisingStatistics
            && !values.HasAdvertisingAttribution
            && OperationalAdvertisingSummaryAvailability.RequiresAttribution(metric.Key)
            ? "\nНет полной детализации прямых и ассоциированных заказов за период."
            : string.Empty;
        var partialSuffix = partialPlacement
            ? "\n* Неполная разбивка: смешанные ручные кампании не входят в показатели поиска и рекомендаций. Прочерк вместо нуля означает, что полный итог размещения неизвестен."
            : string.Empty;
        var missingAdvertisingText = wbAdvertisingMetricWithoutStatistics
            ? "\nНет статистики рекламы WB за период; размещение неизвестно."
            : string.Empty;
        // An empty reason adds nothing. A non-empty one is put on its own line in the tooltip.
        var missingSalesReason = OperationalSalesAvailability.MissingReason(
            metric.Key,
            product,
            values);
        // Every suffix starts with a newline, so the tooltip lists the explanation first and then
        // one line per applicable caveat, in this fixed order.
        var tooltip = OperationalMetricExplanation.For(metric, product)
            + (missingSalesReason.Length > 0 ? "\n" + missingSalesReason : "")
            + missingAdvertisingText
            + partialSuffix
            + estimatedSuffix
            + missingAdvertisingSuffix
            + missingTrafficSuffix
            + missingAttributionSuffix;
        // NumericValue is parsed from the undecorated text with the value kind derived from the
        // metric unit.
        return new OperationalMetricCell
        {
            Text = displayText,
            Tooltip = tooltip,
            NumericValue = TableNumericText.Parse(text, OperationalTableColumns.ValueKind(metric.Unit))
        };
    }

    /// <summary>
    /// Matching ignores case, so "wildberries" gives "WB" and "OZON" gives "Ozon"; any other name
    /// is returned unchanged.
    /// </summary>
    private static string MarketplaceShortName(string marketplace)
    {
        return marketplace switch
        {
            _ when marketplace.Equals(
                "Wildberries",
                StringComparison.OrdinalIgnoreCase) => "WB",
            _ when marketplace.Equals(
                "Ozon",
                StringComparison.OrdinalIgnoreCase) => "Ozon",
            _ => marketplace
        };
    }

    /// <summary>
    /// Maps a metric key to formatted text. Keys not listed in the switch are treated as
    /// advertising segment keys.
    /// </summary>
    private static string Resolve(
        string key,
        OperationalProductRow? product,
        OperationalArticleMetricValues values,
        Func<OperationalAdvertisingSegment, OperationalAdvertisingBreakdown> advertisingFor)
    {
        // These four keys depend on order data, so they give a dash before any value is formatted
        // when order data is missing.
        if (!values.HasOrderData &&
            (key is "ads_summary_cpo_all" or "ad_orders_share" or
                "price_before_spp" or "price_after_spp"))
        {
            return "—";
        }

        // Most branches give a dash when the data flag behind the value is false or a nullable
        // value is null, rather than showing zero.
        return key switch
        {
            "forecast_margin" => PercentNullable(values.ForecastMargin),
            "roi" => PercentNullable(values.Roi),
            "forecast_profit_before_operating_per_unit" => Money(values.ForecastProfitPerUnit),
            "forecast_profit_before_operating" => Money(values.ForecastProfit),
            "operating_expenses" => Money(values.OperatingExpenses),
            "base_margin" => Money(values.BaseMargin),
            "base_margin_rate" => PercentNullable(values.BaseMarginRate),
            "base_margin_per_order" => Money(values.BaseMarginPerOrder),
            "margin_per_order" => Money(values.MarginPerOrder),
            "margin_per_order_after_cpo" => Money(values.MarginPerOrderAfterCpo),
            "drr_margin" => PercentNullable(values.DrrMargin),
            "storage_total" => Money(values.StorageTotal),
            "days_of_stock" => NumberNullable(values.DaysOfStock),
            "sizes_in_stock" => product is not null && product.SizesTotal > 0 &&
                values.HasStockData &&
                product.CalculationContext?.StockAsOfDate is null
                ? $"{product.SizesInStock}/{product.SizesTotal}"
                : "—",
            "actual_orders_units" => values.HasOrderData ? Units(values.ActualOrders) : "—",
            "actual_orders_amount" => values.HasOrderData ? Money(values.ActualOrderAmount) : "—",
            "actual_buyouts_units" => values.HasActualSales ? Units(values.ActualBuyouts) : "—",
            "actual_buyouts_amount" => values.HasActualSalesAmount ? Money(values.ActualBuyoutAmount) : "—",
            "actual_returns_units" => values.ActualReturns is { } returns ? Units(returns) : "—",
            "actual_returns_amount" => Money(values.ActualReturnAmount),
            "actual_cancellations_units" => values.ActualCancellations is { } cancellations ? Units(cancellations) : "—",
            "forecast_sales_units" => values.HasForecastData ? Units(values.ForecastSales) : "—",
            "forecast_sales_before_spp" => values.HasForecastData ? Money(values.ForecastSalesBeforeSpp) : "—",
            "price_before_spp" => Money(values.PriceBeforeSpp),
            "price_after_spp" => Money(values.PriceAfterSpp),
            "marketplace_discount" => PercentNullable(values.MarketplaceDiscountRate),
            "breakeven_price" => Money(values.BreakevenPrice),
            "ad_orders_share" => PercentNullable(values.AdOrdersShare),
            "all_stock" => values.HasStockData && values.HasTransitData ? Units(values.AllStock) : "—",
            "marketplace_stock" => values.HasStockData ? Units(values.MarketplaceStock) : "—",
            "drr_sales" => values.HasForecastData
                ? Drr(values.EffectiveAdvertisingSpend, values.ForecastSalesBeforeSpp, values.DrrSales)
                : "—",
            "drr_orders" => values.HasOrderData
                ? Drr(values.EffectiveAdvertisingSpend, values.ActualOrderAmount, values.DrrOrders)
                : "—",
            "buyout_rate" => values.HasBuyoutRate ? Percent(values.BuyoutRate) : "—",
            "ads_summary_budget" => Money(values.EffectiveAdvertisingSpend),
            "ads_summary_ctr" => Ratio(values.AdClicks, values.AdImpressions),
            "ads_summary_cr" => Ratio(values.AdOrders, values.AdClicks),
            "ads_summary_impressions" => Units(values.AdImpressions),
            "ads_summary_clicks" => Units(values.AdClicks),
            "ads_summary_cpo_all" => DivideMoney(values.EffectiveAdvertisingSpend, values.ActualOrders),
            "ads_summary_cpc" => DivideMoney(values.EffectiveAdvertisingSpend, values.AdClicks),
            // CPM = spend / impressions × 1000 (cost per thousand impressions).
            "ads_summary_cpm" => DivideMoney(values.EffectiveAdvertisingSpend * 1000m, values.AdImpressions),
            "ads_summary_cpo_ad" => DivideMoney(values.EffectiveAdvertisingSpend, values.AdOrders),
            "ads_summary_cpl" => values.HasFunnelData ? DivideMoney(values.EffectiveAdvertisingSpend, values.Carts) : "—",
            "ads_summary_cps" => values.HasForecastData ? DivideMoney(values.EffectiveAdvertisingSpend, values.ForecastSales) : "—",
            "ads_summary_orders" => Units(values.AdOrders),
            "ads_summary_associated_orders" => Units(values.AdAssociatedOrders),
            "transitions" => Funnel(values, Units(values.Transitions)),
            "carts" => Funnel(values, Units(values.Carts)),
            "cart_conversion" => Funnel(values, Percent(values.CartConversion)),
            "order_conversion" => Funnel(values, Percent(values.OrderConversion)),
            "organic_clicks" => Funnel(values, Units(values.OrganicClicks)),
            "tax_rate" => Economics(values, Percent(values.TaxRate)),
            "tax_per_unit" => Economics(values, Money(values.TaxPerUnit)),
            "logistics_per_unit" => Economics(values, Money(values.LogisticsPerUnit)),
            "commission_acquiring_per_unit" => Economics(values, Money(values.CommissionAcquiringPerUnit)),
            "commission_acquiring_rate" => Economics(values, Percent(values.CommissionAcquiringRate)),
            "storage_per_unit" => Economics(values, Money(values.StoragePerUnit)),
            "cost_per_unit" => values.CostPerUnit > 0
                ? Money(values.CostPerUnit)
                : "—",
            "comment" => product is not null && !string.IsNullOrWhiteSpace(product.CommentSummary)
                ? product.CommentSummary : "—",
            _ => ResolveSegmentMetric(key, product, advertisingFor)
        };
    }

    /// <summary>
    /// Resolves keys shaped like segment prefix plus suffix, for example "wb_cpc_ctr". Unknown
    /// prefixes or suffixes give a dash.
    /// </summary>
    private static string ResolveSegmentMetric(
        string key,
        OperationalProductRow? product,
        Func<OperationalAdvertisingSegment, OperationalAdvertisingBreakdown> advertisingFor)
    {
        if (!TrySegment(key, out var segment, out var suffix))
        {
            return "—";
        }

        // The five Wildberries segments are the ones listed here; every other segment counts as
        // non-Wildberries in the check below.
        var segmentBelongsToWb = segment is
            OperationalAdvertisingSegment.WbUnified or
            OperationalAdvertisingSegment.WbManual or
            OperationalAdvertisingSegment.WbCpc or
            OperationalAdvertisingSegment.WbManualSearch or
            OperationalAdvertisingSegment.WbManualRecommendations;
        // Wildberries segments show only for Wildberries products and the other segments only for
        // other products. The total row skips this check because its product is null.
        if (product is not null && segmentBelongsToWb !=
            product.Marketplace.Equals("Wildberries", StringComparison.OrdinalIgnoreCase))
        {
            return "—";
        }

        var values = advertisingFor(segment);
        // For the Ozon pay-per-order segment, orders means direct orders only; every other segment
        // uses the breakdown's Orders.
        var orders = segment == OperationalAdvertisingSegment.OzonPayPerOrder
            ? values.DirectOrders
            : values.Orders;
        // When OrderedAmount is zero, "amount" falls back to Revenue. With spend 300 and 2 orders,
        // "cpo" is 150, while 0 orders gives a dash.
        return suffix switch
        {
            "budget" => Money(values.Spend),
            "ctr" => Ratio(values.Clicks, values.Impressions),
            "cr" => Ratio(orders, values.Clicks),
            "impressions" => Units(values.Impressions),
            "clicks" => Units(values.Clicks),
            "cpc" => DivideMoney(values.Spend, values.Clicks),
            // CPM = spend / impressions × 1000 (cost per thousand impressions).
            "cpm" => DivideMoney(values.Spend * 1000m, values.Impressions),
            "orders" => Units(orders),
            "amount" => Money(values.OrderedAmount == 0 ? values.Revenue : values.OrderedAmount),
            "cpo" => DivideMoney(values.Spend, orders),
            "average_bid" => Ratio(
                values.Spend,
                values.OrderedAmount == 0 ? values.Revenue : values.OrderedAmount),
            _ => "—"
        };
    }

    /// <summary>
    /// Funnel metrics show only when funnel data exists.
    /// </summary>
    private static string Funnel(OperationalArticleMetricValues values, string text)
    {
        return values.HasFunnelData ? text : "—";
    }

    /// <summary>
    /// Per-unit economics metrics show only when economics data exists.
    /// </summary>
    private static string Economics(OperationalArticleMetricValues values, string text)
    {
        return values.HasEconomics ? text : "—";
    }

    /// <summary>
    /// Gives a dash only when there is spend but no base to divide by. Spend 500 with base 0 gives
    /// "—", while spend 0 with base 0 still formats the stored rate.
    /// </summary>
    private static string Drr(decimal spend, decimal baseAmount, decimal rate) =>
        spend > 0 && baseAmount <= 0 ? "—" : Percent(rate);

    /// <summary>
    /// Builds the total row's breakdown for one segment by summing each listed counter over the
    /// given products' per-product breakdowns.
    /// </summary>
    private static OperationalAdvertisingBreakdown AggregateAdvertising(
        IEnumerable<OperationalProductRow> products,
        OperationalAdvertisingSegment segment)
    {
        var rows = products
            .Select(product => OperationalArticleMetricCalculator.AdvertisingFor(product, segment))
            .ToArray();
        return new OperationalAdvertisingBreakdown
        {
            Segment = segment,
            Impressions = rows.Sum(row => row.Impressions),
            Clicks = rows.Sum(row => row.Clicks),
            Baskets = rows.Sum(row => row.Baskets),
            DirectOrders = rows.Sum(row => row.DirectOrders),
            AssociatedOrders = rows.Sum(row => row.AssociatedOrders),
            Revenue = rows.Sum(row => row.Revenue),
            OrderedAmount = rows.Sum(row => row.OrderedAmount),
            Spend = rows.Sum(row => row.Spend)
        };
    }

    /// <summary>
    /// Prefixes are tried in order and the first match wins. Longer prefixes must come before their
    /// shorter stems, or "wb_manual_search_cpc" would match "wb_manual_" with suffix "search_cpc",
    /// and "ozon_search_recommendations_" keys would land in plain Ozon search.
    /// </summary>
    private static bool TrySegment(
        string key,
        out OperationalAdvertisingSegment segment,
        out string suffix)
    {
        foreach (var candidate in new[]
        {
            ("wb_unified_", OperationalAdvertisingSegment.WbUnified),
            ("wb_manual_search_", OperationalAdvertisingSegment.WbManualSearch),
            ("wb_manual_recommendations_", OperationalAdvertisingSegment.WbManualRecommendations),
            ("wb_manual_", OperationalAdvertisingSegment.WbManual),
            ("wb_cpc_", OperationalAdvertisingSegment.WbCpc),
            ("ozon_search_recommendations_", OperationalAdvertisingSegment.OzonSearchAndRecommendations),
            ("ozon_pay_per_order_", OperationalAdvertisingSegment.OzonPayPerOrder),
            ("ozon_search_", OperationalAdvertisingSegment.OzonSearch)
        })
        {
            // Matching is ordinal and case-sensitive.
            if (!key.StartsWith(candidate.Item1, StringComparison.Ordinal))
            {
                continue;
            }

            segment = candidate.Item2;
            // The suffix is whatever follows the prefix, for example "cpc" from
            // "wb_manual_search_cpc".
            suffix = key[candidate.Item1.Length..];
            return true;
        }

        // Out parameters must be set on failure too. The None segment and empty suffix are never
        // used, because the caller returns a dash.
        segment = OperationalAdvertisingSegment.None;
        suffix = "";
        return false;
    }

    /// <summary>
    /// Null money gives a dash; other amounts use the shared money formatter.
    /// </summary>
    private static string Money(decimal? value) =>
        value is { } amount ? OperationalMoneyText.Format(amount) : "—";

    /// <summary>
    /// Whole values use no decimals and others use one, in the current culture, so 12 shows as "12"
    /// and 12.45 rounds to one decimal.
    /// </summary>
    private static string Units(decimal value) =>
        decimal.Truncate(value) == value
            ? value.ToString("N0", CultureInfo.CurrentCulture)
            : value.ToString("N1", CultureInfo.CurrentCulture);

    /// <summary>
    /// The P1 format multiplies by 100, so a fraction of 0.1234 shows as about 12.3 percent in the
    /// current culture's style.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    private static string PercentNullable(decimal? value) =>
        value is { } percent ? Percent(percent) : "—";

    private static string NumberNullable(decimal? value) =>
        value is { } number ? Units(number) : "—";

    /// <summary>
    /// Returns the quotient as a percent. A null numerator or zero denominator gives a dash, so 40
    /// clicks over 1000 impressions shows as 4.0 percent.
    /// </summary>
    private static string Ratio(decimal? numerator, decimal denominator) =>
        numerator is null || denominator == 0
            ? "—"
            : Percent(numerator.Value / denominator);

    /// <summary>
    /// A zero denominator gives a dash instead of throwing a divide-by-zero exception.
    /// </summary>
    private static string DivideMoney(decimal numerator, decimal denominator) =>
        denominator == 0
            ? "—"
            : Money(numerator / denominator);

    private static decimal? DivideNullable(decimal? numerator, decimal denominator) =>
        numerator is null || denominator == 0 ? null : numerator.Value / denominator;
}
