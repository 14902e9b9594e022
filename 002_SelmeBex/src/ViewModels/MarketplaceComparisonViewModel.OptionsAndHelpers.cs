/*
 * Holds the fixed option catalogs for the comparison workspace's charts and dashboard metrics,
 * plus the helpers that turn per-product analytics into table and export values and into
 * culture-formatted text. DashboardTableExportValue maps a column key to a value taken from a
 * product's current or previous period, or to derived growth and ratio figures. Growth, Ratio and
 * the formatting helpers work as a chain: a null change or missing text becomes a dash, while
 * numeric gaps become zero. Two nested helpers group size-level metrics under catalog variants and
 * order size labels numerically where possible.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.Storage.Pickers;
using Windows.Graphics;

namespace SelmeBex.ViewModels;

/// <summary>
/// Dashboard and product-analytics workspace for marketplace reports.
/// </summary>
public sealed partial class MarketplaceComparisonViewModel : IDisposable, INotifyPropertyChanged, IDataTableHost, IDataTableRowPinHost, IDataTableColumnPresetHost
{
    private static readonly TimeSpan AnalyticsRefreshInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Chart option keys are plain lowercase identifiers; their array order is the only ordering
    /// these declarations give them.
    /// </summary>
    private static readonly string[] ChartMetricKeys = ["revenue", "profit", "orders", "advertising", "roi"];
    private static readonly string[] ChartDimensionKeys = ["marketplace", "store", "product"];
    private static readonly string[] ChartAggregationKeys = ["day", "week", "month"];
    private static readonly string[] ChartTypeKeys = ["bars", "lines", "stacked"];
    /// <summary>
    /// Each entry pairs an internal metric key with its display label; the keys are the identifiers
    /// that DefaultMetricKeys and SalesShareKeys refer to.
    /// </summary>
    private static readonly DashboardMetricOption[] DashboardMetricOptions =
    [
        new("profit", "Чистая прибыль/Марж-сть"), new("profit_without_operating", "Прибыль без опер. расх./Марж. без опер. расх."), new("margin", "Маржинальность по прибыли"), new("revenue", "Продажи без возвратов"),
        new("orders", "Заказы"), new("operational_sales", "Продажи: оперативный обзор"), new("realization", "Реализация"), new("buyouts", "Выкупы"), new("returns", "Возвраты"),
        new("average_sale_price", "Средний чек"), new("price_before_spp", "Цена до СПП"), new("marketplace_discount", "СПП"), new("buyout_rate", "Процент выкупа"),
        new("cost", "Себестоимость"), new("operating_expenses", "Всего внешних расходов"), new("wb_deductions", "Все удержания МП"), new("commission", "Комиссия"), new("nominal_commission", "Номинальная комиссия"), new("wb_reward", "Итоговое вознаграждение ВБ"), new("acquiring", "Эквайринг"), new("logistics", "Логистика"), new("storage", "Хранение"), new("acceptance", "Плат. приемка"),
        new("advertising", "Реклама всего/ДРР"), new("advertising_orders", "Реклама всего/ДРРз"), new("other_deductions", "Прочие удержания"), new("penalties", "Штрафы"), new("reward_corrections", "Корректировки вознаграждения"),
        new("compensation_damage", "Компенсация без баллов"), new("compensation_points", "Компенсация с баллами"), new("loyalty_program", "Участие в ПЛ"), new("wb_promotion", "Продвижение WB"), new("jam", "Джем"), new("review_writeoff", "Списание за отзыв"), new("transit", "Транзит"), new("supply_change", "Изменение условий поставки"), new("utilization", "Утилизация"), new("other_wb_deductions", "Прочие удержания WB"), new("payment_schedule", "Разовое изменение срока вывода ДС"), new("payout", "Оплата на Р/С"),
        new("tax_base", "Налоговая база"), new("vat", "НДС"), new("usn", "Налог УСН/АУСН"), new("taxes", "Всего налогов"), new("roi", "ROI"), new("stock", "FBO остатки"), new("own_stock", "FBS остатки"), new("total_stock", "Всего остатков"), new("capitalization_cost", "Капитализация по себес."), new("capitalization_retail", "Капитализация по розн."), new("own_capitalization", "Капитализ. на моих складах"), new("average_capitalization", "Капитализация запасов всего"),
        new("turnover_sales", "Оборачиваемость по прод."), new("turnover_orders", "Оборачиваемость по зак."), new("average_logistics", "Ср. стоимость логистики на 1 шт."), new("average_profit", "Средняя прибыль на 1 шт."), new("cancellations", "Отмены и невыкупы"), new("buyer_cashback", "Использованный покупателем CashBack"), new("accrued_cashback", "Начисленный Cashback покупателям"), new("average_unit_cost", "Себестоимость на ед."),
        new("delivery_logistics", "Логистика доставок"), new("return_logistics", "Логистика возвратов"), new("defect_compensation", "Компенсация брака"), new("defect_units", "Кол-во брака"), new("damage_compensation", "Компенсация ущерба"), new("damage_units", "Кол-во ущерба"), new("ozon_price_after_discount", "Цена со скидкой Ozon")
    ];
    /// <summary>
    /// Every key here also appears in DashboardMetricOptions, so each default metric has a label.
    /// </summary>
    private static readonly string[] DefaultMetricKeys = ["own_stock", "stock", "total_stock", "revenue", "profit", "roi", "buyout_rate", "cost", "returns", "cancellations", "wb_deductions", "payout", "taxes", "operating_expenses", "logistics", "storage"];
    /// <summary>
    /// Ordinal comparison makes membership exact and case-sensitive, so keys must match the
    /// DashboardMetricOptions spelling exactly; every entry here is one of those keys.
    /// </summary>
    private static readonly HashSet<string> SalesShareKeys = new(StringComparer.Ordinal) { "marketplace_discount", "buyer_cashback", "cost", "operating_expenses", "wb_deductions", "commission", "nominal_commission", "acquiring", "logistics", "delivery_logistics", "return_logistics", "storage", "acceptance", "advertising", "other_deductions", "penalties", "reward_corrections", "compensation_points", "loyalty_program", "accrued_cashback", "wb_promotion", "jam", "review_writeoff", "transit", "supply_change", "utilization", "other_wb_deductions", "payment_schedule", "vat", "usn", "taxes" };

    /// <summary>
    /// The null-conditional access means no selected store filter yields null for the comparison
    /// instead of throwing.
    /// </summary>
    private bool MatchesStoreFilter(StoreProfile store) => store.Id == SelectedStoreFilter?.StoreId;
    private bool MatchesMarketplaceFilter(StoreProfile store) => store.Marketplace == SelectedMarketplace();
    /// <summary>
    /// Rebuilds the table from the products already held rather than loading new data; it does
    /// nothing after disposal or while the product list is empty.
    /// </summary>
    private void RefreshDashboardProductAnalyticsTableFromLastSnapshot() { if (!_disposed && Products.Count > 0) RebuildProductAnalyticsTable(Products); }
    /// <summary>
    /// Resolves one export cell: if the availability check reports the key missing for the current
    /// period, the result is null before any lookup. Otherwise the key selects a stored field, a
    /// sum (compensation, refusals_returns, advertising_total), a Growth delta against the previous
    /// period, or a Ratio share. Unknown keys also return null. For example drr_total with
    /// advertising 100, bonus 50 and sales 3000 gives 150 / 3000 = 0.05.
    /// </summary>
    private static object? DashboardTableExportValue(DashboardProductExportItem item, string key)
    {
        var product = item.Product;
        var c = item.Current; var p = item.Previous;
        if (MarketplaceDashboardValueAvailability.IsMissing(c, key)) return null;
        return key switch
        {
            "article" => item.Article, "comments" => item.Comments, "photo" => item.PhotoUrl, "store" => product.StoreName, "brand" => product.Brand, "category" => item.Category, "marketplace_article" => product.ProductId, "average_cost" => c.AverageUnitCost, "operating_expenses" => c.OwnExpenses, "other_deductions" => c.Deductions, "price_before_spp" => c.AveragePriceBeforeDiscount, "price_before_spp_delta" => Growth(c.AveragePriceBeforeDiscount, p.AveragePriceBeforeDiscount), "average_sale_price" => c.AverageCheck, "realization" => c.EffectiveRealization, "turnover_sales" => c.SalesTurnoverDays, "turnover_orders" => c.OrdersTurnoverDays, "sales" => c.SalesUnits, "payout" => c.Payout, "returns" => c.ReturnAmount, "cost" => c.CostOfGoods, "penalties" => c.Penalties, "orders_units" => c.Orders, "orders_delta" => Growth(c.Orders, p.Orders), "orders_amount" => c.EffectiveOrderAmount, "fact_commission" => c.Commission, "nominal_commission" => c.NominalCommission, "acquiring" => c.Acquiring, "wb_reward" => c.WbReward, "compensation" => c.CompensationWithPoints + c.CompensationWithoutPoints, "marketplace_discount" => c.MarketplaceDiscount, "average_logistics" => c.AverageLogisticsPerUnit, "capitalization_cost" => c.MarketplaceCapitalization, "average_capitalization" => c.AverageCapitalization, "capitalization_retail" => c.RetailCapitalization, "own_capitalization" => c.OwnCapitalization, "logistics" => c.Logistics, "storage" => c.Storage, "refusals_returns" => c.Returns + c.Cancellations, "total_sales" => c.EffectiveSalesAmount, "buyout_rate" => c.BuyoutRate, "average_profit" => c.AverageProfitPerUnit, "taxes" => c.Tax, "tax_base" => c.TaxBase, "profit" => c.Profit, "profit_delta" => Growth(c.Profit, p.Profit), "profit_without_operating" => c.ProfitWithoutOperatingExpenses, "roi" => c.Roi, "revenue_share" => item.RevenueShare, "margin" => c.Margin, "margin_without_operating" => c.MarginWithoutOperatingExpenses, "advertising" => c.Advertising, "drr_sales" => Ratio(c.Advertising, c.EffectiveSalesAmount), "advertising_bonus" => c.AdvertisingBonus, "drr_bonus" => Ratio(c.AdvertisingBonus, c.EffectiveSalesAmount), "advertising_total" => c.Advertising + c.AdvertisingBonus, "drr_total" => Ratio(c.Advertising + c.AdvertisingBonus, c.EffectiveSalesAmount), "drr_orders" => Ratio(c.Advertising + c.AdvertisingBonus, c.EffectiveOrderAmount), "acceptance" => c.Acceptance, "abc_profit" => item.ProfitAbc, "abc_revenue" => item.RevenueAbc, "stock" => c.MarketplaceStockUnits, "own_stock" => c.OwnStockUnits, "stock_to_client" => item.InWayToClientUnits, "stock_from_client" => item.InWayFromClientUnits, "marketplace" => product.MarketplaceText, "product" => product.DisplayName, "sku" => product.ProductId, "orders" => c.Orders, "buyouts" => ProductAnalyticsWorkbookPolicy.DisplayedBuyouts(c.HasFinancialData, c.SalesUnits, c.Returns, c.Buyouts), "revenue" => c.EffectiveSalesAmount, _ => null
        };
    }
    /// <summary>
    /// Relative change against the magnitude of the previous value, so improvement stays positive
    /// even from a negative base: previous −50 and current −25 give 25 / 50 = 0.5, and previous 80,
    /// current 120 give 0.5 too. A zero previous value returns null, which FormatChange shows as a
    /// dash.
    /// </summary>
    private static decimal? Growth(decimal current, decimal previous) => previous == 0m ? null : (current - previous) / Math.Abs(previous);
    /// <summary>
    /// Division by zero is avoided by returning 0 rather than null, so a product with no sales
    /// shows a zero share instead of a blank.
    /// </summary>
    private static decimal Ratio(decimal numerator, decimal denominator) => denominator != 0m ? numerator / denominator : 0m;
    /// <summary>
    /// Trims the converted text; null, empty or whitespace-only values all become an em dash.
    /// </summary>
    private static string TextOrDash(object? value) { var text = Convert.ToString(value, CultureInfo.CurrentCulture)?.Trim(); return string.IsNullOrWhiteSpace(text) ? "—" : text; }
    /// <summary>
    /// Null counts as zero; conversion uses the invariant culture, so a string that is not in
    /// invariant numeric form makes Convert.ToDecimal throw.
    /// </summary>
    private static decimal ToDecimal(object? value) => value is null ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Two decimal places with current-culture grouping, followed by the ruble sign.
    /// </summary>
    private static string TableMoney(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    private static string Number(object? value, string format) => ToDecimal(value).ToString(format, CultureInfo.CurrentCulture);
    /// <summary>
    /// The P format multiplies by 100, so 0.1234 is shown as 12.3 percent with current-culture
    /// separators and spacing.
    /// </summary>
    private static string Percent(object? value) => ToDecimal(value).ToString("P1", CultureInfo.CurrentCulture);
    /// <summary>
    /// The three format sections cover positive, negative and zero: 0.256 gives +25.6%, −0.05 gives
    /// −5.0%, and 0 gives 0.0% without a sign; the % placeholder multiplies by 100.
    /// </summary>
    private static string FormatChange(object? value) => value is null ? "—" : ToDecimal(value).ToString("+0.0%;-0.0%;0.0%", CultureInfo.CurrentCulture);
    /// <summary>
    /// Indexes catalog variants by barcode and by size label so size-level metrics can be
    /// attributed to a variant. TryAdd keeps the first variant seen when several share a barcode or
    /// a size label.
    /// </summary>
    private sealed class ProductAnalyticsSizeVariantResolver
    {
        private readonly Dictionary<string, MarketplaceCatalogVariant> _byBarcode = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Size labels use culture-aware case-insensitive matching, while barcodes use ordinal
        /// case-insensitive matching.
        /// </summary>
        private readonly Dictionary<string, MarketplaceCatalogVariant> _bySize = new(StringComparer.CurrentCultureIgnoreCase);
        public ProductAnalyticsSizeVariantResolver(IReadOnlyList<MarketplaceCatalogVariant> variants)
        {
            foreach (var variant in variants)
            {
                // Blank barcodes are skipped and the rest trimmed, matching the trimming applied
                // to metric barcodes in Resolve.
                foreach (var barcode in variant.Barcodes.Where(value => !string.IsNullOrWhiteSpace(value)))
                    _byBarcode.TryAdd(barcode.Trim(), variant);
                _bySize.TryAdd(SizeLabel(variant.Name), variant);
            }
        }
        public MarketplaceCatalogVariant? Resolve(MarketplaceProductSizeMetric metric)
        {
            var barcode = metric.Barcode.Trim();
            // A barcode match takes priority; an empty barcode, or one not in the index, falls
            // back to the metric's size label, and returns null if that misses too.
            return barcode.Length > 0 && _byBarcode.TryGetValue(barcode, out var byBarcode)
                ? byBarcode
                : _bySize.GetValueOrDefault(SizeLabel(metric.Size));
        }
        /// <summary>
        /// The "variant:" and "size:" prefixes keep resolved and unresolved metrics from sharing a
        /// key. The ASCII unit separator joins variant id and name, so metrics resolving to the
        /// same variant collect under one key.
        /// </summary>
        public string GroupKey(MarketplaceProductSizeMetric metric)
        {
            var variant = Resolve(metric);
            return variant is null
                ? "size:" + SizeLabel(metric.Size)
                : "variant:" + variant.Id + "\u001F" + variant.Name;
        }
    }
    /// <summary>
    /// Orders size labels numerically when both parse as numbers in the current culture, so "42"
    /// sorts before "104" although an ordinal string comparison would put "104" first. If either
    /// side fails to parse, such as "42" against "XL" or a null, it falls back to culture-aware
    /// case-insensitive text order.
    /// </summary>
    private sealed class NaturalProductSizeComparer : IComparer<string>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static NaturalProductSizeComparer Instance { get; } = new();
        public int Compare(string? left, string? right)
        {
            if (decimal.TryParse(left, NumberStyles.Number, CultureInfo.CurrentCulture, out var leftNumber)
                && decimal.TryParse(right, NumberStyles.Number, CultureInfo.CurrentCulture, out var rightNumber))
                return leftNumber.CompareTo(rightNumber);
            return StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
        }
    }
}
