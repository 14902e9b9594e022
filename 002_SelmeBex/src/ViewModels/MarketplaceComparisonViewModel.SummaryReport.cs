/*
 * Builds the summary report: one total row for the whole filtered range, then one row per week or
 * month, newest first, each optionally expanded into per-marketplace child rows.
 * RefreshSummaryReport filters stores, products and inventory, and each row's metrics come from
 * MarketplaceDashboardCalculator. SummaryCellText then formats those metrics into the cell texts
 * of the visible columns. Expansion state lives in _expandedSummaryRowKeys and survives refreshes
 * because row keys are stable. Column editing, saving and Excel export all work from the active
 * dashboard view's summary columns, and each saving or toggling path ends by rebuilding the
 * report.
 */
using System.ComponentModel;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, IDataTableHost, IDataTableRowPinHost
{
    private void RefreshSummaryReport()
    {
        // Only visible columns, in their stored order, are used, and this same array drives both
        // the headers and every row's cells, so each cell lines up with its header.
        var columns = ActiveDashboardView().SummaryColumns.Where(column => column.IsVisible).OrderBy(column => column.Order).ToArray();
        Replace(
            SummaryReportHeaders,
            columns.Select(column => new DashboardSummaryHeader { Key = column.Key, Name = SummaryColumnName(column.Key), Width = column.Width }));
        // The table is never narrower than 360; for example, columns of 250 and 150 plus the
        // toggle column width give 400 plus that width.
        SummaryTableWidth = Math.Max(360d, columns.Sum(column => column.Width) + SummaryToggleColumnWidth);
        // Stores are limited to Wildberries and Ozon, then to the selected marketplace if one is
        // set, then to the selected store if its id is not blank.
        var stores = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => SelectedMarketplace() is { } marketplace ? store.Marketplace == marketplace : true)
            .Where(store => string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId) || store.Id == SelectedStoreFilter.StoreId)
            .ToArray();
        // The ordinal set gives exact, case-sensitive store id lookups for the product and
        // inventory filters below.
        var storeIds = stores.Select(store => store.Id).ToHashSet(StringComparer.Ordinal);
        var search = ProductSearchText.Trim();
        var products = _allProducts.Where(product => storeIds.Contains(product.StoreId)).Where(product => MatchesProduct(product, search)).Where(MatchesDashboardFacets).ToArray();
        var inventory = _inventoryPositions.Where(position => storeIds.Contains(position.StoreId)).Where(position => MatchesInventoryPosition(position, search)).Where(MatchesDashboardFacets).ToArray();
        // The day count is inclusive and at least 1; a range from day 1 to day 7 gives 6 + 1 = 7,
        // and a missing bound falls back to 1.
        var days = DateFrom.HasValue && DateTo.HasValue ? Math.Max(1, (DateTo.Value.Date - DateFrom.Value.Date).Days + 1) : 1;
        var marketplaces = stores.Select(store => store.Marketplace).Distinct().OrderBy(marketplace => marketplace).ToArray();
        // Inventory positions are matched to marketplaces through this store map when child rows
        // are built.
        var marketplaceByStore = stores.ToDictionary(store => store.Id, store => store.Marketplace, StringComparer.Ordinal);

        var rows = new List<DashboardSummaryRow>();
        // The total row is the only one that gets inventory and isTotal true, so stock and
        // capitalization columns are filled only here.
        AddSummaryRowWithBreakdown(rows, "Итого за период", "total", products, inventory, days, columns, marketplaces, marketplaceByStore, isTotal: true);

        // A grouping index of 0 selects the weekly data; any other value selects the monthly data.
        var data = SummaryGroupingIndex == 0 ? _weeklySummaryData : _monthlySummaryData;
        // Period rows use the same store, search and facet filters as the total row. Each one gets
        // no inventory, and its day count comes from its own inclusive period bounds.
        foreach (var periodData in data.Periods.OrderByDescending(period => period.Period.From))
        {
            AddSummaryRowWithBreakdown(
                rows,
                periodData.Period.Label,
                $"period:{periodData.Period.From:yyyy-MM-dd}",
                periodData.Products.Where(product => storeIds.Contains(product.StoreId)).Where(product => MatchesProduct(product, search)).Where(MatchesDashboardFacets).ToArray(),
                Array.Empty<MarketplaceInventoryPosition>(),
                periodData.Period.To.DayNumber - periodData.Period.From.DayNumber + 1,
                columns,
                marketplaces,
                marketplaceByStore,
                isTotal: false);
        }

        Replace(SummaryReportRows, rows);
        // The pending and failed notes are appended only when their counts are positive; otherwise
        // they add nothing.
        var pending = data.PendingStoreCount > 0 ? $" Загружается снимков: {data.PendingStoreCount:N0}." : "";
        var failed = data.FailedStoreCount > 0 ? $" Ошибок загрузки: {data.FailedStoreCount:N0}." : "";
        SummaryReportStatus = "Заказы — оперативные данные; * — для непокрытых дат использован финансовый резерв (не полный поток заказов). Продажи и прибыль WB и Ozon — подтверждённая часть по полученным начислениям. Остатки и капитализация доступны только в строке «Итого» по текущему снимку складов." + pending + failed;
    }

    private void AddSummaryRowWithBreakdown(List<DashboardSummaryRow> rows, string label, string rowKey, IReadOnlyCollection<MarketplaceProductMetric> products, IReadOnlyCollection<MarketplaceInventoryPosition> inventory, int periodDays, IReadOnlyList<DashboardTableColumnLayout> columns, IReadOnlyList<MarketplaceKind> marketplaces, IReadOnlyDictionary<string, MarketplaceKind> marketplaceByStore, bool isTotal)
    {
        // Child rows make sense only when the filtered stores span more than one marketplace, so
        // with a single marketplace no row can be expanded, even if its key is stored as expanded.
        var hasChildren = marketplaces.Count > 1;
        var isExpanded = hasChildren && _expandedSummaryRowKeys.Contains(rowKey);
        // The row key, child flag and expansion flag are applied on top of the computed row with a
        // record copy.
        rows.Add(BuildSummaryRow(label, products, inventory, periodDays, columns, isTotal) with
        {
            RowKey = rowKey,
            HasChildren = hasChildren,
            IsExpanded = isExpanded
        });
        if (!isExpanded)
            return;
        // Each child row recomputes metrics from the subset of data for one marketplace. Products
        // are matched by their own Marketplace field, while inventory goes through the store map,
        // and positions of unknown stores are dropped.
        foreach (var marketplace in marketplaces)
            rows.Add(BuildSummaryRow(
                MarketplaceLabel(marketplace),
                products.Where(product => product.Marketplace == marketplace).ToArray(),
                inventory.Where(position => marketplaceByStore.TryGetValue(position.StoreId, out var storeMarketplace) && storeMarketplace == marketplace).ToArray(),
                periodDays,
                columns,
                isTotal) with
            {
                IsChild = true
            });
    }

    /// <summary>
    /// Known marketplaces get fixed display names, and any other value falls back to its enum name.
    /// </summary>
    private static string MarketplaceLabel(MarketplaceKind marketplace) => marketplace switch
    {
        MarketplaceKind.Wildberries => "Wildberries",
        MarketplaceKind.Ozon => "Ozon",
        _ => marketplace.ToString()
    };

    /// <summary>
    /// Blank keys are ignored. Otherwise, a key that is already present fails to be added and is
    /// removed, so each call flips the row between expanded and collapsed and then rebuilds the
    /// report.
    /// </summary>
    public void ToggleSummaryRow(string rowKey)
    {
        if (string.IsNullOrWhiteSpace(rowKey)) return;
        if (!_expandedSummaryRowKeys.Add(rowKey))
            _expandedSummaryRowKeys.Remove(rowKey);
        RefreshSummaryReport();
    }

    private static DashboardSummaryRow BuildSummaryRow(string label, IReadOnlyCollection<MarketplaceProductMetric> products, IReadOnlyCollection<MarketplaceInventoryPosition> inventory, int periodDays, IReadOnlyList<DashboardTableColumnLayout> columns, bool isTotal)
    {
        // Metrics are calculated with an empty comparison set, and only the current-period result
        // is used.
        var metrics = MarketplaceDashboardCalculator.Calculate(
            products,
            Array.Empty<MarketplaceProductMetric>(),
            inventory,
            periodDays).Current;
        // Cells are produced in column order and carry each column's width, matching the headers
        // set in RefreshSummaryReport.
        return new DashboardSummaryRow
        {
            IsTotal = isTotal,
            Cells = columns.Select(column => new DashboardSummaryCell
            {
                Width = column.Width,
                Text = SummaryCellText(label, metrics, column.Key, isTotal)
            }).ToArray()
        };
    }

    /// <summary>
    /// After sorting by stored order, Order is renumbered to the list position, so gaps or
    /// duplicates in stored orders become 0, 1, 2 and so on for the editor.
    /// </summary>
    public IReadOnlyList<DashboardMetricEditorRow> GetSummaryColumnEditorRows() =>
        ActiveDashboardView().SummaryColumns
            .OrderBy(column => column.Order)
            .Select((column, order) => new DashboardMetricEditorRow
            {
                Key = column.Key,
                Name = SummaryColumnName(column.Key),
                IsVisible = column.IsVisible,
                Order = order
            })
            .ToArray();

    /// <summary>
    /// The defaults come from the first view of a layout normalized from null, numbered the same
    /// way as the current columns.
    /// </summary>
    public IReadOnlyList<DashboardMetricEditorRow> GetDefaultSummaryColumnEditorRows() =>
        DashboardCustomizationManager.Normalize(null).Views[0].SummaryColumns
            .OrderBy(column => column.Order)
            .Select((column, order) => new DashboardMetricEditorRow
            {
                Key = column.Key,
                Name = SummaryColumnName(column.Key),
                IsVisible = column.IsVisible,
                Order = order
            })
            .ToArray();

    public async Task SaveSummaryColumnLayoutAsync(IReadOnlyList<DashboardMetricEditorRow> rows)
    {
        // Existing columns are indexed by key so that saving keeps each known column's width.
        var existing = ActiveDashboardView().SummaryColumns.ToDictionary(column => column.Key, StringComparer.Ordinal);
        var columns = rows
            .Select((row, order) =>
            {
                existing.TryGetValue(row.Key, out var current);
                // The new order is the row's position in the editor list. A key with no existing
                // column gets a width of 250 for the period column and 150 for any other.
                return new DashboardTableColumnLayout
                {
                    Key = row.Key,
                    Order = order,
                    IsVisible = row.IsVisible,
                    Width = current?.Width ?? (row.Key == "period" ? 250d : 150d)
                };
            })
            .ToArray();
        // The active view is replaced with a copy holding the new columns, and only after the save
        // completes is the report rebuilt with them.
        await ReplaceActiveViewAsync(ActiveDashboardView() with { SummaryColumns = columns });
        RefreshSummaryReport();
    }

    public async Task ExportSummaryReportAsync()
    {
        // Export stops with a status message when there are no rows or no headers.
        if (SummaryReportRows.Count == 0 || SummaryReportHeaders.Count == 0)
        {
            SummaryReportStatus = "Нет данных для выгрузки.";
            return;
        }
        try
        {
            // The sheet reuses the already formatted header names and cell texts, so the export
            // matches what the table shows, including expanded child rows and the dash
            // placeholders.
            var sheet = new SupplyWorkbookService.WorkbookSheet(
                "Сводный отчёт",
                SummaryReportHeaders.Select(header => header.Name).ToArray(),
                SummaryReportRows.Select(row => row.Cells.Select(cell => (object)cell.Text).ToArray()).ToArray());
            var file = await _dashboardWorkbookService.SaveCustomToDownloadsAsync("SytaBex_сводный_отчёт", new[] { sheet });
            SummaryReportStatus = $"Выгрузка «{file.Name}» сохранена в папку «Загрузки».";
        }
        catch (Exception ex)
        {
            // Any failure while saving is reported in the status text instead of being thrown to
            // the caller.
            SummaryReportStatus = $"Ошибка выгрузки: {ex.Message}";
        }
    }

    /// <summary>
    /// The last parameter receives isTotal from BuildSummaryRow, so only total rows and their
    /// children count as having an inventory snapshot.
    /// </summary>
    private static string SummaryCellText(string label, MarketplaceDashboardMetrics value, string key, bool hasInventorySnapshot)
    {
        // The checks run in a fixed order: the period column shows the row label, then values the
        // availability helper marks as missing show its text, and then the rules below blank out
        // stock and order columns.
        if (key == "period")
            return label;
        if (MarketplaceDashboardValueAvailability.IsMissing(value, key))
            return MarketplaceDashboardValueAvailability.MissingText(value, key);
        // Stock and capitalization keys show a dash on period rows, which have no inventory.
        if (!hasInventorySnapshot && key is "own_stock" or "own_capitalization" or "average_capitalization")
            return "—";
        // Order-based keys, including ad spend relative to orders, show a dash when the metrics
        // report no order data.
        if (!value.HasOrderData && key is "orders_units" or "orders_amount" or "drr_orders")
            return "—";
        // Each key maps to one formatted metric; compensation, refusals and total advertising add
        // two values together, and any key not listed shows a dash.
        return key switch
        {
            "price_before_spp" => SummaryMoney(value.AveragePriceBeforeDiscount),
            "average_sale_price" => SummaryMoney(value.AverageCheck),
            "realization" => SummaryMoney(value.EffectiveRealization),
            "total_sales" => SummaryMoney(value.EffectiveSalesAmount),
            "payout" => SummaryMoney(value.Payout),
            "returns" => SummaryMoney(value.ReturnAmount),
            "operating_expenses" => SummaryMoney(value.OwnExpenses),
            "other_deductions" => SummaryMoney(value.Deductions),
            "cost" => SummaryMoney(value.CostOfGoods),
            "penalties" => SummaryMoney(value.Penalties),
            "orders_units" => SummaryOrderValue(value, false),
            "orders_amount" => SummaryOrderValue(value, true),
            "fact_commission" => SummaryMoney(value.Commission),
            "own_stock" => SummaryPieces(value.FbsStockUnits),
            "own_capitalization" => SummaryMoney(value.OwnCapitalization),
            "average_capitalization" => SummaryMoney(value.AverageCapitalization),
            "compensation" => SummaryMoney(value.CompensationWithPoints + value.CompensationWithoutPoints),
            "average_logistics" => SummaryMoney(value.AverageLogisticsPerUnit),
            "logistics" => SummaryMoney(value.Logistics),
            "storage" => SummaryMoney(value.Storage),
            "refusals_returns" => SummaryPieces(value.Returns + value.Cancellations),
            "sales" => SummaryPieces(value.SalesUnits),
            "buyout_rate" => SummaryPercent(value.BuyoutRate),
            "average_profit" => SummaryMoney(value.AverageProfitPerUnit),
            "taxes" => SummaryMoney(value.Tax),
            "tax_base" => SummaryMoney(value.TaxBase),
            "profit" => SummaryMoney(value.Profit),
            "profit_without_operating" => SummaryMoney(value.ProfitWithoutOperatingExpenses),
            "roi" => SummaryPercent(value.Roi),
            "margin" => SummaryPercent(value.Margin),
            "advertising" => SummaryMoney(value.Advertising),
            "drr_sales" => SummaryPercent(Ratio(value.Advertising, value.EffectiveSalesAmount)),
            "drr_orders" => SummaryPercent(Ratio(value.Advertising, value.EffectiveOrderAmount)),
            "advertising_bonus" => SummaryMoney(value.AdvertisingBonus),
            "drr_bonus" => SummaryPercent(Ratio(value.AdvertisingBonus, value.EffectiveSalesAmount)),
            "advertising_total" => SummaryMoney(value.Advertising + value.AdvertisingBonus),
            "drr_total" => SummaryPercent(Ratio(value.Advertising + value.AdvertisingBonus, value.EffectiveSalesAmount)),
            "acceptance" => SummaryMoney(value.Acceptance),
            "wb_reward" => SummaryMoney(value.WbReward),
            _ => "—"
        };
    }
}
