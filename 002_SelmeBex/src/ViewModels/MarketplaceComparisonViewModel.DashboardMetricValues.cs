/*
 * Turns per-product marketplace metrics into the dashboard's numbers, units, column captions and
 * cell text. DashboardMetricValue resolves a column key either to a custom formula evaluated
 * against a one-product dashboard calculation or to a built-in figure, with fallbacks for zero
 * fields. DashboardMetricUnit and FormatDashboardValue then pick and apply a display unit, and
 * ProductAnalyticsTableCellText formats export values per column key. Product identity helpers
 * match rows across stores, inventory positions and ABC grouping.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Insights;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, IDataTableHost, IDataTableRowPinHost, INotifyPropertyChanged, IDisposable
{
    private static string ProductAnalyticsCategoryName(MarketplaceProductMetric product, OzonProductCatalogItem? catalog)
    {
        // A non-blank category name wins; otherwise a nonzero catalog category id is used as text,
        // e.g. Category null and DescriptionCategoryId 17 gives "17", and with neither the result
        // is an empty string.
        if (!string.IsNullOrWhiteSpace(product.Category))
            return product.Category;
        return catalog is not null && catalog.DescriptionCategoryId != 0
            ? catalog.DescriptionCategoryId.ToString(CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// nonPositiveLabel is passed through unchanged to the ABC classifier.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildAbcClasses(
        IReadOnlyCollection<MarketplaceProductMetric> products,
        Func<MarketplaceProductMetric, decimal> selector,
        string nonPositiveLabel = "—")
    {
        // Rows are grouped by store plus product id, ignoring case, so two rows for the same
        // product summed by the selector become one ABC entry, e.g. 300 and 200 become 500.
        var metrics = products
            .GroupBy(ProductTableKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ProductAnalyticsAbcMetric(group.Key, group.Sum(selector)))
            .ToArray();
        return ProductAnalyticsWorkbookPolicy.ClassifyAbc(metrics, nonPositiveLabel);
    }

    /// <summary>
    /// Two products are the same only when both store id and product id match, ignoring case.
    /// </summary>
    private static bool SameProduct(MarketplaceProductMetric left, MarketplaceProductMetric right) =>
        string.Equals(left.StoreId, right.StoreId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.ProductId, right.ProductId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires the same store, then accepts any of three links: equal product ids, a non-blank
    /// article equal to the position's vendor code, or a size barcode equal to the position's
    /// product id. The blank-article check stops two empty strings from counting as a match.
    /// </summary>
    private static bool MatchesInventory(MarketplaceProductMetric product, MarketplaceInventoryPosition position) =>
        string.Equals(product.StoreId, position.StoreId, StringComparison.OrdinalIgnoreCase) &&
        (string.Equals(product.ProductId, position.ProductId, StringComparison.OrdinalIgnoreCase) ||
         !string.IsNullOrWhiteSpace(product.Article) && string.Equals(product.Article, position.VendorCode, StringComparison.OrdinalIgnoreCase) ||
         product.SizeMetrics.Any(size => string.Equals(size.Barcode, position.ProductId, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The ASCII unit separator keeps the two parts apart, so store "a" with product "bc" and store
    /// "ab" with product "c" give different keys. Both parts are trimmed first.
    /// </summary>
    private static string ProductTableKey(MarketplaceProductMetric product) =>
        product.StoreId.Trim() + "\u001F" + product.ProductId.Trim();

    /// <summary>
    /// A nonzero realization amount is used as is; zero falls back to revenue.
    /// </summary>
    private static decimal EffectiveRealization(MarketplaceProductMetric product)
    {
        if (product.RealizationAmount != 0m) return product.RealizationAmount;
        return product.Revenue;
    }

    /// <summary>
    /// Zero sales amount falls back to revenue, e.g. SalesAmount 0 and Revenue 900 give 900.
    /// </summary>
    private static decimal EffectiveSalesAmount(MarketplaceProductMetric product) =>
        product.SalesAmount != 0m ? product.SalesAmount : product.Revenue;

    /// <summary>
    /// Keys known to the workbook columns sort by the workbook value; any other key sorts by its
    /// export value, with null replaced by an empty string.
    /// </summary>
    private static object? DashboardTableSortValue(DashboardProductExportItem item, string key) =>
        ProductAnalyticsWorkbookColumns.SelectableKeys.Contains(key)
            ? ProductAnalyticsWorkbookValue(item, key)
            : DashboardTableExportValue(item, key) ?? "";

    /// <summary>
    /// Returns null for an unknown key, an unknown custom metric or a failed formula, and a decimal
    /// otherwise.
    /// </summary>
    private decimal? DashboardMetricValue(MarketplaceProductMetric product, string key)
    {
        // A custom key is "custom:" (7 characters) followed by a Guid in "N" form, 32 hex digits
        // without hyphens; anything else falls through to the built-in keys.
        if (key.StartsWith("custom:", StringComparison.Ordinal) &&
            Guid.TryParseExact(key[7..], "N", out var metricId))
        {
            var custom = _dashboardInsights.Metrics.FirstOrDefault(item => item.Id == metricId);
            // A well-formed id with no matching custom metric yields null rather than a built-in
            // value.
            if (custom is null) return null;
            try
            {
                // The formula sees variables from a dashboard calculation over this single product
                // only; any exception from the calculation or evaluation is swallowed and gives
                // null.
                var evaluated = MarketplaceDashboardCalculator.Calculate([product], null, null, 1).Current;
                return _dashboardMetricEvaluator.Evaluate(custom.Formula, DashboardVariables(evaluated));
            }
            catch { return null; }
        }
        var sales = EffectiveSalesAmount(product);
        // For rows that are not WB workbook reports, zero fields fall back: realization to
        // revenue, orders to sales, units to buyouts. Workbook reports keep their zeros, e.g.
        // RealizationAmount 0 and Revenue 500 give 500 only outside a workbook.
        var realization = !product.IsWbWorkbookReport && product.RealizationAmount == 0m ? product.Revenue : product.RealizationAmount;
        var orders = !product.IsWbWorkbookReport && product.OrderAmount == 0m ? sales : product.OrderAmount;
        var units = !product.IsWbWorkbookReport && product.SalesUnits == 0m ? product.Buyouts : product.SalesUnits;
        // Ratios return 0 instead of dividing by zero. Example for buyout_rate: 8 units, 1 return
        // and 1 cancellation give 8 / 10 = 0.8. For roi, cost 1000, operating expenses 200 and
        // self-buyout 200 give a base of 1000, so profit 250 gives 0.25.
        return key switch
        {
            "revenue" => sales,
            "profit" => product.EffectiveProfit,
            "profit_without_operating" => product.EffectiveProfit + product.ExternalExpenses,
            "realization" => realization,
            "returns" => product.ReturnAmount,
            "average_sale_price" => units == 0 ? 0 : sales / units,
            "marketplace_discount" => product.MarketplaceDiscount != 0 ? product.MarketplaceDiscount : sales - realization,
            "wb_reward" => product.WbReward,
            "orders" => orders,
            "buyout_rate" => units + product.Returns + product.Cancellations == 0
                ? 0
                : units / (units + product.Returns + product.Cancellations),
            "wb_deductions" => product.WbDeductions,
            "logistics" => product.Logistics,
            "advertising" => product.Advertising,
            "storage" => product.Storage,
            "acceptance" => product.Acceptance,
            "other_deductions" => product.Deductions,
            "roi" => product.CostOfGoods + product.ExternalExpenses - product.SelfBuyoutExpenses == 0 ? 0 : product.EffectiveProfit / (product.CostOfGoods + product.ExternalExpenses - product.SelfBuyoutExpenses),
            "cost" => product.CostOfGoods,
            "operating_expenses" => product.ExternalExpenses,
            "taxes" => product.Tax,
            "tax_base" => product.TaxBase,
            "commission" => product.Commission,
            "nominal_commission" => product.NominalCommission,
            "acquiring" => product.Acquiring,
            "price_before_spp" => units == 0 ? 0 : realization / units,
            "penalties" => product.Penalties,
            "compensation_points" => product.CompensationWithPoints,
            "compensation_without_points" => product.CompensationWithoutPoints != 0 ? product.CompensationWithoutPoints : product.Compensation,
            "compensation_damage" => product.CompensationWithoutPoints != 0 ? product.CompensationWithoutPoints : product.Compensation,
            "reward_corrections" => product.RewardCorrections,
            "loyalty_program" => product.LoyaltyParticipation + product.AccruedCashback,
            "wb_promotion" => product.WbPromotion,
            "jam" => product.Jam,
            "review_writeoff" => product.ReviewWriteoff,
            "transit" => product.Transit,
            "supply_change" => product.SupplyChange,
            "utilization" => product.UtilizationDeduction,
            "other_wb_deductions" => product.OtherWbDeductions,
            "payment_schedule" => product.PaymentSchedule,
            "payout" => product.Payout,
            "vat" => product.Vat,
            "usn" => product.Usn,
            "average_logistics" => units == 0 ? 0 : product.Logistics / units,
            "average_profit" => units + product.CompensationUnits == 0 ? 0 : product.EffectiveProfit / (units + product.CompensationUnits),
            "advertising_orders" => orders == 0 ? 0 : product.Advertising / orders,
            _ => null
        };
    }

    /// <summary>
    /// Units steer formatting only; values such as 0.25 stay fractions until FormatDashboardValue
    /// applies them.
    /// </summary>
    private MetricUnit DashboardMetricUnit(string key)
    {
        // A custom option with the same key overrides the built-in mapping below.
        var custom = DashboardMetricOptionsView.FirstOrDefault(option => option.Key == key && option.IsCustom);
        if (custom is not null) return custom.Unit;
        // Any key not listed, including unknown ones, is treated as roubles.
        return key switch
        {
            "roi" or "buyout_rate" or "advertising_orders" or "margin" => MetricUnit.Percent,
            "stock" or "own_stock" or "defect_units" or "damage_units" => MetricUnit.Pieces,
            "turnover_sales" or "turnover_orders" => MetricUnit.Number,
            _ => MetricUnit.Rubles,
        };
    }

    /// <summary>
    /// P1 multiplies by 100, so roi 0.25 shows as 25.0 % in the current culture's layout; Number
    /// and any other unit get N2 without a suffix.
    /// </summary>
    private static string FormatDashboardValue(decimal value, MetricUnit unit) => unit switch
    {
        MetricUnit.Rubles => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽",
        MetricUnit.Pieces => value.ToString("N0", CultureInfo.CurrentCulture) + " шт.",
        MetricUnit.Percent => value.ToString("P1", CultureInfo.CurrentCulture),
        _ => value.ToString("N2", CultureInfo.CurrentCulture),
    };

    /// <summary>
    /// A new dictionary is built on each call; lookups are case-sensitive.
    /// </summary>
    private static IReadOnlyDictionary<string, string> DashboardTableColumnNames() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["article"] = "Артикул",
        ["comments"] = "Комментарии",
        ["photo"] = "Фото",
        ["store"] = "Магазин",
        ["brand"] = "Бренд",
        ["category"] = "Категория",
        ["marketplace_article"] = "Артикул маркетплейса",
        ["average_cost"] = "Себестоимость на ед.",
        ["operating_expenses"] = "Всего внешних расходов",
        ["other_deductions"] = "Прочие удержания",
        ["price_before_spp"] = "Цена до СПП",
        ["price_before_spp_delta"] = "Цена до СПП (динамика)",
        ["average_sale_price"] = "Средн. цена продажи",
        ["realization"] = "Сумма реализации",
        ["turnover_sales"] = "Оборачиваемость по прод.",
        ["turnover_orders"] = "Оборачиваемость по зак.",
        ["sales"] = "Продажи",
        ["payout"] = "К перечислению",
        ["returns"] = "Возвраты",
        ["cost"] = "Себестоимость продаж",
        ["penalties"] = "Штрафы",
        ["orders_units"] = "Заказы шт.",
        ["orders_delta"] = "Заказы (динамика)",
        ["orders_amount"] = "Заказы ₽",
        ["fact_commission"] = "Комиссия",
        ["nominal_commission"] = "Номинальная комиссия",
        ["acquiring"] = "Эквайринг",
        ["wb_reward"] = "Итоговое вознаграждение ВБ",
        ["compensation"] = "Компенсация",
        ["marketplace_discount"] = "Скидка МП",
        ["average_logistics"] = "Ср. стоимость логистики",
        ["capitalization_cost"] = "Капитализация по себес.",
        ["average_capitalization"] = "Капитализация запасов всего",
        ["capitalization_retail"] = "Капитализация по розн.",
        ["own_capitalization"] = "Капитализ. на моих складах",
        ["logistics"] = "Стоимость логистики",
        ["storage"] = "Хранение",
        ["refusals_returns"] = "Количество отказов + возвраты",
        ["total_sales"] = "Всего продаж",
        ["buyout_rate"] = "Процент выкупа",
        ["average_profit"] = "Средняя прибыль на 1 шт",
        ["taxes"] = "Налоги",
        ["tax_base"] = "Налоговая база",
        ["profit"] = "Прибыль",
        ["profit_delta"] = "Прибыль (динамика)",
        ["profit_without_operating"] = "Прибыль без опер. расх.",
        ["roi"] = "ROI",
        ["revenue_share"] = "Доля в общей выручке",
        ["margin"] = "Маржинальность",
        ["margin_without_operating"] = "Маржинальность без опер. расх.",
        ["advertising"] = "Расходы на рекламу",
        ["drr_sales"] = "ДРР по продажам, %",
        ["advertising_bonus"] = "Расходы на рекламу с бонусов",
        ["drr_bonus"] = "ДРР бонусов",
        ["advertising_total"] = "Общие расходы на рекламу",
        ["drr_total"] = "Общая ДРР",
        ["drr_orders"] = "ДРР по заказам, %",
        ["acceptance"] = "Платная приемка",
        ["abc_profit"] = "ABC-анализ по чистой прибыли",
        ["abc_revenue"] = "ABC-анализ по выручке",
        ["stock"] = "Остатки на складах МП, шт",
        ["own_stock"] = "Остатки на моих складах, шт",
        ["stock_to_client"] = "Остатки в пути к клиенту, шт",
        ["stock_from_client"] = "Остатки в пути от клиента, шт",
        ["marketplace"] = "Площадка",
        ["product"] = "Товар",
        ["sku"] = "SKU / ID",
        ["orders"] = "Заказы",
        ["buyouts"] = "Выкупы",
        ["revenue"] = "Выручка",
    };

    /// <summary>
    /// Unknown keys fall back to the key itself as the caption.
    /// </summary>
    private static string DashboardTableColumnName(string key) =>
        DashboardTableColumnNames().GetValueOrDefault(key, key);

    /// <summary>
    /// Text columns, percentages, day counts and piece counts each get their own format; every
    /// other key is formatted as money.
    /// </summary>
    private static string ProductAnalyticsTableCellText(DashboardProductExportItem item, string key)
    {
        var value = DashboardTableExportValue(item, key);
        // A photo cell shows a dash only when there is no photo URL and is empty otherwise.
        // Returns combine money with a count, e.g. returns 2 plus cancellations 1 gives "… / 3
        // шт.".
        return key switch
        {
            "article" or "comments" or "category" or "store" or "brand" or "marketplace_article" or "abc_profit" or "abc_revenue" or "marketplace" or "product" or "sku" => TextOrDash(value),
            "photo" => string.IsNullOrWhiteSpace(item.PhotoUrl) ? "—" : "",
            "orders_delta" or "profit_delta" or "price_before_spp_delta" => FormatChange(value),
            "turnover_sales" or "turnover_orders" => Number(value, "N1") + " дн.",
            "returns" => TableMoney(item.Current.ReturnAmount) + " / " + (item.Current.Returns + item.Current.Cancellations).ToString("N0", CultureInfo.CurrentCulture) + " шт.",
            "orders_units" or "sales" or "buyouts" or "stock" or "own_stock" or "stock_to_client" or "stock_from_client" or "refusals_returns" or "orders"
                => Number(value, "N0") + " шт.",
            "buyout_rate" or "roi" or "revenue_share" or "margin" or "margin_without_operating" or "drr_sales" or "drr_bonus" or "drr_total" or "drr_orders"
                => Percent(value),
            _ => TableMoney(ToDecimal(value))
        };
    }
}
