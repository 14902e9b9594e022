/*
 * Turns a raw marketplace snapshot into per-product metrics for profit and loss, and into revenue
 * rows used to allocate external expenses. Wildberries snapshots go through the product report
 * calculator. Other snapshots go through the raw analytics calculator after Ozon inputs without
 * financial data are removed. BuildAllocationBasis groups Ozon inputs by month and product itself,
 * and delegates every other marketplace.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.ProfitAndLoss;

public static class ProfitAndLossSnapshotCalculator
{
    /// <summary>
    /// Product id given to the product report's unallocated row, so profit-and-loss data can
    /// address it by its own id.
    /// </summary>
    public const string WbUnallocatedProductId = "__WB_PNL_UNALLOCATED__";

    public static IReadOnlyList<MarketplaceProductMetric> Calculate(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext profitability,
        MarketplaceRawAnalyticsSnapshot? storageContext = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(profitability);
        // Non-Wildberries snapshots skip the product report. Ozon inputs lacking financial data
        // are dropped first.
        if (snapshot.Marketplace != MarketplaceKind.Wildberries)
        {
            return MarketplaceRawAnalyticsCalculator.Calculate(WithoutOzonEstimates(snapshot), profitability, false);
        }
        // The sales funnel and advertising expense lists are emptied before the report runs. The
        // optional storageContext is passed through unchanged.
        var products = WbProductReportCalculator.Calculate(
            snapshot with
            {
                WbSalesFunnel = Array.Empty<SalesFunnelProductHistory>(),
                WbAdvertisingExpenses = Array.Empty<MarketplaceAdvertisingExpenseSnapshot>()
            },
            profitability,
            storageContext);
        // Only products with financial data are returned, so rows that carry nothing financial
        // never reach the period calculation.
        return products.Where(product => product.HasFinancialData)
            .Select(product => product with
            {
                ProductId = product.ProductId == "__WB_PRODUCT_REPORT_UNALLOCATED__"
                    ? WbUnallocatedProductId
                    : product.ProductId,
                // PnL composes the statement from product advertising plus program-level
                // promotion. Remove the product-scoped promotion share so that it is not
                // counted separately from the program-level expense.
                Advertising = product.Advertising - product.WbPromotion
            })
            .ToArray();
    }

    public static IReadOnlyList<ExternalExpenseAllocationBasisRow> BuildAllocationBasis(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext profitability)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(profitability);
        if (snapshot.Marketplace != MarketplaceKind.Ozon)
        {
            return MarketplaceRawAnalyticsCalculator.BuildExternalExpenseAllocationBasis(snapshot, profitability);
        }

        // Keep synthetic Ozon estimate rows out of the basis. They are calculation
        // bookkeeping, not real SKU identities from the marketplace report.
        var marketplaceRows = WithoutOzonEstimates(snapshot).OzonInputs;
        // Inputs are grouped by the year and month of PeriodStart plus the trimmed article,
        // product id and name, and OrderRevenue is summed. For example, two March inputs with
        // articles "A1 " and "A1" and otherwise equal keys form one row.
        return marketplaceRows
            .GroupBy(input => (
                input.PeriodStart.Year,
                input.PeriodStart.Month,
                Article: input.Article.Trim(),
                ProductId: input.ProductId.Trim(),
                ProductName: input.ProductName.Trim()))
            .Select(group => new ExternalExpenseAllocationBasisRow
            {
                Year = group.Key.Year,
                Month = group.Key.Month,
                StoreId = snapshot.StoreId,
                VendorCode = group.Key.Article,
                ProductId = group.Key.ProductId,
                ProductName = group.Key.ProductName,
                MatchProductAliases = true,
                Revenue = group.Sum(input => input.OrderRevenue)
            })
            .ToArray();
    }

    /// <summary>
    /// Returns non-Ozon snapshots as they are. For Ozon it returns a copy whose inputs keep only
    /// rows with financial data, so callers get the same filtering on every path.
    /// </summary>
    private static MarketplaceRawAnalyticsSnapshot WithoutOzonEstimates(MarketplaceRawAnalyticsSnapshot snapshot)
    {
        if (snapshot.Marketplace != MarketplaceKind.Ozon)
        {
            return snapshot;
        }

        return snapshot with
        {
            OzonInputs = snapshot.OzonInputs
                .Where(input => input.HasFinancialData)
                .ToArray()
        };
    }
}
