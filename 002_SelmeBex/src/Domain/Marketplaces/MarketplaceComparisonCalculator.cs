/*
 * Builds a cross-store comparison report. For each store, its product metrics are selected by
 * store id and fed to the dashboard calculator, which supplies revenue, tax, profit and cost/tax
 * error flags; the other figures are summed directly from the metrics. Report totals are then
 * taken from the store summaries.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceComparisonCalculator {
    /// <summary>
    /// Errors are looked up by store id. A null dictionary or a store with no entry gets an empty
    /// Error string.
    /// </summary>
    public static MarketplaceComparisonReport Calculate(IReadOnlyCollection<StoreProfile> stores, IReadOnlyCollection<MarketplaceProductMetric> products, IReadOnlyDictionary<string, string>? errors = null) {
        var summaries = stores.Select(store => {
            var storeProducts = products.Where(x => x.StoreId == store.Id).ToArray();
            // Only the Current period of the dashboard result is used. The summary's error flags
            // merge the workbook and Ozon variants.
            var report = MarketplaceDashboardCalculator.Calculate(storeProducts).Current;
            // A product counts as missing cost under one of two rules. For a workbook report, its
            // own cost error decides. Otherwise it needs profitability data, no unit cost and a
            // nonzero net quantity. For example, 5 units, 5 returns and 0 utilization give 0, so
            // such a product is not counted.
            return new MarketplaceStoreSummary {
                Store = store,
                Products = storeProducts.Select(x => x.ProductId).Distinct().Count(),
                Orders = storeProducts.Sum(x => x.Orders),
                Units = storeProducts.Sum(x => x.Units),
                Buyouts = storeProducts.Sum(x => x.Buyouts),
                Returns = storeProducts.Sum(x => x.Returns),
                Cancellations = storeProducts.Sum(x => x.Cancellations),
                Revenue = report.Revenue,
                MarketplaceExpenses = storeProducts.Sum(x => x.MarketplaceExpenses),
                ProfitBeforeCostAndTax = storeProducts.Sum(x => x.ProfitBeforeCostAndTax),
                Payout = storeProducts.Sum(x => x.Payout),
                CostOfGoods = storeProducts.Sum(x => x.CostOfGoods),
                OwnExpenses = storeProducts.Sum(x => x.ExternalExpenses),
                Tax = report.Tax,
                Profit = report.Profit,
                HasFinancialData = storeProducts.Any(x => x.HasFinancialData),
                HasProfitabilityData = storeProducts.Any(x => x.HasProfitabilityData),
                HasWorkbookCostError = report.HasWorkbookCostError || report.HasOzonCostError,
                HasWorkbookTaxError = report.HasWorkbookTaxError || report.HasOzonTaxCostError,
                MissingCostProducts = storeProducts.Count(x => x.IsWbWorkbookReport
                    ? x.HasWorkbookCostError
                    : x.HasProfitabilityData && !x.HasUnitCost && (x.Units - x.Returns) + x.UtilizationUnits != 0),
                Error = errors?.GetValueOrDefault(store.Id) ?? ""
            };
        }).ToArray();
        // Products lists every metric, including those whose StoreId matches no store. The totals
        // come from the summaries, so those unmatched metrics are left out of them. Equal revenues
        // are ordered by store name, then by display name.
        return new MarketplaceComparisonReport {
            Stores = summaries,
            Products = products
                .OrderByDescending(x => x.Revenue)
                .ThenBy(x => x.StoreName)
                .ThenBy(x => x.DisplayName)
                .ToArray(),
            Orders = summaries.Sum(x => x.Orders),
            Units = summaries.Sum(x => x.Units),
            Revenue = summaries.Sum(x => x.Revenue)
        };
    }
}
