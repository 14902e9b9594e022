/*
 * Computes per-product marketplace metrics for one raw analytics snapshot and builds ranked
 * drilldown rows for a dashboard metric. Wildberries snapshots are computed by the Wildberries
 * product report service. Ozon snapshots first get a period-wide Ozon context, shared through the
 * optional calculation cache by date range, and then narrowed to the snapshot's store. Other
 * snapshots go straight to the raw analytics calculator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Dashboard;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, IDataTableHost, IDataTableRowPinHost
{
    private async Task<IReadOnlyList<MarketplaceProductMetric>> CalculateMetricsForSnapshotAsync(
        MarketplaceRawAnalyticsSnapshot snapshot,
        IReadOnlyCollection<StoreProfile> stores,
        MarketplaceProfitabilityContext profitability,
        DashboardCalculationCache? calculationCache,
        CancellationToken cancellationToken)
    {
        if (snapshot.Marketplace == MarketplaceKind.Wildberries)
        {
            var wbReports = await WbProductReportDataService.ReadAsync(_analyticsStore, stores, [new WbProductReportRequest(
                snapshot,
                profitability with { ProductCatalog = ProductAnalyticsCatalogProducts(snapshot.StoreId) })], cancellationToken);
            // When a cache is given, it keeps compacted copies of the reports. Single throws
            // unless exactly one report comes back for the one request.
            calculationCache?.WbReports.AddRange(wbReports.Select(MarketplaceReportDisplayData.Compact));
            return wbReports.Single().Products;
        }

        if (snapshot.Marketplace == MarketplaceKind.Ozon)
        {
            MarketplaceProfitabilityContext? cachedOzonContext;
            // With a cache, the Ozon context is read once per (From, To) range and reused by every
            // snapshot with that range. Without a cache, each call reads it again.
            if (calculationCache == null ||
                !calculationCache.OzonContexts.TryGetValue((snapshot.From, snapshot.To), out cachedOzonContext))
            {
                var ozonContext = await _summaryReportService.ReadOzonContextAsync(stores, snapshot.From, snapshot.To, profitability, cancellationToken);
                if (calculationCache != null) calculationCache.OzonContexts[(snapshot.From, snapshot.To)] = ozonContext;
                cachedOzonContext = ozonContext;
            }

            // The incoming profitability context is replaced by this store's slice of the Ozon
            // context.
            profitability = OzonReportContextReader.ForStore(cachedOzonContext, snapshot.StoreId);
        }

        // Ozon keeps the models from its own context, while other marketplaces take the store's
        // product analytics Ozon models.
        var context = profitability with { ProductCatalog = ProductAnalyticsCatalogProducts(snapshot.StoreId), OzonModels = snapshot.Marketplace == MarketplaceKind.Ozon ? profitability.OzonModels : ProductAnalyticsOzonModels(snapshot.StoreId) };

        // The calculation runs on the thread pool. The token only stops a task that has not
        // started yet; it does not interrupt a running calculation.
        return await Task.Run(() => MarketplaceRawAnalyticsCalculator.Calculate(
            snapshot,
            context,
            false), cancellationToken);
    }

    private IReadOnlyList<DashboardDrilldownRow> BuildDashboardDrilldownRows(
        string key,
        MetricUnit unit)
    {
        // Products whose metric value is null are skipped. The rest are ranked by magnitude, so
        // large losses rank alongside large gains, and only the top 20 are kept.
        var rows = FilteredCurrentProducts()
            .Select(product => new { Product = product, Value = DashboardMetricValue(product, key) })
            .Where(item => item.Value is not null)
            .Select(item => new { item.Product, Value = item.Value!.Value })
            .OrderByDescending(item => Math.Abs(item.Value))
            .Take(20)
            .ToArray();

        var total = rows.Length == 0
            ? decimal.Zero
            : rows.Sum(item => Math.Abs(item.Value));

        // Share is each row's magnitude divided by the summed magnitudes. For example, values 30
        // and -10 give a total of 40 and shares of 0.75 and 0.25. With no rows or all-zero values,
        // the total is zero and every share is zero.
        return rows.Select((item, index) => new DashboardDrilldownRow
        {
            Position = index + 1,
            ProductId = item.Product.ProductId,
            ProductName = item.Product.DisplayName,
            StoreName = item.Product.StoreName,
            MarketplaceName = item.Product.MarketplaceText,
            Value = item.Value,
            ValueText = FormatDashboardValue(item.Value, unit),
            Share = total == decimal.Zero
                ? decimal.Zero
                : Math.Abs(item.Value) / total
        }).ToArray();
    }
}
