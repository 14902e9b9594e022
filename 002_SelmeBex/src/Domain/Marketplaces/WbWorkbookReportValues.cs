/*
 * Decides whether a WB workbook metric key should be shown as missing instead of a value. A key is
 * missing when its cost or tax inputs are flagged with errors, or its ratio would divide by zero.
 * The dashboard overload also hides financial metrics when no financial data exists.
 */
namespace SelmeBex.Domain.Marketplaces;

/// <summary>
/// Правила отображения исходной Excel-формулы WB-отчёта в summary и карточках товаров.
/// </summary>
public static class WbWorkbookReportValues
{
    /// <summary>
    /// Only keys listed here are treated as needing cost of goods; any other key is false.
    /// </summary>
    public static bool DependsOnCost(string key) => key is
        "cost" or "average_cost" or "profit_delta" or "average_unit_cost" or "excel_product_roi" or "profit" or "margin" or "average_profit" or "profit_without_operating" or "roi"
        or "excel_product_cost" or "excel_product_unit_cost" or "excel_product_cost_rate" or "excel_product_profit" or "excel_product_margin" or "excel_product_profit_per_unit";

    public static bool DependsOnTax(string key) => key is
        "tax_base" or "usn" or "taxes"
        or "excel_product_tax_base" or "excel_product_tax_rate" or "excel_product_usn" or "excel_product_tax";

    /// <summary>
    /// Compensation plus utilization units form the compensated count. Unlike the dashboard
    /// overload, this one has no financial-data check.
    /// </summary>
    public static bool IsMissing(MarketplaceProductMetric product, string key) =>
        product.IsWbWorkbookReport
        && ((product.HasWorkbookCostError && DependsOnCost(key))
            || (product.HasWorkbookTaxError && DependsOnTax(key))
            || IsUndefinedRatio(key, product.Revenue, product.SalesUnits, product.CompensationUnits + product.UtilizationUnits, product.Buyouts, product.Cancellations, product.CostOfGoods, product.ExternalExpenses));

    public static bool IsMissing(MarketplaceDashboardMetrics metrics, string key) =>
        metrics.HasWbWorkbookData
        && ((metrics.HasWorkbookCostError && DependsOnCost(key))
            || (metrics.HasWorkbookTaxError && DependsOnTax(key))
            || (!metrics.HasFinancialData && IsFinancialMetric(key))
            || IsUndefinedRatio(key, metrics.Revenue, metrics.SalesUnits, metrics.CompensationUnits + metrics.UtilizationUnits, metrics.Buyouts, metrics.Cancellations, metrics.CostOfGoods, metrics.ExternalExpenses));

    /// <summary>
    /// Picks the denominator by key and reports whether it is zero. For example, "roi" with cost 0
    /// and external 0 gives true, and "excel_product_tax_rate" with revenue 0 gives true. Any other
    /// key falls into the last branch, which is true only for margin or an excel_product_*_rate key
    /// when revenue is 0.
    /// </summary>
    private static bool IsUndefinedRatio(string key, decimal revenue, decimal units, decimal compensated, decimal buyouts, decimal cancellations, decimal cost, decimal external) =>
        key is "roi" or "excel_product_roi" ? cost + external == 0
        : key is "buyout_rate" or "excel_product_buyout_rate" ? buyouts + cancellations == 0
        : key is "average_sale_price" or "price_before_spp" or "average_logistics" or "excel_product_average_sale_price" or "excel_product_logistics_per_unit" ? units == 0
        : key is "average_cost" or "average_unit_cost" or "average_profit" or "excel_product_unit_cost" or "excel_product_profit_per_unit" ? units + compensated == 0
        : revenue == 0 && (key is "margin" or "excel_product_margin" || key.StartsWith("excel_product_", StringComparison.Ordinal) && key.EndsWith("_rate", StringComparison.Ordinal));

    /// <summary>
    /// Period, order, stock, capitalization and turnover keys stay visible without financial data;
    /// every other key, including unknown ones, counts as financial.
    /// </summary>
    private static bool IsFinancialMetric(string key) => key is not ("period" or "orders" or "orders_units" or "orders_amount"
        or "stock" or "own_stock" or "own_capitalization" or "capitalization_cost" or "capitalization_retail"
        or "average_capitalization" or "turnover_orders");
}
