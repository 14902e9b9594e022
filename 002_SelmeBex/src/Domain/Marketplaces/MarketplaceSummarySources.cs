/*
 * Rebuilds operational sales totals and source flags on dashboard metrics from per-product rows,
 * and picks the note that explains where order figures come from.
 */
namespace SelmeBex.Domain.Marketplaces;

/// <summary>Определяет актуальный источник сумм прибыли/заказов по диапазону.</summary>
public static class MarketplaceSummarySources
{
    public static bool HasPendingFinance(MarketplaceDashboardMetrics value) => value.HasPendingWbFinance || value.HasOzonOrdersWithoutAccruals;

    public static MarketplaceDashboardMetrics Apply(
        MarketplaceDashboardMetrics value,
        IReadOnlyList<MarketplaceProductMetric> rows)
    {
        // Returns a copy with five fields replaced. Rows with WB trading data contribute buyouts
        // minus returns; other rows contribute their revenue and sales units. Finance counts as
        // the sales source when any row has financial data but no WB operational sales.
        return value with
        {
            SummaryOrdersUseFinance = rows.Any(row => row.SummaryOrdersUseFinance || row.WbSummaryTrading?.UsesFinancialOrders == true),
            OperationalSalesAmount = rows.Sum(row => row.WbSummaryTrading is { } trading ? trading.BuyoutAmount - trading.ReturnAmount : row.Revenue),
            OperationalSalesUnits = rows.Sum(row => row.WbSummaryTrading is { } trading ? (decimal)(trading.Buyouts - trading.Returns) : row.SalesUnits),
            HasOperationalSalesData = rows.Any(row => row.HasFinancialData || row.WbSummaryTrading?.HasOperationalSales == true),
            OperationalSalesUseFinance = rows.Any(row => row.HasFinancialData && row.WbSummaryTrading?.HasOperationalSales != true)
        };
    }

    public static string OrderNote(MarketplaceDashboardMetrics value)
    {
        // The text depends only on SummaryOrdersUseFinance, so it reflects the rows only after
        // Apply has set that flag.
        return value.SummaryOrdersUseFinance
            ? "Для дат без оперативного покрытия использован финотчёт. Он содержит только представленные в нём заказы; при отсутствии даты заказа — продажи по финансовой дате, в том числе у Ozon."
            : "Оперативные заказы за выбранный период, включая сегодня, на момент последней синхронизации.";
    }
}
