/*
 * Decides whether a dashboard metric, given by its string key, has no value and which placeholder
 * text to show instead. IsMissing checks operational sales by its own flag first, then the
 * workbook rules. Only for Ozon data does it go on to check cost errors, tax errors and absent
 * financial data. MissingText picks the missing-cost text, the awaiting-accruals text or the
 * generic no-data text.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceDashboardValueAvailability
{
    public static bool IsMissing(MarketplaceDashboardMetrics value, string key)
    {
        if (key == "operational_sales")
        {
            return !value.HasOperationalSalesData;
        }

        if (WbWorkbookReportValues.IsMissing(value, key)) return true;
        // Without Ozon data, only the workbook rules can mark a key missing.
        if (!value.HasOzonData) return false;
        if (value.HasOzonCostError && DependsOnCost(key)) return true;
        if (value.HasOzonTaxCostError && WbWorkbookReportValues.DependsOnTax(key)) return true;
        return !value.HasFinancialData && IsFinancialMetric(key);
    }

    public static string MissingText(MarketplaceDashboardMetrics value, string key)
    {
        if ((value.HasWorkbookCostError || value.HasOzonCostError) && DependsOnCost(key)) return "Нет себестоимости";
        // Tax errors show the same missing-cost text as cost errors.
        if ((value.HasWorkbookTaxError || value.HasOzonTaxCostError) && WbWorkbookReportValues.DependsOnTax(key)) return "Нет себестоимости";
        // The awaiting-accruals text applies only when Ozon or workbook data exists but financial
        // data does not.
        return (value.HasOzonData || value.HasWbWorkbookData) && !value.HasFinancialData && IsFinancialMetric(key)
            ? "Ожидаются начисления"
            : "Нет данных";
    }

    /// <summary>
    /// Adds margin_without_operating to the workbook's cost-dependent keys.
    /// </summary>
    private static bool DependsOnCost(string key) => WbWorkbookReportValues.DependsOnCost(key)
        || key == "margin_without_operating";

    /// <summary>
    /// Keys not listed here, including operational_sales, are not financial.
    /// </summary>
    private static bool IsFinancialMetric(string key) => key switch
    {
        "revenue" or "buyouts" or "returns" or "storage" or
        "total_sales" or "realization" or "buyout_rate" or "advertising" or "sales" or
        "taxes" or "refusals_returns" or "price_before_spp" or "return_logistics" or
        "other_deductions" or "average_sale_price" or "nominal_commission" or "delivery_logistics" or
        "operating_expenses" or "ozon_price_after_discount" or "marketplace_discount" or "payout" or
        "profit" or "margin" or "profit_delta" or "average_cost" or "compensation" or
        "profit_without_operating" or "margin_without_operating" or "roi" or "vat" or "usn" or "cost" or
        "average_unit_cost" or "average_logistics" or "advertising_total" or "average_profit" or "external_costs" or
        "turnover_sales" or "tax_base" or "wb_deductions" or "commission" or "acceptance" or
        "drr_orders" or "fact_commission" or "acquiring" or "logistics" or "penalties" or
        "drr_sales" or "drr_total" or "other_wb_deductions" or "compensation_points" or "compensation_without_points" => true,
        _ => false
    };
}
