using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Domain.Common;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Accounts;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Dashboard;
using SelmeBex.Services.Marketplaces;
using SelmeBex.Services.Marketplaces.WbSelfAnalysis;
using SelmeBex.Services.Sales;
using SelmeBex.Services.Settings;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, IDataTableHost, IDataTableRowPinHost
{
    /// <summary>
    /// Picks the calculation path by marketplace. WB products come from the report service, Ozon
    /// reuses one context per period across stores, and the rest are calculated on the thread pool.
    /// </summary>
    private async Task<IReadOnlyList<MarketplaceProductMetric>> CalculateMetricsForSnapshotAsync(
        MarketplaceRawAnalyticsSnapshot snapshot,
        IReadOnlyCollection<StoreProfile> stores,
        MarketplaceProfitabilityContext profitability,
        DashboardCalculationCache? calculationCache,
        CancellationToken cancellationToken)
    {
        if (snapshot.Marketplace == MarketplaceKind.Wb)
        {
            var wbReports = await WbProductReportDataService.ReadAsync(_analyticsStore, stores, [new WbProductReportRequest(
                snapshot,
                profitability with { ProductCatalog = ProductAnalyticsCatalogProducts(snapshot.StoreId) })], cancellationToken);
            calculationCache?.WbReports.AddRange(wbReports.Select(MarketplaceReportDisplayData.Compact));
            // The request list holds one entry, so exactly one report is expected back; Single
            // throws otherwise.
            return wbReports.Single().Products;
        }

        if (snapshot.Marketplace == MarketplaceKind.Ozon)
        {
            MarketplaceProfitabilityContext? cachedOzonContext;
            // The cache key is the period only, not the store. One Ozon context covers all given
            // stores and is narrowed per store below.
            if (calculationCache == null ||
                !calculationCache.OzonContexts.TryGetValue((snapshot.From, snapshot.To), out cachedOzonContext))
            {
                var ozonContext = await _summaryReportService.ReadOzonContextAsync(stores, snapshot.From, snapshot.To, profitability, cancellationToken);
                if (calculationCache != null) calculationCache.OzonContexts[(snapshot.From, snapshot.To)] = ozonContext;
                cachedOzonContext = ozonContext;
            }

            // Replaces the caller's profitability with this store's slice of the shared Ozon
            // context.
            profitability = OzonReportContextReader.ForStore(cachedOzonContext, snapshot.StoreId);
        }

        // Ozon keeps the models carried by its context; other marketplaces take them from product
        // analytics.
        var context = profitability with { ProductCatalog = ProductAnalyticsCatalogProducts(snapshot.StoreId), OzonModels = snapshot.Marketplace == MarketplaceKind.Ozon ? profitability.OzonModels : ProductAnalyticsOzonModels(snapshot.StoreId) };

        // The token only stops the work from starting; a calculation already running is not
        // interrupted.
        return await Task.Run(() => MarketplaceRawAnalyticsCalculator.Calculate(
            snapshot,
            context,
            false), cancellationToken);
    }

    private IReadOnlyList<MarketplaceKpiCard> BuildDashboardMetricCatalog(
        MarketplaceDashboardMetrics? current,
        MarketplaceDashboardMetrics? previous)
    {
        var loadState = CurrentLoadAvailability();
        // A missing summary counts as missing cashback inputs, since only an explicit true clears
        // it.
        var buyerCashbackMissing = WbSelfAnalysisSnapshotStore.LoadSummary(_selfAnalysisStore, CurrentAccountId())?.HasBuyerCashbackInputs != true;
        var layout = DashboardMetricLayout();
        // The buyer_cashback card without inputs skips availability and source notes but still
        // receives the load state.
        var all = MarketplaceKpiCatalog.Build(current, previous, CustomMetricDefinitions())
            .Where(card => _selectedMetricKeys.Contains(card.Key))
            .Select(card => card.Key == "buyer_cashback" && buyerCashbackMissing
                ? card
                : ExplainSummarySource(ApplyDashboardAvailability(card, current, previous), current))
            .Select(card => ApplyDashboardLoadState(card, loadState))
            .OrderBy(card => layout.GetValueOrDefault(card.Key)?.Order ?? int.MaxValue)
            .ToArray();
        return all;
    }

    /// <summary>
    /// Order always follows catalog position and visibility follows the current selection; stored
    /// entries supply only their other fields. Stored keys absent from the catalog are dropped.
    /// </summary>
    private Dictionary<string, DashboardMetricLayout> DashboardMetricLayout()
    {
        // ToDictionary throws if the stored layout repeats a key.
        var byKey = _dashboardSettings!.Layout.MetricLayout.ToDictionary(item => item.Key);
        return DashboardMetricLayoutCatalog()
            .Select(metric => metric.Key)
            .Select((key, index) =>
            {
                byKey.TryGetValue(key, out var layout);
                return (layout ?? new DashboardMetricLayout { Key = key }) with
                {
                    Order = index,
                    IsVisible = _selectedMetricKeys.Contains(key)
                };
            })
            .ToDictionary(item => item.Key);
    }

    private IReadOnlyList<ProductAnalyticsSizeRow> SelectedProductSizeRows()
    {
        // Size identity already present in supplier assortment but absent from actual orders,
        // sales or a report is an observed measurement of zero for this product. It must stay
        // inside the same KPI matrix instead of living in a separate inventory table.
        var product = SelectedProduct;
        var sizes = ProductSizeAnalyzer.Build(product, _productAnalyticsSizes, _preferredFbsSchemes);
        var matchedVariants = _productAnalyticsSizes
            .Where(variant => MarketplaceProductMatching.ProductAndVariantMatch(product, variant.AdvertisingSku, variant.ProductIds, variant.VendorCode))
            .ToHashSet();
        // Variants that do not match the selected product are appended as rows carrying only
        // identity fields and no metrics.
        var catalogRows = _productAnalyticsSizes
            .Where(variant => !matchedVariants.Contains(variant))
            .Select(variant => new ProductAnalyticsSizeRow
        {
            Size = SizeLabel(MarketplaceSizeLabel.Compose(variant.Name, variant.SecondaryName)),
            Barcodes = BarcodeLabel(variant.Barcodes),
            SupplierArticle = variant.VendorCode.Trim(),
            MarketplaceArticle = product.Marketplace == MarketplaceKind.Ozon ? variant.Id : product.ProductId
        });

        return [..sizes, ..catalogRows];
    }

    private IReadOnlyList<DataTableRow> DashboardProductTableRows(
        IReadOnlyList<DashboardProductExportItem> products,
        IReadOnlyList<DashboardTableColumnLayout> productColumns,
        IReadOnlySet<string> expandedRowKeys)
    {
        var definitions = ProductAnalyticsWorkbookColumns.BuildAll();

        var sorted = DashboardProductTableSort(products);
        var rows = new List<DataTableRow>();
        // GroupBy keeps first-appearance order, so groups and their members follow the table sort.
        foreach (var group in sorted.GroupBy(item => ProductMetricGroupKey(item.Product)))
        {
            var members = group.ToArray();
            var isMixedMarketplaceGroup = members.Any(member => member.Product.Marketplace != members[0].Product.Marketplace);
            var rowKey = "group:" + group.Key;
            // The summary row has empty period metrics; its category comes from the first member.
            var aggregate = new DashboardProductExportItem
            {
                Product = MarketplaceProductMetricAggregator.Aggregate(members.Select(item => item.Product).ToArray(), $"{group.Key} · {members.Length:N0} тов."),
                Current = new MarketplaceDashboardMetrics(),
                Previous = new MarketplaceDashboardMetrics(),
                Article = "",
                PhotoUrl = "",
                Category = members[0].Category
            };
            rows.Add(new DataTableRow(
                rowKey,
                definitions.Select((definition, index) => ProductAnalyticsWorkbookCell(
                    aggregate,
                    definition,
                    productColumns[index].Width,
                    productColumns[index].IsFrozen == true,
                    rowKey,
                    index,
                    isSummaryRow: true,
                    isMixedMarketplaceGroup: isMixedMarketplaceGroup)).ToArray(),
                members.Length,
                () => members.Select((member, memberIndex) => new DataTableRow(
                    "",
                    definitions.Select((definition, index) => ProductAnalyticsWorkbookCell(
                        member,
                        definition,
                        productColumns[index].Width,
                        productColumns[index].IsFrozen == true,
                        "product:" + ProductTableKey(member.Product),
                        index)).ToArray(),
                    ProductTableExpanderChromeWidth) { DrawsScrollingCells = true }).ToArray(),
                expandedRowKeys.Contains(rowKey),
                "Товары группы",
                ProductTableExpanderChromeWidth) { DrawsScrollingCells = true, IsSummaryRow = true });
        }
        return rows;
    }

    private IReadOnlyList<DashboardDrilldownRow> BuildDashboardDrilldownRows(
        string key,
        MetricUnit unit)
    {
        // Only products with a value count; the 20 largest by magnitude are kept, whatever their
        // sign.
        var rows = _marketplaces.SelectMany(item => item.Products)
            .Select(product => new { Product = product, Value = DashboardMetricValue(product, key) })
            .Where(item => item.Value is not null)
            .Select(item => new { item.Product, Value = item.Value!.Value })
            .OrderByDescending(item => Math.Abs(item.Value))
            .Take(20)
            .ToArray();

        // Shares are taken against the magnitudes of the shown rows only. For values 30 and -10
        // the total is 40, giving shares 0.75 and 0.25. The zero check covers an empty list or
        // all-zero values.
        var total = rows.Length == 0
            ? decimal.Zero
            : rows.Sum(item => Math.Abs(item.Value));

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

    private void ApplyDashboardProductColumnEditorRows(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        if (DashboardSettings == null)
        {
            return;
        }

        // ToDictionary throws if the editor sends the same key twice.
        var editedRows = rows.Select((row, index) => (row, index)).ToDictionary(item => item.row.Key, StringComparer.Ordinal);
        // Edited columns get 1000 plus their editor position, so the third row gets 1002. They
        // sort after columns ordered below 1000, in editor order; columns not in the editor keep
        // their settings.
        var layout = DashboardProductColumnLayout()
            .Select(column => editedRows.TryGetValue(column.Key, out var edited)
                // Every interactive edit is stored as an explicit table layout.
                ? column with
                {
                    Order = 1000 + edited.index,
                    IsVisible = edited.row.IsVisible,
                    IsFrozen = edited.row.IsFrozen,
                    Width = ProductAnalyticsWorkbookColumns.ClampWidth(edited.row.Key, edited.row.Width)
                }
                : column)
            .ToArray();
        PersistDashboardTableSettings(layout);
        OnPropertyChanged(nameof(DashboardProductColumnEditorRows));
        OnPropertyChanged(nameof(ProductTableColumns));
    }

    private void ResizeDashboardProductColumn(string key, double width)
    {
        if (DashboardSettings == null)
        {
            return;
        }
        // Unlike the editor path, a null clamp result falls back to the column's default width.
        var resizedWidth = ProductAnalyticsWorkbookColumns.ClampWidth(key, width)
                           ?? ProductAnalyticsWorkbookColumns.DefaultWidth(key);
        var layout = DashboardProductColumnLayout()
            .Select(column => string.Equals(column.Key, key, StringComparison.Ordinal)
                ? column with { Width = resizedWidth }
                : column)
            .ToArray();
        PersistDashboardTableSettings(layout);
        OnPropertyChanged(nameof(ProductTableColumns));
    }
}
