/*
 * Drives the advertising analytics screen. It reads stored WB advertising snapshots and Ozon
 * advertising data for a chosen period, turns them into campaign profit rows, and feeds them into
 * one filterable, sortable data table, a two-metric daily chart, summary totals and a workbook
 * export. LoadAnalyticsAsync is the main path: it resolves the WB store and token, reloads
 * archive, balances and Ozon rows, calculates the report, and ApplyAnalytics fills
 * _allCampaignAnalytics. ApplyCampaignFilter then narrows that list into CampaignAnalytics, and
 * RefreshAnalyticsWorkspace rebuilds table rows and chart from the narrowed list. Row changes from
 * automation settings, budgets, status updates and the settings editor all replace entries in
 * _allCampaignAnalytics and then rerun ApplyCampaignFilter, so the table never holds rows of its
 * own. Ozon state changes arrive as events and are merged into at most one pending reload, queued
 * on the dispatcher captured in the constructor.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Promotion;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.Services.Api;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Tables;
using SelmeBex.Services.Security;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Dispatching;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SelmeBex.ViewModels;

/// <summary>
/// Also acts as the host of a generic data table: the explicit IDataTableHost and
/// IDataTableColumnPresetHost members below route column editing, width, sort, filters and presets
/// to AnalyticsTable. Layouts and presets are stored under the same section key used throughout the
/// class.
/// </summary>
public sealed class AutoAdsViewModel : IDisposable, INotifyPropertyChanged, IDataTableHost, IDataTableColumnPresetHost
{
    private readonly WbApiClient _apiClient;
    private readonly WbAdvertisingDatabaseService _databaseService;
    private readonly TokenVaultService _tokenVault;
    private readonly WbAdvertisingAutomationStore _automationStore;
    private readonly WbAdvertisingAutomationService _automationService;
    private readonly SelmeBex.Services.Advertising.AdvertisingCampaignCatalogSyncCoordinator? _campaignCatalogSync;
    private readonly MarketplaceProductCatalogService _catalogService;
    private readonly SupplyWorkbookService _workbookService;
    private readonly TableLayoutService _tableLayoutService;
    private readonly OzonAdvertisingDatabaseService? _ozonAdvertisingStore;
    /// <summary>
    /// Column order, visibility, width and freeze state of the analytics table. It starts as the
    /// catalog default (RestoreLayout with null) and is replaced whenever a saved layout is loaded
    /// or an edit is saved.
    /// </summary>
    private IReadOnlyList<TableColumnLayout> _analyticsLayout = AdvertisingTableColumns.RestoreLayout(null);
    /// <summary>
    /// Cell texts of the campaigns currently left by ApplyCampaignFilter, before column filters and
    /// sort. RefreshAnalyticsRows reapplies filters and sort to this list every time, so it is the
    /// single source for table rows and filter value lists.
    /// </summary>
    private IReadOnlyList<AnalyticsRowValues> _analyticsRowValues = Array.Empty<AnalyticsRowValues>();
    /// <summary>
    /// Previous-period cell texts keyed by AnalyticsRowKey; MakeRow looks rows up here to build the
    /// change text under each numeric cell. The dictionary is empty whenever no comparison report
    /// is applied.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _analyticsPreviousValues = new(StringComparer.Ordinal);
    /// <summary>
    /// Null means unsorted. Otherwise it holds the column key and direction, and it is read both
    /// when sorting rows and when marking the sorted column header.
    /// </summary>
    private (string Key, bool Descending)? _analyticsSort;
    private int _analyticsCampaignsInSelection;
    /// <summary>
    /// Chart metric indices run from 0 to 8 (see ChartMetricText); the secondary chart starts on
    /// index 1 and the primary on 0, so a fresh screen shows spend against orders.
    /// </summary>
    private int _analyticsChartSecondaryMetricIndex = 1;
    private int _analyticsChartPrimaryMetricIndex;
    private string _analyticsTableSummary = "Сначала рассчитайте рекламную аналитику.";
    /// <summary>
    /// Daily query statistics of every Ozon store for the loaded period. LoadOzonCampaignsAsync
    /// stamps each row with its store id and the "Ozon" short name, so LoadKeywordDailyAsync can
    /// filter by store.
    /// </summary>
    private readonly List<PromotionKeywordDailyStatistic> _ozonKeywordDailyStatistics = [];
    private bool _isKeywordDailyBusy;
    private string _selectedKeywordDailyTitle = "Выберите кластер";
    private string _selectedKeywordDailyStatus = "Нажмите «По дням» у нужного поискового кластера.";

    /// <summary>
    /// The table is built over the full campaign column catalog; which columns are actually shown
    /// is decided later by LoadAnalyticsColumns.
    /// </summary>
    public DataTableModel AnalyticsTable { get; } = new(AdvertisingTableColumns.Campaigns, chromeWidth: 0);
    public ObservableCollection<AdvertisingChartPoint> AnalyticsChartPoints { get; } = [];
    public string AnalyticsTableSummary { get => _analyticsTableSummary; private set => SetField(ref _analyticsTableSummary, value); }
    public string AnalyticsEmptyStateDescription => "Измените период или фильтры кампаний";
    public bool IsKeywordDailyBusy { get => _isKeywordDailyBusy; private set => SetField(ref _isKeywordDailyBusy, value); }
    public string SelectedKeywordDailyTitle { get => _selectedKeywordDailyTitle; private set => SetField(ref _selectedKeywordDailyTitle, value); }
    public string SelectedKeywordDailyStatus { get => _selectedKeywordDailyStatus; private set => SetField(ref _selectedKeywordDailyStatus, value); }
    public ObservableCollection<PromotionKeywordDailyViewRow> SelectedKeywordDays { get; } = [];

    DataTableModel IDataTableHost.Table => AnalyticsTable;

    /// <summary>
    /// Applies the current layout to the table columns first, so rows are then built against the
    /// right column set.
    /// </summary>
    private void InitializeAnalyticsWorkspace()
    {
        LoadAnalyticsColumns();
        RefreshAnalyticsWorkspace();
    }

    /// <summary>
    /// Rebuilds everything derived from the visible campaigns. When there is neither a report nor
    /// any row, all derived state is cleared and the method stops, which leaves an empty table
    /// rather than stale rows.
    /// </summary>
    private void RefreshAnalyticsWorkspace()
    {
        if (CurrentAdvertisingReport is null && _allCampaignAnalytics.Count == 0)
        {
            _analyticsRowValues = Array.Empty<AnalyticsRowValues>();
            _analyticsCampaignsInSelection = 0;
            AnalyticsTable.Rows.Clear();
            AnalyticsChartPoints.Clear();
            return;
        }

        // Works on CampaignAnalytics, the list already narrowed by ApplyCampaignFilter, not on
        // _allCampaignAnalytics; the campaign count in the summary is therefore the count after
        // marketplace, store, text and status filters.
        var campaigns = CampaignAnalytics.ToArray();
        _analyticsRowValues = BuildCampaignTableRows(campaigns);
        _analyticsCampaignsInSelection = campaigns.Length;
        // Previous values must be rebuilt before rows, because MakeRow reads
        // _analyticsPreviousValues while creating each cell's change text.
        RefreshAnalyticsPreviousValues();
        RefreshAnalyticsRows();
        RefreshAnalyticsChart();
    }

    /// <summary>
    /// Builds previous-period texts from the comparison report's campaigns, using the same cell
    /// builder as the current rows so that keys and formats line up for AnalyticsChangeText.
    /// </summary>
    private void RefreshAnalyticsPreviousValues()
    {
        _analyticsPreviousValues.Clear();
        if (_comparisonAppliedReport is null) return;

        // Current WB rows get the snapshot's store id in ApplyAnalytics, so the previous campaigns
        // are given the same store id here; otherwise their AnalyticsRowKey would differ and no
        // change text would be found.
        var previousCampaigns = _comparisonAppliedReport.Campaigns
            .Select(x => x with { StoreId = _latestSnapshot?.StoreId ?? x.StoreId }).ToArray();
        foreach (var row in BuildCampaignTableRows(previousCampaigns))
            _analyticsPreviousValues.TryAdd(AnalyticsRowKey(row), row.Values);
    }

    /// <summary>
    /// Redraws the table from _analyticsRowValues with the current filters and sort. It reloads
    /// columns first, so header markers for active filters and sort reflect the state that produced
    /// the rows.
    /// </summary>
    private void RefreshAnalyticsRows()
    {
        LoadAnalyticsColumns();
        var rows = MaterializeAnalyticsRows(_analyticsRowValues);
        AnalyticsTable.SetRows(rows);
        // The row count is counted after column filters; the campaign count comes from the last
        // RefreshAnalyticsWorkspace. For example, 12 campaigns with a filter leaving 5 gives 5
        // rows of 12 campaigns.
        AnalyticsTableSummary = $"Строк: {rows.Count:N0} · кампаний в выборке: {_analyticsCampaignsInSelection:N0}";
    }

    /// <summary>
    /// Turns cell texts into table rows: column filters first, then sort, then MakeRow for each
    /// survivor. The result is an array, so the table gets a fixed snapshot rather than a lazy
    /// query.
    /// </summary>
    private IReadOnlyList<DataTableRow> MaterializeAnalyticsRows(
        IReadOnlyList<AnalyticsRowValues> source)
    {
        var catalog = AdvertisingTableColumns.Campaigns;
        var filters = AnalyticsTable.Filters;
        IEnumerable<AnalyticsRowValues> filtered = source;
        // Filtering runs only when at least one filter is active. Total rows always pass, so a
        // summary row would stay visible under any filter.
        if (filters.HasAny)
        {
            var activeKeys = filters.ActiveKeys();
            filtered = filtered.Where(row =>
                row.IsTotal || MatchesAnalyticsColumnFilters(row, catalog, filters, activeKeys));
        }
        var sorted = SortAnalyticsRows(filtered, catalog);
        return sorted.Select(row => MakeRow(row.Values, row.IsTotal, row.Campaign)).ToArray();
    }

    /// <summary>
    /// A row passes only when it satisfies every active filter (logical AND). Keys that the catalog
    /// does not know are skipped rather than failing the row.
    /// </summary>
    private static bool MatchesAnalyticsColumnFilters(
        AnalyticsRowValues row, TableColumnCatalog catalog, TableFilterStore filters,
        IReadOnlyList<string> activeKeys)
    {
        foreach (var key in activeKeys)
        {
            var definition = catalog.Find(key);
            if (definition is null) continue;
            var text = AnalyticsCellText(row, key);
            bool matches;
            if (definition.ValueKind != TableValueKind.Text)
            {
                // Numeric columns compare the parsed value. A cell that does not parse, such as
                // the dash or the loading placeholder, fails any numeric filter, so filtered views
                // hide campaigns whose metrics are not ready.
                var number = TableNumericText.Parse(text, definition.ValueKind);
                matches = number is { } value && filters.MatchesNumeric(key, value);
            }
            else matches = filters.MatchesText(key, text);
            if (!matches) return false;
        }
        return true;
    }

    /// <summary>
    /// A column key that the row lacks reads as a dash, the same text MakeRow shows for it.
    /// </summary>
    private static string AnalyticsCellText(AnalyticsRowValues row, string key) => row.Values.GetValueOrDefault(key, "—");

    /// <summary>
    /// Keeps total rows first and sorts only data rows. Text columns use culture-aware,
    /// case-insensitive order; numeric columns use parsed values.
    /// </summary>
    private IEnumerable<AnalyticsRowValues> SortAnalyticsRows(
        IEnumerable<AnalyticsRowValues> rows, TableColumnCatalog catalog)
    {
        // A null sort or an empty key (as ResetSortAsync passes) returns the rows in their built
        // order.
        if (_analyticsSort is not { Key.Length: > 0 } sort)
            return rows;
        var definition = catalog.Find(sort.Key);
        if (definition is null) return rows;

        var summary = rows.Where(row => row.IsTotal).ToArray();
        var data = rows.Where(row => !row.IsTotal);
        if (definition.ValueKind == TableValueKind.Text)
        {
            var sortedData = sort.Descending
                ? data.OrderByDescending(row => AnalyticsCellText(row, sort.Key), StringComparer.CurrentCultureIgnoreCase)
                : data.OrderBy(row => AnalyticsCellText(row, sort.Key), StringComparer.CurrentCultureIgnoreCase);
            return summary.Concat(sortedData);
        }
        // Cells that do not parse get decimal.MinValue when descending and decimal.MaxValue when
        // ascending, so they land at the bottom either way. For example, values 5, dash and 9 sort
        // descending as 9, 5, dash and ascending as 5, 9, dash.
        var sortableData = sort.Descending
            ? data.OrderByDescending(row => TableNumericText.Parse(AnalyticsCellText(row, sort.Key), definition.ValueKind) ?? decimal.MinValue)
            : data.OrderBy(row => TableNumericText.Parse(AnalyticsCellText(row, sort.Key), definition.ValueKind) ?? decimal.MaxValue);
        return summary.Concat(sortableData);
    }

    /// <summary>
    /// Offers the distinct texts of a column for the text filter list. It reads all built rows, not
    /// only the filtered ones, so a value hidden by another column's filter can still be chosen.
    /// Duplicates differing only in case collapse into one entry.
    /// </summary>
    internal IReadOnlyList<string> AnalyticsColumnValues(string columnKey)
        => _analyticsRowValues.Where(row => !row.IsTotal)
            .Select(row => AnalyticsCellText(row, columnKey))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    /// <summary>
    /// A null direction clears the sort whatever the key. Either way the table is redrawn at once.
    /// </summary>
    internal void SetAnalyticsSort(string columnKey, bool? descending)
    {
        _analyticsSort = descending is { } value ? (columnKey, value) : null;
        RefreshAnalyticsRows();
    }

    /// <summary>
    /// Clicking the same column cycles descending, ascending, then unsorted; clicking another
    /// column starts again at descending. For example, three clicks on spend give descending,
    /// ascending and then no sort.
    /// </summary>
    internal void ToggleAnalyticsSort(string columnKey)
    {
        if (_analyticsSort is { Key: var current, Descending: var descending } && current == columnKey)
            SetAnalyticsSort(columnKey, descending ? false : null);
        else SetAnalyticsSort(columnKey, true);
    }

    /// <summary>
    /// Fills the table with campaign metadata while the report is still being calculated. State
    /// Loading makes every WB metric cell show the loading placeholder until
    /// MarkCampaignMetricsReady or MarkCampaignMetricsUnavailable.
    /// </summary>
    private void ShowCampaignLoadingSnapshot(IReadOnlyCollection<PromotionCampaign> campaigns)
    {
        _campaignMetricsState = CampaignMetricsState.Loading;
        _allCampaignAnalytics.Clear();
        foreach (var campaign in campaigns)
        {
            // ProductCount is the count of distinct product ids across the campaign's product list
            // and its product bids. For example, NmIds {1, 2} and bids on {2, 3} give 3.
            var row = new PromotionCampaignProfitRow
            {
                CampaignId = campaign.Id,
                StoreId = _automationStoreId,
                CampaignName = campaign.Name,
                Status = campaign.Status,
                PaymentType = campaign.PaymentType,
                BidType = campaign.BidType,
                CreatedAt = campaign.CreatedAt,
                UpdatedAt = campaign.UpdatedAt,
                StartedAt = campaign.StartedAt,
                ProductCount = campaign.NmIds.Concat(campaign.ProductBids.Select(bid => bid.NmId)).Distinct().Count(),
            };
            // Automation flags and editors are attached now, so the automation controls show
            // correct values even before metrics arrive.
            ApplyAutomationSetting(row);
            _allCampaignAnalytics.Add(row);
        }

        LoadAnalyticsColumns();
        ApplyCampaignFilter();
    }

    private void MarkCampaignMetricsReady() => _campaignMetricsState = CampaignMetricsState.Ready;

    /// <summary>
    /// Moves to Unavailable only from Loading, so a failure after metrics were shown, or before any
    /// load, does not replace shown figures with dashes. The redraw turns the placeholders into
    /// dashes.
    /// </summary>
    private void MarkCampaignMetricsUnavailable()
    {
        if (_campaignMetricsState != CampaignMetricsState.Loading) return;
        _campaignMetricsState = CampaignMetricsState.Unavailable;
        RefreshAnalyticsWorkspace();
    }

    /// <summary>
    /// One row of cell texts per campaign, keyed by the column catalog keys. Label, status and
    /// balance are shown as they are; every metric goes through CampaignMetricText so WB rows
    /// follow the loading state.
    /// </summary>
    private IReadOnlyList<AnalyticsRowValues> BuildCampaignTableRows(
        IReadOnlyCollection<PromotionCampaignProfitRow> campaigns)
        => campaigns.Select(campaign => new AnalyticsRowValues(new Dictionary<string, string>
        {
            ["label"] = campaign.CampaignName,
            ["status"] = campaign.StatusText,
            ["balance"] = CampaignBalanceText(campaign),
            ["spend"] = CampaignMetricText(campaign, campaign.SpendText),
            ["unallocated_spend"] = CampaignMetricText(campaign, campaign.UnallocatedSpendText),
            ["views"] = CampaignMetricText(campaign, campaign.ViewsText),
            ["clicks"] = CampaignMetricText(campaign, campaign.ClicksText),
            ["ctr"] = CampaignMetricText(campaign, campaign.CtrText),
            ["cpc"] = CampaignMetricText(campaign, campaign.CpcText),
            ["cpm"] = CampaignMetricText(campaign, campaign.CpmText),
            ["baskets"] = CampaignMetricText(campaign, campaign.BasketsText),
            ["click_to_basket"] = CampaignMetricText(campaign, campaign.ClickToBasketText),
            ["direct_baskets"] = CampaignMetricText(campaign, campaign.DirectBasketsText),
            ["associated_baskets"] = CampaignMetricText(campaign, campaign.AssociatedBasketsText),
            ["orders"] = CampaignMetricText(campaign, campaign.OrdersText),
            ["revenue"] = CampaignMetricText(campaign, campaign.RevenueText),
            ["basket_to_order"] = CampaignMetricText(campaign, campaign.BasketToOrderText),
            ["associated_orders"] = CampaignMetricText(campaign, campaign.AssociatedOrderCountText),
            ["associated_revenue"] = CampaignMetricText(campaign, campaign.AssociatedRevenueValueText),
            ["cr"] = CampaignMetricText(campaign, campaign.CrText),
            ["cpl"] = CampaignMetricText(campaign, campaign.CplText),
            ["cpo"] = CampaignMetricText(campaign, campaign.CpoText),
            ["drr"] = CampaignMetricText(campaign, campaign.DrrText),
            ["drr_buyout"] = CampaignMetricText(campaign, campaign.DrrBuyoutText),
            ["break_even_drr"] = CampaignMetricText(campaign, campaign.BreakEvenDrrText),
            ["max_cpo"] = CampaignMetricText(campaign, campaign.MaxCpoText),
            ["drr_headroom"] = CampaignMetricText(campaign, campaign.DrrHeadroomText),
            ["spend_headroom"] = CampaignMetricText(campaign, campaign.SpendHeadroomText),
            ["bid"] = CampaignMetricText(campaign, campaign.AverageBidText),
            ["cpm_vs_bid"] = CampaignMetricText(campaign, campaign.CpmToBidText),
            ["profit"] = CampaignMetricText(campaign, campaign.AdProfitText),
            ["net_profit_per_order"] = CampaignMetricText(campaign, campaign.NetProfitPerOrderText),
            ["net_margin"] = CampaignMetricText(campaign, campaign.NetProfitMarginText),
            ["romi"] = CampaignMetricText(campaign, campaign.RomiText),
        }, false, campaign)).ToArray();

    /// <summary>
    /// Ozon rows come fully calculated from the Ozon store, so they bypass the WB loading state and
    /// always show their own value.
    /// </summary>
    private string CampaignMetricText(PromotionCampaignProfitRow campaign, string value) =>
        campaign.MarketplaceShortName == "Ozon" ? value : CampaignMetricText(value);

    /// <summary>
    /// Loading shows a placeholder, Unavailable shows a dash, and Empty or Ready show the real
    /// value.
    /// </summary>
    private string CampaignMetricText(string value) => _campaignMetricsState switch
    {
        CampaignMetricsState.Loading => "…",
        CampaignMetricsState.Unavailable => "—",
        _ => value,
    };

    private static string AnalyticsRowKey(AnalyticsRowValues row)
        => AnalyticsRowKey(row.Values, row.IsTotal, row.Campaign);

    /// <summary>
    /// Identity of a row across refreshes: campaign rows use marketplace, store and campaign id;
    /// total rows share one fixed key; any other row uses an explicit "_identity" value or falls
    /// back to its label. The same key serves as the navigation key of its cells and as the lookup
    /// key for previous values.
    /// </summary>
    private static string AnalyticsRowKey(
        IReadOnlyDictionary<string, string> values, bool isTotal, PromotionCampaignProfitRow? campaign)
        => campaign is not null
            ? $"campaign:{campaign.MarketplaceShortName}:{campaign.StoreId}:{campaign.CampaignIdText}"
            : isTotal ? "total" : values.GetValueOrDefault("_identity", "row:" + values.GetValueOrDefault("label"));

    /// <summary>
    /// Returns the relative change of a numeric cell against the previous period, or an empty
    /// string for text columns, missing previous data or unparsable cells.
    /// </summary>
    private static string AnalyticsChangeText(
        IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string>? previousValues,
        TableColumnCatalog catalog, string columnKey)
    {
        if (previousValues is null || catalog.Find(columnKey) is not { ValueKind: not TableValueKind.Text } column)
            return "";
        var current = TableNumericText.Parse(values.GetValueOrDefault(columnKey, ""), column.ValueKind);
        var previous = TableNumericText.Parse(previousValues.GetValueOrDefault(columnKey, ""), column.ValueKind);
        if (current is null || previous is null) return "";
        // A zero previous value has no ratio: zero to zero shows nothing, and zero to anything
        // else shows a "new" marker.
        if (previous == 0m) return current == 0m ? "" : "новый";
        // The divisor is the absolute previous value, so the sign follows the direction of change
        // even for negatives. For example, 200 to 250 gives +25.0 %, and -200 to -100 gives +50.0
        // %.
        var ratio = (current.Value - previous.Value) / Math.Abs(previous.Value);
        return (ratio > 0 ? "+" : "") + ratio.ToString("P1", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Reads the saved layout section; a missing section passes null to RestoreLayout, which yields
    /// the catalog default.
    /// </summary>
    public async Task LoadAnalyticsColumnLayoutAsync()
    {
        var saved = await _tableLayoutService.LoadAsync();
        _analyticsLayout = AdvertisingTableColumns.RestoreLayout(
            saved.Section("bidder.analytics.1")?.Columns);
        LoadAnalyticsColumns();
    }

    /// <summary>
    /// Lists every layout column, visible or hidden, in layout order for the column editor; a
    /// missing frozen flag reads as not frozen.
    /// </summary>
    IReadOnlyList<DataTableColumnEditorRow> IDataTableHost.GetColumnEditorRows()
    {
        var catalog = AdvertisingTableColumns.Campaigns;
        return TableLayoutPolicy.Order(_analyticsLayout).Select(column => new DataTableColumnEditorRow
        {
            Key = column.Key, Name = catalog.Require(column.Key).DisplayName,
            IsVisible = column.IsVisible, IsFrozen = column.IsFrozen ?? false,
            Width = column.Width,
        }).ToArray();
    }

    /// <summary>
    /// Updates the layout and redraws before awaiting the save, so the table shows the edit even
    /// while it is still being written.
    /// </summary>
    private async Task SaveAnalyticsLayoutAsync(IReadOnlyList<TableColumnLayout> columns)
    {
        _analyticsLayout = columns;
        LoadAnalyticsColumns();
        RefreshAnalyticsWorkspace();
        await _tableLayoutService.SaveSectionAsync("bidder.analytics.1", new TableSectionLayout { Columns = columns });
    }

    /// <summary>
    /// Applies the editor's order and visibility to the layout. If the user hid every column, the
    /// first catalog column is forced back to visible so the table never ends up with no columns.
    /// </summary>
    async Task IDataTableHost.SaveColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        var catalog = AdvertisingTableColumns.Campaigns;
        var edits = rows.Select(row => row.ToEdit()).ToArray();
        var labelKey = catalog.All[0].Key;
        if (!edits.Any(edit => edit.IsVisible))
            edits = edits.Select(edit => edit.Key == labelKey ? edit with { IsVisible = true } : edit).ToArray();
        await SaveAnalyticsLayoutAsync(TableLayoutPolicy.ApplyEditorOrder(catalog, _analyticsLayout, edits));
    }

    /// <summary>
    /// Resizes one column in the layout and saves it through the same path as any other layout
    /// edit.
    /// </summary>
    Task IDataTableHost.SaveColumnWidthAsync(string columnKey, double width)
        => SaveAnalyticsLayoutAsync(TableLayoutPolicy.Resize(AdvertisingTableColumns.Campaigns, _analyticsLayout, columnKey, width));

    /// <summary>
    /// Asks the table for the width the column's content needs; a non-positive measure means
    /// nothing to fit, so nothing is saved.
    /// </summary>
    Task IDataTableHost.AutoSizeColumnAsync(string columnKey)
    {
        var width = AnalyticsTable.MeasureColumnWidth(columnKey);
        return width > 0 ? ((IDataTableHost)this).SaveColumnWidthAsync(columnKey, width) : Task.CompletedTask;
    }

    /// <summary>
    /// Builds the visible table columns from the layout. When the marketplace filter is set to
    /// Ozon, or every visible campaign is an Ozon row, only columns available for Ozon-only data
    /// are kept.
    /// </summary>
    private void LoadAnalyticsColumns()
    {
        var ozonOnly = MarketplaceFilterIndex == 2
            || (CampaignAnalytics.Count > 0 && CampaignAnalytics.All(row => row.MarketplaceShortName == "Ozon"));
        var catalog = AdvertisingTableColumns.Campaigns;
        AnalyticsTable.SetColumns(TableLayoutPolicy.Visible(_analyticsLayout)
            .Where(column => AdvertisingTableColumns.IsAvailable(column.Key, ozonOnly))
            .Select(column => new DataTableColumn
            {
                Key = column.Key, Name = catalog.Require(column.Key).DisplayName,
                Description = catalog.Require(column.Key).Description,
                ValueKind = catalog.Require(column.Key).ValueKind,
                IsFilterActive = AnalyticsTable.Filters.IsActive(column.Key),
                IsSorted = _analyticsSort is { } sort && string.Equals(sort.Key, column.Key, StringComparison.Ordinal),
                SortDescending = _analyticsSort?.Descending ?? false,
                IsFrozen = column.IsFrozen ?? false,
                Width = column.Width,
                IsFilterable = catalog.Require(column.Key).IsFilterable,
            }).ToArray());
    }

    /// <summary>
    /// Rebuilds the daily chart from the visible campaigns, aggregated per day and ordered by date.
    /// Each bar is scaled against the highest value of its own metric.
    /// </summary>
    private void RefreshAnalyticsChart()
    {
        var days = AdvertisingDailyAggregation.ForCampaigns(CampaignAnalytics, null, null)
            .OrderBy(day => day.Date).ToArray();
        // A day whose metric text is a dash counts as 0 in the maximum and gets no bar height, so
        // missing data draws no bar rather than a misleading one.
        var primaryValues = days.Select(day => ChartMetricText(day, AnalyticsChartPrimaryMetricIndex) == "—"
            ? 0m : ChartMetric(day, AnalyticsChartPrimaryMetricIndex)).ToArray();
        var secondaryValues = days.Select(day => ChartMetricText(day, AnalyticsChartSecondaryMetricIndex) == "—"
            ? 0m : ChartMetric(day, AnalyticsChartSecondaryMetricIndex)).ToArray();
        // DefaultIfEmpty keeps Max from throwing when there are no days; a zero maximum then gives
        // every bar the minimum height.
        var primaryMaximum = primaryValues.DefaultIfEmpty(0).Max();
        var secondaryMaximum = secondaryValues.DefaultIfEmpty(0).Max();
        ReplaceRows(AnalyticsChartPoints, days.Select((day, index) => new AdvertisingChartPoint
        {
            DateText = day.DateText,
            PrimaryText = ChartMetricText(day, AnalyticsChartPrimaryMetricIndex),
            SecondaryText = ChartMetricText(day, AnalyticsChartSecondaryMetricIndex),
            PrimaryHeight = ChartMetricText(day, AnalyticsChartPrimaryMetricIndex) == "—"
                ? 0 : BarHeight(primaryValues[index], primaryMaximum),
            SecondaryHeight = ChartMetricText(day, AnalyticsChartSecondaryMetricIndex) == "—"
                ? 0 : BarHeight(secondaryValues[index], secondaryMaximum),
        }));
    }

    public int AnalyticsChartPrimaryMetricIndex
    {
        get => _analyticsChartPrimaryMetricIndex;
        // Values outside 0 to 8 are clamped, so 12 selects index 8. The chart is rebuilt only when
        // the clamped value actually changes.
        set { if (SetField(ref _analyticsChartPrimaryMetricIndex, Math.Clamp(value, 0, 8))) RefreshAnalyticsChart(); }
    }

    public int AnalyticsChartSecondaryMetricIndex
    {
        get => _analyticsChartSecondaryMetricIndex;
        set { if (SetField(ref _analyticsChartSecondaryMetricIndex, Math.Clamp(value, 0, 8))) RefreshAnalyticsChart(); }
    }

    /// <summary>
    /// Maps a metric index to its display text; any index outside 1 to 8 falls back to spend, the
    /// same as index 0.
    /// </summary>
    private static string ChartMetricText(PromotionDailyProfitRow day, int index) => index switch
    {
        1 => day.OrdersText,
        2 => day.RevenueText,
        3 => day.ViewsText,
        4 => day.ClicksText,
        5 => day.CtrText,
        6 => day.CpoText,
        7 => day.DrrText,
        8 => day.ForecastProfitText,
        _ => day.SpendText,
    };

    /// <summary>
    /// Numeric twin of ChartMetricText with the same index mapping, used for bar scaling.
    /// </summary>
    private static decimal ChartMetric(PromotionDailyProfitRow day, int index) => index switch
    {
        1 => day.Orders,
        2 => day.Revenue,
        3 => day.Views,
        4 => day.Clicks,
        5 => day.Ctr,
        6 => day.Cpo,
        7 => day.Drr,
        8 => day.ForecastProfitAfterAds,
        _ => day.Spend,
    };

    /// <summary>
    /// Counts (orders, views, clicks) get no decimals, CTR and DRR get one-decimal percent, and the
    /// rest are money.
    /// </summary>
    private static string FormatChartMetric(decimal value, int index) => index switch
    {
        1 or 3 or 4 => value.ToString("N0", CultureInfo.CurrentCulture),
        5 or 7 => value.ToString("P1", CultureInfo.CurrentCulture),
        _ => MoneyWorkspace(value),
    };

    /// <summary>
    /// Bars run from 10 to 110. For example, 50 against a maximum of 200 gives 10 + 100 × 0.25 =
    /// 35; negative values clamp to 0 and give 10; a zero maximum gives 10 for all bars.
    /// </summary>
    private static double BarHeight(decimal value, decimal maximum) =>
        maximum > 0 ? 10 + 100 * Convert.ToDouble(Math.Max(0, value) / maximum) : 10;

    /// <summary>
    /// Fills the per-day panel for one search cluster from statistics already held in memory. It
    /// does nothing while busy or while either period date is empty.
    /// </summary>
    public async Task LoadKeywordDailyAsync(PromotionKeywordStatistic keyword)
    {
        if (IsKeywordDailyBusy || AnalyticsDateFrom is null || AnalyticsDateTo is null) return;
        try
        {
            IsKeywordDailyBusy = true;
            SelectedKeywordDays.Clear();
            // The campaign is only used for the panel title; a keyword with an empty store id
            // matches the campaign in any store.
            var campaign = _allCampaignAnalytics.FirstOrDefault(x => x.CampaignId == keyword.CampaignId
                && x.MarketplaceShortName == keyword.MarketplaceShortName
                && (keyword.StoreId.Length == 0 || x.StoreId == keyword.StoreId));
            SelectedKeywordDailyTitle = keyword.Query + " · " + (campaign?.CampaignName ?? keyword.CampaignId.ToString(CultureInfo.InvariantCulture));
            // Ozon keywords read from the Ozon list filtered by store, and all other keywords read
            // from the WB snapshot's daily list.
            var source = keyword.MarketplaceShortName == "Ozon"
                ? _ozonKeywordDailyStatistics.Where(row => row.Statistic.StoreId == keyword.StoreId)
                : _keywordDailyStatistics;
            // Rows match on campaign, product and query; queries compare trimmed and
            // case-insensitive, so trailing spaces or letter case do not split a cluster. Newest
            // days come first.
            var daily = source
                .Where(row => row.Statistic.CampaignId == keyword.CampaignId && row.Statistic.NmId == keyword.NmId
                    && string.Equals(row.Statistic.Query.Trim(), keyword.Query.Trim(), StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(row => row.Date)
                .ToArray();
            foreach (var row in daily) SelectedKeywordDays.Add(new PromotionKeywordDailyViewRow(row));
            SelectedKeywordDailyStatus = daily.Length == 0
                ? "В SQLite нет дневной статистики этой фразы."
                : $"Загружено из SQLite дней: {daily.Length:N0}.";
            await Task.CompletedTask;
        }
        catch (Exception exception)
        {
            // Errors end up in the panel status instead of propagating; the finally block always
            // clears the busy flag.
            SelectedKeywordDailyStatus = "Не удалось загрузить кластер по дням: " + exception.Message;
        }
        finally { IsKeywordDailyBusy = false; }
    }

    private static string MoneyWorkspace(decimal value) =>
        value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// Clears and re-adds every item, so bound views get a reset followed by one add per item
    /// instead of a partial update.
    /// </summary>
    private static void ReplaceRows<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    /// <summary>
    /// Builds one table row for the current column set. Each cell carries its text (dash when
    /// missing), parsed number, change against the previous period, and layout width and freeze
    /// state.
    /// </summary>
    private DataTableRow MakeRow(IReadOnlyDictionary<string, string> values, bool isTotal, PromotionCampaignProfitRow? campaign = null)
    {
        var table = AnalyticsTable;
        var rowKey = AnalyticsRowKey(values, isTotal, campaign);
        var catalog = AdvertisingTableColumns.Campaigns;
        var previous = _analyticsPreviousValues.GetValueOrDefault(rowKey);
        var cells = table.Columns.Select((column, index) => new AdvertisingTableCell
        {
            Text = values.GetValueOrDefault(column.Key, "—"),
            NumericValue = TableNumericText.Parse(
                values.GetValueOrDefault(column.Key, ""),
                catalog.Find(column.Key)?.ValueKind ?? TableValueKind.Text),
            ChangeText = AnalyticsChangeText(values, previous, catalog, column.Key),
            Width = column.Width, IsFrozen = column.IsFrozen,
            NavigationRowKey = rowKey, NavigationColumnIndex = index, Campaign = campaign,
            TemplateKey = column.Key == "balance" ? "advertising_balance" : "",
            BudgetToolTip = CampaignBalanceToolTip(campaign),
            ShowsCampaignAction = index == 0,
            MarketplaceShortName = campaign?.MarketplaceShortName ?? "",
        }).ToArray();
        // The row key is the same AnalyticsRowKey used for previous values, so navigation and
        // change lookups agree.
        return new DataTableRow(rowKey, cells, table.ChromeWidth)
        {
            IsSummaryRow = isTotal, DrawsScrollingCells = true,
        };
    }

    /// <summary>
    /// A change to the exporting flag also notifies CanExportAnalytics, since the export button
    /// depends on it.
    /// </summary>
    public bool IsExporting { get => _isExporting; private set { if (SetField(ref _isExporting, value)) OnPropertyChanged(nameof(CanExportAnalytics)); } }
    /// <summary>
    /// Export needs idle analytics, no export running, and at least one loaded campaign row,
    /// filtered or not.
    /// </summary>
    public bool CanExportAnalytics => !IsAnalyticsBusy && !IsExporting && _allCampaignAnalytics.Count > 0;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores and notifies only when the value really changes, and returns whether it did; setters
    /// use that result to decide whether to rerun a filter or chart.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// Writes a dash in place of the value when the metric is not available; the return type is
    /// object so available numbers stay numeric in the sheet.
    /// </summary>
    private static object ExportMetric(bool available, object value) => available ? value : "—";
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
    /// <summary>
    /// Unsubscribes from Ozon state events first, then cancels any running analytics load, and
    /// finally disposes the API client.
    /// </summary>
    public void Dispose()
    {
        DisposeOzonControl();
        _analyticsCancellation?.Cancel();
        _analyticsCancellation?.Dispose();
        _apiClient.Dispose();
    }

    /// <summary>
    /// Comparison settings only store the value; they take effect at the next LoadAnalyticsAsync
    /// through ResolveAdvertisingComparison.
    /// </summary>
    public PeriodComparisonMode AdvertisingComparisonMode
    {
        get => _advertisingComparisonMode;
        set => SetField(ref _advertisingComparisonMode, value);
    }

    public DateTimeOffset? AdvertisingComparisonDateFrom
    {
        get => _advertisingComparisonDateFrom;
        set => SetField(ref _advertisingComparisonDateFrom, value);
    }

    public DateTimeOffset? AdvertisingComparisonDateTo
    {
        get => _advertisingComparisonDateTo;
        set => SetField(ref _advertisingComparisonDateTo, value);
    }

    public AdvertisingComparisonReport? CurrentComparison => _comparison;

    /// <summary>
    /// Calculation options for one snapshot. The day count includes both ends, so day numbers 100
    /// to 113 give 14 days; the target profit share is fixed at 0.30.
    /// </summary>
    private AdvertisingCalculationOptions BuildCalculationOptions(WbAdvertisingDatabaseSnapshot snapshot)
    {
        return new AdvertisingCalculationOptions
        {
            TargetProfitShare = 0.30m,
            DaysInPeriod = snapshot.To.DayNumber - snapshot.From.DayNumber + 1,
            CampaignsWithCompleteStatistics = snapshot.CampaignsWithCompleteStatistics,
            StockUnitsByNmId = snapshot.StockUnitsByNmId,
            CardFunnelByNmId = snapshot.CardFunnelByNmId,
        };
    }

    /// <summary>
    /// Recalculates the report from the last snapshot without reading storage again. The flag stops
    /// a nested call from starting a second calculation while one is running, and it is reset even
    /// if the calculation throws.
    /// </summary>
    private void RecalculateFromSnapshot()
    {
        if (_isRecalculating || _latestSnapshot is not { } snapshot)
            return;

        _isRecalculating = true;
        try
        {
            var report = _advertisingCalculator.Calculate(snapshot.Campaigns, snapshot.Statistics, snapshot.Expenses,
                snapshot.Profitability, BuildCalculationOptions(snapshot));
            _rawAdvertisingReport = report;
            // The unattributed report is kept for RefreshComparison, while the UI gets the report
            // with all attribution applied.
            ApplyAnalytics(AdvertisingAttributionPolicy.Apply(report, AdvertisingAttributionMode.All), snapshot.From, snapshot.To);
        }
        finally
        {
            _isRecalculating = false;
        }
    }

    /// <summary>
    /// Rebuilds the weekday breakdown from the report days, then refreshes the period comparison.
    /// </summary>
    private void ApplyDecisionMetrics(AdvertisingProfitabilityReport report, DateOnly from, DateOnly to)
    {
        ReplaceRows(WeekdayRows, AdvertisingPacingPolicy.BuildWeekdays(report.Days.ToArray(), from, to));
        RefreshComparison();
    }

    /// <summary>
    /// Three outcomes: without a current report or snapshot only the deltas are cleared. Without a
    /// comparison range the comparison state is cleared and the table redrawn. Otherwise both
    /// periods are compared with the same attribution.
    /// </summary>
    private void RefreshComparison()
    {
        if (_rawAdvertisingReport is not { } raw || _latestSnapshot is not { } snapshot)
        {
            PeriodDeltas.Clear();
            return;
        }

        if (_comparisonRange is not { } range)
        {
            _comparison = null;
            _comparisonAppliedReport = null;
            PeriodDeltas.Clear();
            RefreshAnalyticsWorkspace();
            return;
        }

        var current = AdvertisingAttributionPolicy.Apply(raw, AdvertisingAttributionMode.All);
        // The comparison report is optional: when it could not be loaded, Compare is called with
        // null and the table gets no previous values.
        _comparisonAppliedReport = _comparisonPeriodReport is null
            ? null
            : AdvertisingAttributionPolicy.Apply(_comparisonPeriodReport, AdvertisingAttributionMode.All);
        _comparison = AdvertisingPeriodComparison.Compare(current, _comparisonAppliedReport,
            snapshot.From, snapshot.To, range.From, range.To);
        ReplaceRows(PeriodDeltas, _comparison.Metrics);
        RefreshAnalyticsWorkspace();
    }

    /// <summary>
    /// Adds the weekday and period-change sheets to an export, each only when it has rows.
    /// </summary>
    private void AppendDecisionSheets(List<SupplyWorkbookService.WorkbookSheet> sheets)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        if (WeekdayRows.Count > 0)
            sheets.Add(new SupplyWorkbookService.WorkbookSheet("Дни недели",
                ["День недели", "Дней", "Расход", "Расход в день", "Показы", "Клики",
                    "Корзины", "Заказы", "Заказов в день", "Выручка", "CTR", "CR", "CPC", "CPO", "ДРР", "Прогноз прибыли"],
                WeekdayRows.Select(row => new object[]
                {
                    row.DayName, row.DayCount, row.Spend, row.SpendPerDay, row.Views, row.Clicks, row.Baskets, row.Orders,
                    row.OrdersPerDay, row.Revenue, row.CtrText, row.CrText, row.CpcText, row.CpoText, row.DrrText,
                    row.ForecastProfitAfterAds,
                }).ToArray()));

        if (PeriodDeltas.Count > 0)
            sheets.Add(new SupplyWorkbookService.WorkbookSheet("Динамика к прошлому периоду",
                ["Показатель", "Сейчас", "Было", "Изменение", "Изменение, %"],
                PeriodDeltas.Select(delta => new object[]
                {
                    delta.Label, delta.CurrentText, delta.PreviousText, delta.AbsoluteText, delta.RatioText,
                }).ToArray()));
    }

    /// <summary>
    /// Drops every report and comparison result, so the next RefreshComparison has nothing stale to
    /// compare.
    /// </summary>
    private void ClearDecisionMetrics()
    {
        _rawAdvertisingReport = null;
        _comparisonPeriodReport = null;
        _comparisonAppliedReport = null;
        _comparisonRange = null;
        _comparison = null;
        PeriodDeltas.Clear();
        WeekdayRows.Clear();
    }

    public AdvertisingProfitabilityReport? CurrentAdvertisingReport { get; private set; }

    public ProfitabilityReport? CurrentProductProfitability => _currentProductProfitability;

    public IReadOnlyCollection<PromotionCampaign> CurrentAnalyticsCampaigns => _latestCampaigns;

    public bool LastAnalyticsSucceeded => _lastAnalyticsSucceeded;

    private void CaptureInsightsSnapshot(AdvertisingProfitabilityReport report)
    {
        CurrentAdvertisingReport = report;
    }

    /// <summary>
    /// Captures the dispatcher of the constructing thread, which OzonStateChanged needs to run
    /// reloads there. Without an Ozon control service no event is subscribed.
    /// </summary>
    private void InitializeOzonControl()
    {
        _ozonDispatcher = DispatcherQueue.GetForCurrentThread();
        if (_ozonControl is not null) _ozonControl.StateChanged += OzonStateChanged;
    }

    /// <summary>
    /// The flag is set before unsubscribing, so a reload already queued sees it and skips its work.
    /// </summary>
    private void DisposeOzonControl()
    {
        _ozonControlDisposed = true;
        if (_ozonControl is not null) _ozonControl.StateChanged -= OzonStateChanged;
    }

    /// <summary>
    /// Reloads Ozon rows after a state change. Rows of every Ozon store are reloaded, whatever
    /// store id the event carries.
    /// </summary>
    private void OzonStateChanged(string storeId)
    {
        // The pending flag is swapped to 1 atomically; if it was already 1 a reload is queued, so
        // bursts of events merge into one reload.
        if (_ozonControlDisposed || _ozonDispatcher is null || Interlocked.Exchange(ref _ozonReloadPending, 1) != 0) return;
        // When the queue rejects the work, the flag is reset at once so later events can try
        // again. Inside the work the flag is reset in finally, even when the reload is skipped
        // because analytics is busy.
        if (!_ozonDispatcher.TryEnqueue(async () =>
        {
            try
            {
                if (!_ozonControlDisposed && !IsAnalyticsBusy) await ReloadOzonControlRowsAsync();
            }
            catch (Exception exception) { AnalyticsStatus = "Обновление статуса Ozon: " + exception.Message; }
            finally { Interlocked.Exchange(ref _ozonReloadPending, 0); }
        })) Interlocked.Exchange(ref _ozonReloadPending, 0);
    }

    /// <summary>
    /// Reads the stored rule for an Ozon campaign and wraps it in an editor; it throws
    /// InvalidOperationException when no Ozon control service was passed to the constructor.
    /// </summary>
    public async Task<OzonAdvertisingControlEditor> OpenOzonControlAsync(PromotionCampaignProfitRow row)
    {
        var service = _ozonControl ?? throw new InvalidOperationException("Управление Ozon не подключено.");
        var setting = await service.ReadSettingAsync(row.StoreId, row.CampaignIdOverride);
        return new OzonAdvertisingControlEditor(setting, row);
    }

    public Task SaveOzonControlAsync(OzonAdvertisingControlEditor editor)
    {
        var service = _ozonControl ?? throw new InvalidOperationException("Управление Ozon не подключено.");
        return service.SaveRuleAsync(editor.Build());
    }

    /// <summary>
    /// Changes the campaign state, then reloads Ozon rows so the table shows the new state before
    /// the result text is returned.
    /// </summary>
    public async Task<string> ChangeOzonCampaignStateAsync(PromotionCampaignProfitRow row, bool active)
    {
        var service = _ozonControl ?? throw new InvalidOperationException("Управление Ozon не подключено.");
        var state = await service.SetActiveAsync(row.StoreId, row.CampaignIdOverride, active);
        await ReloadOzonControlRowsAsync();
        return state;
    }

    /// <summary>
    /// Reloads Ozon rows for the selected period, falling back to today for a missing date, and
    /// swaps only the Ozon rows inside _allCampaignAnalytics, keeping the WB rows.
    /// </summary>
    private async Task ReloadOzonControlRowsAsync()
    {
        var from = DateOnly.FromDateTime((AnalyticsDateFrom ?? DateTimeOffset.Now).DateTime);
        var to = DateOnly.FromDateTime((AnalyticsDateTo ?? DateTimeOffset.Now).DateTime);
        await LoadOzonCampaignsAsync(from, to, CancellationToken.None);
        _allCampaignAnalytics.RemoveAll(item => item.MarketplaceShortName == "Ozon");
        _allCampaignAnalytics.AddRange(_ozonCampaigns);
        ApplyCampaignFilter();
    }

    /// <summary>
    /// Presets share the layout section key, so they are stored next to the saved layout of this
    /// table.
    /// </summary>
    string IDataTableColumnPresetHost.ColumnPresetScopeKey => "bidder.analytics.1";

    Task<IReadOnlyList<TableColumnPreset>> IDataTableColumnPresetHost.LoadColumnPresetsAsync()
        => _tableLayoutService.LoadPresetsAsync("bidder.analytics.1");

    Task IDataTableColumnPresetHost.SaveColumnPresetsAsync(IReadOnlyList<TableColumnPreset> presets)
        => _tableLayoutService.SavePresetsAsync("bidder.analytics.1", presets);

    /// <summary>
    /// Cell texts of one table row, with a total-row flag and the campaign the row came from, if
    /// any.
    /// </summary>
    private sealed record AnalyticsRowValues(IReadOnlyDictionary<string, string> Values, bool IsTotal = false, PromotionCampaignProfitRow? Campaign = null);
    /// <summary>
    /// The table host API is asynchronous, but sorting here is synchronous and returns an already
    /// completed task.
    /// </summary>
    async Task IDataTableHost.ToggleSortAsync(string columnKey) { ToggleAnalyticsSort(columnKey); await Task.CompletedTask; }

    async Task IDataTableHost.SetSortAsync(string columnKey, bool descending)
    {
        SetAnalyticsSort(columnKey, descending);
        await Task.CompletedTask;
    }

    /// <summary>
    /// An empty key with a null direction clears the sort.
    /// </summary>
    async Task IDataTableHost.ResetSortAsync() { SetAnalyticsSort("", null); await Task.CompletedTask; }

    /// <summary>
    /// Describes the filter popup of a column. Numeric columns get no value list, and a text column
    /// with no active filter starts with every value selected.
    /// </summary>
    TableColumnFilterState IDataTableHost.GetColumnFilter(string columnKey)
    {
        var definition = AdvertisingTableColumns.Campaigns.Require(columnKey);
        var values = definition.ValueKind != TableValueKind.Text ? [] : AnalyticsColumnValues(columnKey);
        var selected = AnalyticsTable.Filters.TextFilter(columnKey)
            ?? values.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return new(definition.Key, definition.DisplayName, definition.ValueKind, values, selected,
            AnalyticsTable.Filters.NumericFilter(columnKey));
    }

    /// <summary>
    /// Passes the selection together with the number of distinct values in that column, then
    /// redraws the table.
    /// </summary>
    void IDataTableHost.ApplyTextFilter(string columnKey, IReadOnlyCollection<string> selectedValues)
    {
        AnalyticsTable.Filters.SetText(columnKey, selectedValues, AnalyticsColumnValues(columnKey).Count);
        RefreshAnalyticsRows();
    }

    void IDataTableHost.ApplyNumericFilter(string columnKey, TableNumericFilter filter)
    {
        AnalyticsTable.Filters.SetNumeric(columnKey, filter);
        RefreshAnalyticsRows();
    }

    void IDataTableHost.ClearColumnFilter(string columnKey)
    {
        AnalyticsTable.Filters.Clear(columnKey);
        RefreshAnalyticsRows();
    }

    /// <summary>
    /// Also clears the campaign text filter. When that text was not empty, its setter reruns
    /// ApplyCampaignFilter before the redraw below.
    /// </summary>
    void IDataTableHost.ClearAllFilters()
    {
        AnalyticsTable.Filters.ClearAll();
        CampaignFilterText = "";
        RefreshAnalyticsRows();
    }

/// <summary>
/// Store whose balances are held in _campaignBalances; balances are shown only for rows of this
/// store.
/// </summary>
private string _balanceStoreId = "";
    private Dictionary<long, WbCampaignBalance> _campaignBalances = [];

/// <summary>
/// Reads campaign balances of the current WB store, or uses an empty map when there is none. The
/// result is copied into a new dictionary, because deposits later write into it.
/// </summary>
private async Task ReloadCampaignBalancesAsync(CancellationToken token)
    {
        var storeId = _automationStoreId;
        var balances = storeId.Length == 0
            ? new Dictionary<long, WbCampaignBalance>()
            : await _campaignBudgets.ReadAsync(storeId, token);
        _balanceStoreId = storeId;
        _campaignBalances = new(balances);
    }

    /// <summary>
    /// A balance exists only for WB rows of the store the balances were read for; any other row
    /// gets null.
    /// </summary>
    private WbCampaignBalance? CampaignBalance(PromotionCampaignProfitRow? row) =>
        row is not null && row.MarketplaceShortName == "WB" && row.StoreId == _balanceStoreId
            ? _campaignBalances.GetValueOrDefault(row.CampaignId) : null;

    /// <summary>
    /// WB rows show the balance rounded to whole units, half away from zero, so 1234.5 becomes
    /// 1,235 in the current culture; a missing balance shows a dash. Ozon rows get their text from
    /// the Ozon budget policy.
    /// </summary>
    private string CampaignBalanceText(PromotionCampaignProfitRow row)
        => row.MarketplaceShortName != "Ozon"
            ? CampaignBalance(row)?.Amount is { } amount
                ? decimal.Round(amount, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture)
                : "—"
            : OzonCampaignBudgetPolicy.BalanceCellText(
                OzonCampaignBudgetPolicy.CanEditPercent(row.MarketplaceShortName, row.PaymentType, row.AdvObjectType),
                row.BidPercent, row.HasMetric(AdvertisingMetricAvailability.Spend), row.Spend);

    /// <summary>
    /// The tooltip picks its text by marketplace. Ozon rows get the Ozon policy's text, non-WB rows
    /// a fixed note, WB rows with a loaded balance the update time or the stored error, and WB rows
    /// without a balance a note that it is not loaded yet.
    /// </summary>
    private string CampaignBalanceToolTip(PromotionCampaignProfitRow? row)
        => row?.MarketplaceShortName == "Ozon"
            ? OzonCampaignBudgetPolicy.BalanceToolTip(
                OzonCampaignBudgetPolicy.CanEditWeeklyBudget(row.MarketplaceShortName, row.PaymentType, row.AdvObjectType),
                OzonCampaignBudgetPolicy.CanEditPercent(row.MarketplaceShortName, row.PaymentType, row.AdvObjectType),
                row.HasMetric(AdvertisingMetricAvailability.Spend), row.Spend, row.WeeklyBudget, row.BidPercent)
            : row?.MarketplaceShortName != "WB" ? "Баланс кампании доступен для Wildberries."
            : CampaignBalance(row) is { } balance
                ? balance.Error.Length == 0
                    ? $"Остаток бюджета кампании. Обновлено {balance.ObservedAt.ToLocalTime():dd.MM.yyyy HH:mm}."
                    : balance.Error
                : "Баланс ещё не загружен. Он появится после фонового обновления рекламы.";

    /// <summary>
    /// The deposit editor gets the current balance text as its starting display.
    /// </summary>
    public WbCampaignBudgetDepositViewModel CreateBudgetDepositEditor(PromotionCampaignProfitRow row)
        => new(_campaignBudgets, row.StoreId, row.CampaignId, row.CampaignName, row.StoreName, CampaignBalanceText(row));

    /// <summary>
    /// Takes the new balance from a finished deposit into the cached map and redraws. The result is
    /// ignored when the deposit failed or belongs to another store than the one balances were read
    /// for.
    /// </summary>
    public void ApplyCampaignBudgetDeposit(WbCampaignBudgetDepositViewModel editor)
    {
        if (editor.Result is not { } result || editor.StoreId != _balanceStoreId) return;
        _campaignBalances[editor.CampaignId] = result.Balance;
        ApplyCampaignFilter();
    }

    public OzonCampaignBudgetEditorViewModel CreateOzonBudgetEditor(PromotionCampaignProfitRow row)
        => new(_ozonBudgets ?? throw new InvalidOperationException("Изменение бюджета Ozon не подключено."), row);

    /// <summary>
    /// Copies an Ozon budget edit into the matching rows of both the Ozon list and the combined
    /// list, so a later Ozon-only reload and the current table agree.
    /// </summary>
    public void ApplyOzonWeeklyBudget(OzonCampaignBudgetEditorViewModel editor)
    {
        // Rows are matched by store and Ozon campaign id. The weekly budget is taken only when the
        // editor showed it and saved, and the bid percent only when positive; otherwise the row
        // keeps its value.
        PromotionCampaignProfitRow Replace(PromotionCampaignProfitRow row)
            => row.StoreId != editor.StoreId || row.CampaignIdOverride != editor.CampaignId ? row : row with
            {
                WeeklyBudget = editor.ShowsWeeklyBudget && editor.Saved ? editor.WeeklyBudget : row.WeeklyBudget,
                BidPercent = editor.BidPercent > 0m ? editor.BidPercent : row.BidPercent,
            };
        for (var index = 0; index < _ozonCampaigns.Count; index++) _ozonCampaigns[index] = Replace(_ozonCampaigns[index]);
        for (var index = 0; index < _allCampaignAnalytics.Count; index++) _allCampaignAnalytics[index] = Replace(_allCampaignAnalytics[index]);
        ApplyCampaignFilter();
    }

    private readonly AdvertisingCampaignArchiveStore _campaignArchiveStore;
    private int _campaignStatusFilterIndex;
    /// <summary>
    /// Serialises archive reloads so two overlapping loads cannot interleave reads and the
    /// assignment.
    /// </summary>
    private readonly SemaphoreSlim _campaignArchiveGate = new(1, 1);
    /// <summary>
    /// Keys of archived campaigns; the set is replaced as a whole on each reload, never edited in
    /// place.
    /// </summary>
    private HashSet<AdvertisingCampaignKey> _archivedCampaigns = [];

    /// <summary>
    /// Values are clamped to 0 to 4. Index 3 shows only archived campaigns and index 4 also lets in
    /// campaigns that are not listed (see ApplyCampaignFilter); the remaining indices are handled
    /// by the archive policy.
    /// </summary>
    public int CampaignStatusFilterIndex
    {
        get => _campaignStatusFilterIndex;
        set { if (SetField(ref _campaignStatusFilterIndex, Math.Clamp(value, 0, 4))) ApplyCampaignFilter(); }
    }

    private bool IsCampaignArchived(PromotionCampaignProfitRow campaign)
        => _archivedCampaigns.Contains(AdvertisingCampaignKey.FromCampaign(campaign));

    /// <summary>
    /// The gate is released in finally, so a failed or cancelled read does not block later reloads.
    /// </summary>
    private async Task ReloadCampaignArchiveAsync(CancellationToken cancellationToken)
    {
        await _campaignArchiveGate.WaitAsync(cancellationToken);
        try { _archivedCampaigns = [.. (await _campaignArchiveStore.ReadAsync(cancellationToken))]; }
        finally { _campaignArchiveGate.Release(); }
    }

/// <summary>
/// Narrows _allCampaignAnalytics into CampaignAnalytics and redraws every dependent view. It runs
/// after each change to filters, rows, budgets or automation settings.
/// </summary>
private void ApplyCampaignFilter()
    {
        var campaignNeedle = CampaignFilterText.Trim();
        var marketplaceShortName = MarketplaceFilterIndex switch { 1 => "WB", 2 => "Ozon", _ => "" };
        var storeId = SelectedStoreFilter?.StoreId ?? "";
        // First pass: archive and listing status, then marketplace (index 1 is WB, index 2 is
        // Ozon), then store. An empty marketplace or store id lets everything through.
        var byMarketplaceAndStore = _allCampaignAnalytics
            .Where(row => CampaignStatusFilterIndex == 3
                ? IsCampaignArchived(row)
                : (row.IsListedCampaign || CampaignStatusFilterIndex == 4) && !IsCampaignArchived(row))
            .Where(row => marketplaceShortName.Length == 0
                || string.Equals(row.MarketplaceShortName, marketplaceShortName, StringComparison.Ordinal))
            .Where(row => storeId.Length == 0 || string.Equals(row.StoreId, storeId, StringComparison.Ordinal))
            .ToArray();
        // Second pass: the search text matches the campaign name case-insensitively or any part of
        // the campaign id exactly, and the status policy must accept the row.
        var filtered = byMarketplaceAndStore
            .Where(row => (campaignNeedle.Length == 0
                    || row.CampaignName.Contains(campaignNeedle, StringComparison.CurrentCultureIgnoreCase)
                    || AdvertisingCampaignKey.FromCampaign(row).CampaignId.Contains(campaignNeedle, StringComparison.Ordinal))
                && AdvertisingCampaignArchivePolicy.MatchesStatus(row, IsCampaignArchived(row), CampaignStatusFilterIndex))
            .ToArray();
        filtered = PromotionCampaignSortPolicy.Sort(filtered).ToArray();
        CampaignAnalytics.Clear();
        foreach (var row in filtered) CampaignAnalytics.Add(row);
        // The summary compares the final count with the count after the first pass. For example,
        // 40 campaigns in the store with 6 matching the search show 6 of 40.
        CampaignFilterSummary = $"Показано кампаний: {filtered.Length:N0} из {byMarketplaceAndStore.Length:N0}";
        RefreshAnalyticsWorkspace();
        // An open settings editor is refreshed too, so it shows the row's latest metrics.
        RefreshOpenCampaignEditor();
    }

    private WbCampaignSettingsEditor? _openCampaignEditor;
    private bool _isCampaignCatalogRefreshing;
    private readonly AdvertisingProfitabilityCalculator _advertisingCalculator = new();
    /// <summary>
    /// Automation settings of the current WB store by campaign id; GetAutomationSetting supplies a
    /// default for campaigns without an entry.
    /// </summary>
    private readonly Dictionary<long, PromotionAutomationSetting> _automationSettings = [];
    /// <summary>
    /// Last keyword cleanup plan per campaign; ApplyAutomationSetting copies it onto the matching
    /// row.
    /// </summary>
    private readonly Dictionary<long, PromotionKeywordCleanupPlan> _keywordCleanupPlans = [];
    /// <summary>
    /// Keyword statistics per campaign from the last WB snapshot.
    /// </summary>
    private readonly Dictionary<long, IReadOnlyCollection<PromotionKeywordStatistic>> _keywordStatistics = [];
    private IReadOnlyList<PromotionKeywordDailyStatistic> _keywordDailyStatistics = Array.Empty<PromotionKeywordDailyStatistic>();
    /// <summary>
    /// Every campaign row of both marketplaces before any filter; CampaignAnalytics is always
    /// derived from this list.
    /// </summary>
    private readonly List<PromotionCampaignProfitRow> _allCampaignAnalytics = [];
    /// <summary>
    /// Ozon campaign rows for the last loaded period, kept apart so they can be merged into the
    /// combined list again after a WB reload.
    /// </summary>
    private readonly List<PromotionCampaignProfitRow> _ozonCampaigns = [];
    /// <summary>
    /// Campaigns of the last WB snapshot; the management and editor methods look campaigns up here.
    /// </summary>
    private IReadOnlyList<PromotionCampaign> _latestCampaigns = Array.Empty<PromotionCampaign>();
    /// <summary>
    /// WB store the automation, token, balances and snapshot refer to; empty when no WB store is
    /// resolved.
    /// </summary>
    private string _automationStoreId = "";
    /// <summary>
    /// Store the period defaults were last set for; ConfigureHistoryPeriod compares against it.
    /// </summary>
    private string _historyStoreId = "";
    private bool _initialized;
    private bool _automationInitialized;
    private string _token = "";
    private bool _isAutomationBusy;
    private bool _lastAnalyticsSucceeded;
    private bool _isAnalyticsBusy;
    private int _marketplaceFilterIndex;
    private MarketplaceStoreFilterOption? _selectedStoreFilter;
    /// <summary>
    /// The default period covers the last 14 days including today.
    /// </summary>
    private DateTimeOffset? _analyticsDateFrom = DateTimeOffset.Now.AddDays(-13);
    private DateTimeOffset? _analyticsDateTo = DateTimeOffset.Now;
    private bool _isExporting;
    private string _analyticsStatus = "Выберите период и рассчитайте прибыльность рекламных кампаний.";
    private string _analyticsOrders = "0";
    private string _analyticsRevenue = "0,00 ₽";
    private string _analyticsSpend = "0,00 ₽";
    private string _analyticsProfit = "0,00 ₽";
    private string _analyticsRomi = "0,0 %";
    private string _analyticsDrr = "0,0 %";
    private string _analyticsViews = "0";
    private string _analyticsClicks = "0";
    private string _analyticsBaskets = "0";
    private string _analyticsCtr = "0,0 %";
    private string _analyticsCr = "0,0 %";
    private string _analyticsCpo = "0,00 ₽";
    private string _analyticsSummary = "Аналитика ещё не рассчитана";
    private string _campaignFilterText = "";
    private string _campaignFilterSummary = "Кампании ещё не загружены";
    /// <summary>
    /// Starts as Empty, which shows real values, until a WB snapshot load sets Loading.
    /// </summary>
    private CampaignMetricsState _campaignMetricsState;
    private string _historyPeriodText = "Период будет ограничен глубиной истории выбранного магазина.";
    private ProfitabilityReport? _currentProductProfitability;
    /// <summary>
    /// Exists only while LoadAnalyticsAsync runs; CancelAnalytics and Dispose act on it when
    /// present.
    /// </summary>
    private CancellationTokenSource? _analyticsCancellation;
    private WbAdvertisingDatabaseSnapshot? _latestSnapshot;
    private AdvertisingProfitabilityReport? _rawAdvertisingReport;
    /// <summary>
    /// Unattributed report of the comparison period, or null when that period is not fully stored
    /// or failed to load.
    /// </summary>
    private AdvertisingProfitabilityReport? _comparisonPeriodReport;
    private PeriodComparisonRange? _comparisonRange;
    private AdvertisingComparisonReport? _comparison;
    /// <summary>
    /// Comparison report after attribution; its campaigns feed _analyticsPreviousValues.
    /// </summary>
    private AdvertisingProfitabilityReport? _comparisonAppliedReport;
    private PeriodComparisonMode _advertisingComparisonMode;
    private DateTimeOffset? _advertisingComparisonDateFrom;
    private DateTimeOffset? _advertisingComparisonDateTo;
    private bool _isRecalculating;
    private readonly OzonAdvertisingControlService? _ozonControl;
    private readonly WbAdvertisingBudgetService _campaignBudgets;
    private readonly OzonAdvertisingBudgetService? _ozonBudgets;
    private Microsoft.UI.Dispatching.DispatcherQueue? _ozonDispatcher;
    private bool _ozonControlDisposed;
    /// <summary>
    /// 0 when no Ozon reload is queued and 1 while one is; changed only through Interlocked.
    /// </summary>
    private int _ozonReloadPending;
/// <summary>
/// Campaigns after ApplyCampaignFilter, in sort-policy order; the table, chart and export all read
/// from this collection.
/// </summary>
public ObservableCollection<PromotionCampaignProfitRow> CampaignAnalytics { get; } = [];
    public ObservableCollection<PromotionDailyProfitRow> DailyAnalytics { get; } = [];
    public ObservableCollection<PromotionPlatformProfitRow> PlatformAnalytics { get; } = [];
    public ObservableCollection<MarketplaceStoreFilterOption> StoreFilters { get; } = [];
    public ObservableCollection<AdvertisingMetricDelta> PeriodDeltas { get; } = [];
    public ObservableCollection<AdvertisingWeekdayRow> WeekdayRows { get; } = [];

    /// <summary>
    /// Optional services may be null. Without them the Ozon rows, Ozon control, Ozon budgets and
    /// catalog refresh features stay unavailable, and their methods either skip work or throw
    /// InvalidOperationException.
    /// </summary>
    public AutoAdsViewModel(WbApiClient apiClient, WbAdvertisingDatabaseService databaseService, TokenVaultService tokenVault,
        WbAdvertisingAutomationStore automationStore, WbAdvertisingAutomationService automationService,
        MarketplaceProductCatalogService catalogService, SupplyWorkbookService workbookService,
        TableLayoutService tableLayoutService, AdvertisingCampaignArchiveStore campaignArchiveStore,
        WbAdvertisingBudgetService campaignBudgets,
        OzonAdvertisingDatabaseService? ozonAdvertisingStore = null,
        OzonAdvertisingControlService? ozonControl = null,
        OzonAdvertisingBudgetService? ozonBudgets = null,
        AdvertisingCampaignCatalogSyncCoordinator? campaignCatalogSync = null)
    {
        _apiClient = apiClient;
        _databaseService = databaseService;
        _tokenVault = tokenVault;
        _automationStore = automationStore;
        _automationService = automationService;
        _catalogService = catalogService;
        _workbookService = workbookService;
        _tableLayoutService = tableLayoutService;
        _campaignArchiveStore = campaignArchiveStore;
_campaignBudgets = campaignBudgets;
        _ozonAdvertisingStore = ozonAdvertisingStore;
        _ozonControl = ozonControl;
        _ozonBudgets = ozonBudgets;
        _campaignCatalogSync = campaignCatalogSync;
        // Must run on the UI thread, because it captures that thread's dispatcher for Ozon
        // reloads.
        InitializeOzonControl();
    }

    public string CampaignFilterText
    {
        get => _campaignFilterText;
        set { if (SetField(ref _campaignFilterText, value)) ApplyCampaignFilter(); }
    }

    /// <summary>
    /// Index 0 shows all marketplaces, 1 WB and 2 Ozon, clamped to that range. Store options are
    /// rebuilt before filtering, so the selected store is valid for the new marketplace.
    /// </summary>
    public int MarketplaceFilterIndex
    {
        get => _marketplaceFilterIndex;
        set
        {
            if (SetField(ref _marketplaceFilterIndex, Math.Clamp(value, 0, 2)))
            {
                RefreshStoreFilters();
                ApplyCampaignFilter();
            }
        }
    }

    public MarketplaceStoreFilterOption? SelectedStoreFilter
    {
        get => _selectedStoreFilter;
        set { if (SetField(ref _selectedStoreFilter, value)) ApplyCampaignFilter(); }
    }

    private MarketplaceKind? MarketplaceFilter => MarketplaceFilterIndex switch
    {
        1 => MarketplaceKind.Wildberries,
        2 => MarketplaceKind.Ozon,
        _ => null,
    };

    /// <summary>
    /// Rebuilds the store dropdown: an "all stores" option with an empty id first, then WB and Ozon
    /// stores of the chosen marketplace, ordered by marketplace and then by name.
    /// </summary>
    private void RefreshStoreFilters()
    {
        var marketplace = MarketplaceFilter;
        var selectedId = SelectedStoreFilter?.StoreId ?? "";
        List<MarketplaceStoreFilterOption> options =
        [
            new MarketplaceStoreFilterOption("", "Все магазины"),
        ];
        options.AddRange(StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => !marketplace.HasValue || store.Marketplace == marketplace.Value)
            .OrderBy(store => store.Marketplace).ThenBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(store => new MarketplaceStoreFilterOption(store.Id, store.DisplayName)));
        // The collection is replaced only when the options differ, which avoids resetting the
        // dropdown on every call.
        if (!StoreFilters.SequenceEqual(options))
        {
            StoreFilters.Clear();
            foreach (var option in options) StoreFilters.Add(option);
        }
        // Keeps the previous selection when that store is still offered, otherwise falls back to
        // the first option. The backing field is set directly, so this does not trigger
        // ApplyCampaignFilter; the caller decides whether to filter.
        _selectedStoreFilter = StoreFilters.FirstOrDefault(option => option.StoreId == selectedId)
            ?? StoreFilters.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedStoreFilter));
    }

    public string CampaignFilterSummary { get => _campaignFilterSummary; private set => SetField(ref _campaignFilterSummary, value); }
    public string HistoryPeriodText { get => _historyPeriodText; private set => SetField(ref _historyPeriodText, value); }
    public bool IsAutomationBusy { get => _isAutomationBusy; private set => SetField(ref _isAutomationBusy, value); }
    public DateTimeOffset? AnalyticsDateFrom { get => _analyticsDateFrom; set => SetField(ref _analyticsDateFrom, value); }
    public DateTimeOffset? AnalyticsDateTo { get => _analyticsDateTo; set => SetField(ref _analyticsDateTo, value); }
    /// <summary>
    /// Busy changes also notify the load, catalog refresh, cancel and export flags. Loading is
    /// possible when a WB store is resolved or any Ozon store exists.
    /// </summary>
    public bool IsAnalyticsBusy { get => _isAnalyticsBusy; private set { if (SetField(ref _isAnalyticsBusy, value)) { OnPropertyChanged(nameof(CanLoadAnalytics)); OnPropertyChanged(nameof(CanRefreshCampaignCatalog)); OnPropertyChanged(nameof(CanCancelAnalytics)); OnPropertyChanged(nameof(CanExportAnalytics)); } } } public bool CanLoadAnalytics => !IsAnalyticsBusy && (!string.IsNullOrWhiteSpace(_automationStoreId) || HasOzonStores);
    private static bool HasOzonStores => StoreCatalogService.GetStores().Any(store => store.Marketplace == MarketplaceKind.Ozon);
    public bool CanCancelAnalytics => IsAnalyticsBusy;
    public string AnalyticsStatus { get => _analyticsStatus; private set => SetField(ref _analyticsStatus, value); }
    public string AnalyticsOrders { get => _analyticsOrders; private set => SetField(ref _analyticsOrders, value); }
    public string AnalyticsRevenue { get => _analyticsRevenue; private set => SetField(ref _analyticsRevenue, value); }
    public string AnalyticsSpend { get => _analyticsSpend; private set => SetField(ref _analyticsSpend, value); }
    public string AnalyticsProfit { get => _analyticsProfit; private set => SetField(ref _analyticsProfit, value); }
    public string AnalyticsRomi { get => _analyticsRomi; private set => SetField(ref _analyticsRomi, value); }
    public string AnalyticsDrr { get => _analyticsDrr; private set => SetField(ref _analyticsDrr, value); }
    public string AnalyticsViews { get => _analyticsViews; private set => SetField(ref _analyticsViews, value); }
    public string AnalyticsClicks { get => _analyticsClicks; private set => SetField(ref _analyticsClicks, value); }
    public string AnalyticsBaskets { get => _analyticsBaskets; private set => SetField(ref _analyticsBaskets, value); }
    public string AnalyticsCtr { get => _analyticsCtr; private set => SetField(ref _analyticsCtr, value); }
    public string AnalyticsCr { get => _analyticsCr; private set => SetField(ref _analyticsCr, value); }
    public string AnalyticsCpo { get => _analyticsCpo; private set => SetField(ref _analyticsCpo, value); }
    public string AnalyticsSummary { get => _analyticsSummary; private set => SetField(ref _analyticsSummary, value); }
    /// <summary>
    /// True when any stored setting of the current store has automation enabled.
    /// </summary>
    public bool HasEnabledAutomation => _automationSettings.Values.Any(x => x.Enabled);

    /// <summary>
    /// Prepares the screen on each visit. The token is reloaded every time, and the default period
    /// is reset on the first call or when the token changed.
    /// </summary>
    public async Task InitializeAsync()
    {
        await InitializeAutomationAsync();
        RefreshStoreFilters();
        var wasInitialized = _initialized;
        var oldToken = _token;
        _initialized = true;
        _token = _tokenVault.Load(_automationStoreId) ?? "";
        ConfigureHistoryPeriod(!wasInitialized || !string.Equals(oldToken, _token, StringComparison.Ordinal));
        OnPropertyChanged(nameof(CanLoadAnalytics));
        OnPropertyChanged(nameof(CanRefreshCampaignCatalog));
    }

    /// <summary>
    /// Runs once per instance: resolves the primary WB store and its token, then loads automation
    /// settings. Later calls return at once, even if the active store changed; LoadAnalyticsAsync
    /// handles store changes.
    /// </summary>
    public async Task InitializeAutomationAsync()
    {
        if (_automationInitialized)
            return;

        _automationInitialized = true;
        var store = AdvertisingStoreContextPolicy.ResolvePrimaryStore(
            StoreCatalogService.GetStores(), StoreCatalogService.GetActiveStore()?.Id, MarketplaceKind.Wildberries);
        _automationStoreId = store?.Id ?? "";
        _token = _automationStoreId.Length == 0 ? "" : _tokenVault.Load(_automationStoreId) ?? "";
        await ReloadAutomationSettingsAsync();
        OnPropertyChanged(nameof(CanLoadAnalytics));
        OnPropertyChanged(nameof(CanRefreshCampaignCatalog));
    }

    /// <summary>
    /// When several stored settings share a campaign id, the last one read wins. With no WB store
    /// the map stays empty.
    /// </summary>
    private async Task ReloadAutomationSettingsAsync()
    {
        _automationSettings.Clear();
        if (_automationStoreId.Length == 0)
            return;

        var settings = await _automationStore.GetForStoreAsync(_automationStoreId);
        foreach (var setting in settings.GroupBy(x => x.CampaignId).Select(x => x.Last()))
            _automationSettings[setting.CampaignId] = setting;
    }
    /// <summary>
    /// Both Ozon lists are cleared first, so a missing Ozon service or a period with no stored data
    /// leaves no stale Ozon rows. Stores with no stored data are skipped.
    /// </summary>
    private async Task LoadOzonCampaignsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        _ozonCampaigns.Clear();
        _ozonKeywordDailyStatistics.Clear();
        if (_ozonAdvertisingStore is null) return;
        foreach (var store in StoreCatalogService.GetStores().Where(store => store.Marketplace == MarketplaceKind.Ozon))
        {
            var source = await _ozonAdvertisingStore.ReadAsync(store, from, to, cancellationToken);
            if (source is null) continue;
            _ozonKeywordDailyStatistics.AddRange(source.QueryDays.Select(row => row with
            {
                Statistic = row.Statistic with { StoreId = store.Id, MarketplaceShortName = "Ozon" },
            }));
            _ozonCampaigns.AddRange(OzonCampaignProfitMapper.Map(
                source.Campaigns, source.Products, from, to, store.Id, store.DisplayName,
                source.CampaignDays, source.Coverage, source.TotalsCoverage,
                source.QueryDays, source.Economics, source.Catalog));
        }
    }

    /// <summary>
    /// Full reload for the selected period. It resolves the WB store again, because the active
    /// store may have changed since initialisation, and reloads the token when it did.
    /// </summary>
    public async Task LoadAnalyticsAsync()
    {
        var stores = StoreCatalogService.GetStores();
        var selectedStoreId = AdvertisingStoreContextPolicy.ResolvePrimaryStore(
            stores, StoreCatalogService.GetActiveStore()?.Id, MarketplaceKind.Wildberries)?.Id ?? "";
        if (!string.Equals(_automationStoreId, selectedStoreId, StringComparison.Ordinal))
        {
            _automationStoreId = selectedStoreId;
            _token = selectedStoreId.Length == 0 ? "" : _tokenVault.Load(selectedStoreId) ?? "";
            OnPropertyChanged(nameof(CanLoadAnalytics));
            OnPropertyChanged(nameof(CanRefreshCampaignCatalog));
        }
        // Returns silently when neither a WB store nor an Ozon store is available.
        if (!CanLoadAnalytics) return;

        try
        {
            await ReloadAutomationSettingsAsync();
            // Cleared before the work and set only at the end, so any exception or cancellation
            // leaves it false.
            _lastAnalyticsSucceeded = false;
            // Period validation and the missing-store check throw inside the try, so their
            // messages end up in the status text.
            var (from, to) = ValidateAnalyticsPeriod();
            var store = _automationStoreId.Length == 0
                ? null
                : stores.FirstOrDefault(candidate => string.Equals(candidate.Id, _automationStoreId, StringComparison.Ordinal));
            if (store is null && _automationStoreId.Length > 0)
                throw new InvalidOperationException("Выбранный магазин не найден.");
            IsAnalyticsBusy = true;
            _analyticsCancellation = new CancellationTokenSource();
            var cancellationToken = _analyticsCancellation.Token;
            AnalyticsStatus = "Обновляется список рекламных кампаний…";
            // Archive and balances are read before rows are built, because filtering and balance
            // cells depend on them.
            await ReloadCampaignArchiveAsync(cancellationToken);
            await ReloadCampaignBalancesAsync(cancellationToken);
            await LoadOzonCampaignsAsync(from, to, cancellationToken);

            WbAdvertisingDatabaseSnapshot? snapshot = store is null ? null
                : await _databaseService.ReadAsync(store, from, to, cancellationToken);
            // Without a WB snapshot only Ozon rows are shown. The status then distinguishes
            // Ozon-only data, Ozon shown but WB missing, and no data at all.
            if (snapshot is null)
            {
                ShowOzonOnlyCampaigns();
                AnalyticsStatus = _ozonCampaigns.Count > 0
                    ? store is null ? "Данные загружены из SQLite. API обновляет базу по расписанию."
                        : "Показаны кампании Ozon: снимка WB за выбранный период в SQLite пока нет."
                    : "В SQLite пока нет рекламного снимка за выбранный период. Фоновая синхронизация загрузит данные по расписанию.";
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();

            _latestCampaigns = snapshot.Campaigns;
            // Shows campaign names with placeholder metrics at once; the comparison read awaited
            // below may take a while, and the table is not empty meanwhile.
            ShowCampaignLoadingSnapshot(snapshot.Campaigns);
            _keywordStatistics.Clear();
            foreach (var item in snapshot.KeywordStatisticsByCampaign)
                _keywordStatistics[item.Key] = item.Value;
            _keywordDailyStatistics = snapshot.KeywordDailyStatistics;
            _currentProductProfitability = snapshot.Profitability;
            _latestSnapshot = snapshot;
            var report = _advertisingCalculator.Calculate(snapshot.Campaigns, snapshot.Statistics, snapshot.Expenses,
                snapshot.Profitability, BuildCalculationOptions(snapshot));
            _rawAdvertisingReport = report;
            // The comparison period is loaded only when a WB store exists and a range was resolved
            // from the comparison settings.
            _comparisonRange = ResolveAdvertisingComparison(snapshot.From, snapshot.To);
            _comparisonPeriodReport = store is not null && _comparisonRange is not null
                ? await LoadComparisonPeriodReportAsync(store, _comparisonRange.Value, cancellationToken)
                : null;
            ApplyAnalytics(
                AdvertisingAttributionPolicy.Apply(report, AdvertisingAttributionMode.All), snapshot.From, snapshot.To);
            var refreshedText = snapshot.RefreshedAt is { } refreshed
                ? $" Обновлено: {refreshed.ToLocalTime():dd.MM.yyyy HH:mm}."
                : "";
            // The status covers three cases: no statistics for the period, data covering the
            // requested period, and data for only part of it (with the dates actually shown).
            // Keyword notes are appended after that.
            AnalyticsStatus = !snapshot.HasStatisticsForPeriod
                ? "Кампании показаны. За выбранный период накопленной статистики пока нет." + refreshedText
                : snapshot.CoversRequestedPeriod
                    ? "Данные загружены из SQLite. API обновляет базу по расписанию." + refreshedText
                    : $"Показана доступная часть данных из SQLite: {snapshot.From:dd.MM.yyyy}–{snapshot.To:dd.MM.yyyy}." + refreshedText;
            if (!string.IsNullOrWhiteSpace(snapshot.KeywordError))
                AnalyticsStatus += " Поисковые фразы не обновлены: " + snapshot.KeywordError;
            else if (snapshot.KeywordPeriodWasLimited)
                AnalyticsStatus += " Поисковые фразы хранятся за последние 30 дней снимка.";
            _lastAnalyticsSucceeded = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and errors both turn loading placeholders into dashes; figures already
            // calculated stay as they are.
            MarkCampaignMetricsUnavailable();
            AnalyticsStatus = "Расчёт рекламы отменён.";
        }
        catch (Exception exception)
        {
            MarkCampaignMetricsUnavailable();
            AnalyticsStatus = "Ошибка: " + exception.Message;
        }
        finally
        {
            // The token source is disposed and dropped in every outcome, so CancelAnalytics
            // afterwards does nothing.
            _analyticsCancellation?.Dispose();
            _analyticsCancellation = null;
            IsAnalyticsBusy = false;
        }
    }

    /// <summary>
    /// Loads and calculates the comparison period. It returns null when that period is not fully
    /// stored or when any error other than cancellation occurs, so a bad comparison never fails the
    /// main load.
    /// </summary>
    private async Task<AdvertisingProfitabilityReport?> LoadComparisonPeriodReportAsync(
        StoreProfile store,
        PeriodComparisonRange range,
        CancellationToken cancellationToken)
    {
        try
        {
            var snapshot = await _databaseService.ReadAsync(store, range.From, range.To, cancellationToken);
            if (snapshot is null || !snapshot.CoversRequestedPeriod)
                return null;
            return _advertisingCalculator.Calculate(
                snapshot.Campaigns, snapshot.Statistics, snapshot.Expenses, snapshot.Profitability,
                BuildCalculationOptions(snapshot));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so the main load stops as a whole instead of continuing
            // without a comparison.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Custom comparison dates are reduced to dates without time before the policy picks the range.
    /// </summary>
    private PeriodComparisonRange? ResolveAdvertisingComparison(DateOnly currentFrom, DateOnly currentTo)
    {
        return PeriodComparisonPolicy.Resolve(
            AdvertisingComparisonMode,
            currentFrom,
            currentTo,
            AdvertisingComparisonDateFrom is { } from ? DateOnly.FromDateTime(from.Date) : null,
            AdvertisingComparisonDateTo is { } to ? DateOnly.FromDateTime(to.Date) : null);
    }

/// <summary>
/// Reloads after a background refresh only when it is for the current WB store and no load is
/// running.
/// </summary>
public Task ApplyAutomaticSnapshotAsync(WbApiRefreshSnapshot snapshot)
    {
        return IsAnalyticsBusy || !string.Equals(snapshot.StoreId, _automationStoreId, StringComparison.Ordinal)
            ? Task.CompletedTask
            : LoadAnalyticsAsync();
    }

    /// <summary>
    /// Campaign ids of 0 or below are ignored. Enabling clears the last-check time and the error;
    /// disabling stamps the current time. The setting is saved, and the rows are refreshed
    /// afterwards.
    /// </summary>
    public async Task SetCampaignAutomationAsync(PromotionCampaignProfitRow row, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.CampaignId <= 0) return;
        await InitializeAutomationAsync();
        var setting = GetAutomationSetting(row.CampaignId) with
        {
            StoreId = _automationStoreId,
            Enabled = enabled,
            LastError = "",
            LastAction = enabled ? "Автоматизация включена. Частота задана в настройках биддера." : "Автоматизация выключена пользователем.",
            LastCheckedAt = enabled ? null : DateTimeOffset.Now,
        };
        _automationSettings[row.CampaignId] = setting;
        await SaveAutomationSettingAsync(row.CampaignId);
        RefreshAutomationRows();
    }
    /// <summary>
    /// Campaigns without a stored setting read as disabled, from the default setting.
    /// </summary>
    public bool IsCampaignAutomationEnabled(long campaignId) => GetAutomationSetting(campaignId).Enabled;

    /// <summary>
    /// Builds a preview of minus phrases from the row's editor patterns without sending anything.
    /// The patterns are saved first, so the preview and the stored setting agree.
    /// </summary>
    public async Task CalculateKeywordCleanupAsync(PromotionCampaignProfitRow sourceRow)
    {
        ArgumentNullException.ThrowIfNull(sourceRow);
        if (IsAutomationBusy || IsAnalyticsBusy) return;
        try
        {
            IsAutomationBusy = true;
            await InitializeAutomationAsync();
            var plan = CreateMinusPhrasePlan(sourceRow);
            PersistMinusPhrasePatterns(sourceRow);
            await SaveAutomationSettingAsync(sourceRow.CampaignId);
            _keywordCleanupPlans[sourceRow.CampaignId] = plan;
            RefreshAutomationRows();
            AnalyticsStatus = "Превью минус-фраз обновлено. До подтверждения ничего не исключено.";
        }
        catch (Exception exception) { AnalyticsStatus = "Ошибка проверки ключевых фраз: " + exception.Message; }
        finally { IsAutomationBusy = false; }
    }

    /// <summary>
    /// Sends the minus phrases to the marketplace. The plan is built before the busy flag, so a
    /// plan with nothing to apply throws to the caller, and so do API failures, since there is no
    /// catch.
    /// </summary>
    public async Task ApplyKeywordCleanupAsync(PromotionCampaignProfitRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (IsAutomationBusy) return;
        var plan = CreateMinusPhrasePlan(row);
        if (!plan.CanApply) throw new InvalidOperationException("Нет кластеров, содержащих минус-слова.");
        try
        {
            IsAutomationBusy = true;
            await InitializeAutomationAsync();
            PersistMinusPhrasePatterns(row);
            await SaveAutomationSettingAsync(row.CampaignId);
            // One API call per product; a one-second pause separates calls but is skipped after
            // the last. For example, phrases on three products make three calls with two pauses.
            var groups = plan.Recommendations.GroupBy(item => item.NmId).ToArray();
            for (var index = 0; index < groups.Length; index++)
            {
                var group = groups[index];
                await _apiClient.SetPromotionMinusQueriesAsync(_token, row.CampaignId, group.Key,
                    group.Select(item => item.Query).ToArray(), CancellationToken.None);
                if (index + 1 < groups.Length) await Task.Delay(TimeSpan.FromSeconds(1));
            }
            // The applied plan is kept with its count in the summary and an empty recommendation
            // list, so the row no longer offers the sent phrases.
            _keywordCleanupPlans[row.CampaignId] = plan with
            {
                Summary = $"Исключено фраз после подтверждения: {plan.Recommendations.Count:N0}.",
                CalculatedAt = DateTimeOffset.Now,
                Recommendations = Array.Empty<PromotionKeywordCleanupRecommendation>(),
            };
            RefreshAutomationRows();
            AnalyticsStatus = $"Минус-фразы кампании {row.CampaignId} отправлены в Wildberries.";
        }
        finally { IsAutomationBusy = false; }
    }

    /// <summary>
    /// Saves the WB campaign settings with the store's token, then takes the saved campaign into the
    /// editor and the table.
    /// </summary>
    public async Task SaveCampaignSettingsAsync(WbCampaignSettingsEditor editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        if (!editor.CanSave) return;
        // Commit runs before ApplyCampaignSettingsUpdate, which reads the saved campaign from the
        // editor.
        editor.Commit(await SendCampaignSettingsAsync(_apiClient, _token, editor, CancellationToken.None));
        ApplyCampaignSettingsUpdate(editor);
        AnalyticsStatus = $"Настройки кампании {editor.Campaign.Id} сохранены в Wildberries.";
    }

    /// <summary>
    /// Sends only what differs from the campaign: the name, the editable placements, the products
    /// added and removed. Returns the campaign as saved; removed products leave its product bids too,
    /// or the editor would list them again.
    /// </summary>
    public static async Task<PromotionCampaign> SendCampaignSettingsAsync(
        WbApiClient apiClient, string token, WbCampaignSettingsEditor editor, CancellationToken cancellationToken)
    {
        var campaign = editor.Campaign;
        var name = editor.CampaignName.Trim();
        // Names compare trimmed, so a change in surrounding spaces alone does not trigger a
        // rename.
        if (name != campaign.Name.Trim())
            await apiClient.RenamePromotionCampaignAsync(token, campaign.Id, name, cancellationToken);
        // Placements are sent only when the editor allows editing them and at least one differs
        // from its original value.
        var placementsChanged = editor.CanEditPlacements
            && (editor.SearchPlacement != editor.OriginalSearchPlacement
                || editor.RecommendationsPlacement != editor.OriginalRecommendationsPlacement);
        if (placementsChanged)
            await apiClient.UpdatePromotionPlacementsAsync(token,
                [new PromotionCampaignPlacementUpdate { CampaignId = campaign.Id, Search = editor.SearchPlacement, Recommendations = editor.RecommendationsPlacement }],
                cancellationToken);
        var products = editor.BuildProductUpdate();
        // The product call is skipped when nothing is added or removed.
        if (products.AddNmIds.Count > 0 || products.DeleteNmIds.Count > 0)
            await apiClient.UpdatePromotionProductsAsync(token, products, cancellationToken);
        var current = editor.CurrentNmIds;
        // The returned campaign keeps old placement values when they were not sent, and uses the
        // editor's current product list.
        return campaign with
        {
            Name = name,
            SearchPlacementEnabled = placementsChanged ? editor.SearchPlacement : campaign.SearchPlacementEnabled,
            RecommendationsPlacementEnabled = placementsChanged ? editor.RecommendationsPlacement : campaign.RecommendationsPlacementEnabled,
            NmIds = current,
            ProductBids = campaign.ProductBids.Where(bid => current.Contains(bid.NmId)).ToArray(),
        };
    }

    /// <summary>
    /// The campaign's budget for the settings dialog; a failure is shown as the budget status.
    /// </summary>
    public async Task LoadCampaignBudgetAsync(WbCampaignSettingsEditor editor)
    {
        try
        {
            editor.ApplyBudget(await _apiClient.GetPromotionCampaignBudgetAsync(_token, editor.Campaign.Id, CancellationToken.None));
        }
        catch (Exception exception)
        {
            editor.SetBudgetStatus("Бюджет кампании не загружен: " + exception.Message);
        }
    }

    /// <summary>
    /// Shows at most 10 phrases, then a count of the rest. For example, 14 recommendations give 10
    /// lines and a note about 4 more.
    /// </summary>
    public string GetKeywordCleanupConfirmationText(PromotionCampaignProfitRow row)
    {
        var plan = CreateMinusPhrasePlan(row);
        if (!plan.CanApply) return "Нет кластеров, содержащих минус-слова.";
        var visible = plan.Recommendations.Take(10).Select(item => $"«{item.Query}» · {item.ProductText} · {item.MetricsText}").ToArray();
        var hidden = plan.Recommendations.Count - visible.Length;
        return string.Join("\n", visible) + (hidden > 0 ? $"\n…и ещё {hidden:N0}" : "")
            + "\n\nФразы будут добавлены в исключения Wildberries.";
    }

    /// <summary>
    /// Runs one automation pass for the current WB store, optionally for a single campaign, then
    /// reloads settings from storage so rows show what the pass recorded. With no store it returns;
    /// finally still clears the busy flag.
    /// </summary>
    public async Task RunAutomationCycleAsync(long? onlyCampaignId = null)
    {
        if (IsAutomationBusy || IsAnalyticsBusy) return;
        try
        {
            IsAutomationBusy = true;
            await InitializeAutomationAsync();
            if (_automationStoreId.Length == 0) return;
            var result = await _automationService.RunStoreNowAsync(_automationStoreId, onlyCampaignId);
            await ReloadAutomationSettingsAsync();
            RefreshAutomationRows();
            AnalyticsStatus = result.Status;
        }
        catch (Exception exception) { AnalyticsStatus = "Ошибка автоматизации: " + exception.Message; }
        finally { IsAutomationBusy = false; }
    }

    /// <summary>
    /// Matches keyword statistics against the row's minus and plus patterns. The summary asks for
    /// patterns when there are none, says nothing matched when no candidates exist, and otherwise
    /// gives the count.
    /// </summary>
    private static PromotionKeywordCleanupPlan CreateMinusPhrasePlan(PromotionCampaignProfitRow row)
    {
        var patterns = PromotionClusterAutomationPolicy.ParsePatterns(row.AutomationEditor.MinusPhrasePatternsText);
        var plusPatterns = PromotionClusterAutomationPolicy.ParsePatterns(row.AutomationEditor.PlusPhrasePatternsText);
        var candidates = PromotionKeywordCleanupEngine.FindCandidates(row, row.KeywordStatistics, patterns, plusPatterns);
        return new PromotionKeywordCleanupPlan
        {
            CampaignId = row.CampaignId,
            Summary = patterns.Count == 0
                ? "Укажите минус-слова, чтобы увидеть совпадения в кластерах."
                : candidates.Count == 0
                    ? "Нет кластеров, содержащих минус-слова."
                    : $"Совпадений с минус-словами: {candidates.Count:N0}.",
            CalculatedAt = DateTimeOffset.Now,
            Recommendations = candidates,
        };
    }

    /// <summary>
    /// Writes the patterns parsed from the row editor into the in-memory setting only; callers save
    /// it afterwards.
    /// </summary>
    private void PersistMinusPhrasePatterns(PromotionCampaignProfitRow row)
    {
        var setting = GetAutomationSetting(row.CampaignId);
        _automationSettings[row.CampaignId] = setting with
        {
            MinusPhrasePatterns = PromotionClusterAutomationPolicy.ParsePatterns(row.AutomationEditor.MinusPhrasePatternsText),
            PlusPhrasePatterns = PromotionClusterAutomationPolicy.ParsePatterns(row.AutomationEditor.PlusPhrasePatternsText),
            LastAction = "Минус-слова кампании обновлены.", LastCheckedAt = DateTimeOffset.Now,
        };
    }

    /// <summary>
    /// A campaign without a stored setting gets a fresh default for the current store; the default
    /// is not stored in the map.
    /// </summary>
    private PromotionAutomationSetting GetAutomationSetting(long campaignId) =>
        _automationSettings.TryGetValue(campaignId, out var setting)
            ? setting : new PromotionAutomationSetting { StoreId = _automationStoreId, CampaignId = campaignId };

    /// <summary>
    /// Saves whatever GetAutomationSetting returns, so a campaign with no entry stores the default
    /// setting.
    /// </summary>
    private Task SaveAutomationSettingAsync(long campaignId) =>
        _automationStore.UpsertAsync(_automationStoreId, GetAutomationSetting(campaignId));

    /// <summary>
    /// Reapplies automation state to every row, then refilters.
    /// </summary>
    private void RefreshAutomationRows()
    {
        if (_allCampaignAnalytics.Count == 0) return;
        for (var index = 0; index < _allCampaignAnalytics.Count; index++)
        {
            // Each row is copied with an empty with-expression before being changed, so the
            // previous row object is left as it was and the list gets a new instance.
            var row = _allCampaignAnalytics[index] with { };
            ApplyAutomationSetting(row);
            _allCampaignAnalytics[index] = row;
        }
        ApplyCampaignFilter();
    }

    /// <summary>
    /// Changes the given row in place. A stored error replaces the last action text. Cleanup plans
    /// and keyword statistics are copied only when present, otherwise the row keeps its own values.
    /// </summary>
    private void ApplyAutomationSetting(PromotionCampaignProfitRow row)
    {
        var setting = GetAutomationSetting(row.CampaignId);
        row.AutomationEnabled = setting.Enabled;
        row.AutomationLastAction = string.IsNullOrWhiteSpace(setting.LastError)
            ? setting.LastAction : "Ошибка: " + setting.LastError;
        row.AutomationLastCheckedAt = setting.LastCheckedAt;
        row.AutomationEditor = PromotionAutomationEditor.From(setting);
        if (_keywordCleanupPlans.TryGetValue(row.CampaignId, out var plan))
        {
            row.KeywordCleanupSummary = plan.Summary;
            row.KeywordCleanupCalculatedAt = plan.CalculatedAt;
            row.KeywordCleanupRecommendations = plan.Recommendations;
        }
        if (_keywordStatistics.TryGetValue(row.CampaignId, out var keywords))
            row.KeywordStatistics = keywords;
    }

    public void CancelAnalytics() => _analyticsCancellation?.Cancel();

    /// <summary>
    /// Resets every WB-derived state and the combined list, then refilters, so the table, summary
    /// and export flag reflect an empty state.
    /// </summary>
    private void ClearAdvertisingAnalytics()
    {
        _latestCampaigns = Array.Empty<PromotionCampaign>();
        _keywordStatistics.Clear();
        _keywordDailyStatistics = Array.Empty<PromotionKeywordDailyStatistic>();
        _currentProductProfitability = null;
        CurrentAdvertisingReport = null;
        _latestSnapshot = null;
        ClearDecisionMetrics();
        _allCampaignAnalytics.Clear();
        CampaignAnalytics.Clear();
        DailyAnalytics.Clear();
        PlatformAnalytics.Clear();
        ApplyCampaignFilter();
        OnPropertyChanged(nameof(CanExportAnalytics));
    }

    /// <summary>
    /// Replaces everything with only the Ozon rows. Their metrics are complete, so the state is set
    /// to Ready at once.
    /// </summary>
    private void ShowOzonOnlyCampaigns()
    {
        ClearAdvertisingAnalytics();
        if (_ozonCampaigns.Count == 0) return;
        _allCampaignAnalytics.AddRange(_ozonCampaigns);
        MarkCampaignMetricsReady();
        LoadAnalyticsColumns();
        ApplyCampaignFilter();
    }

    /// <summary>
    /// Requires both dates, start not after end. For an active WB store the period is clamped to
    /// the store's history depth, and a period entirely before that depth throws.
    /// </summary>
    private (DateOnly From, DateOnly To) ValidateAnalyticsPeriod()
    {
        if (AnalyticsDateFrom is null || AnalyticsDateTo is null)
            throw new InvalidOperationException("Укажите начало и конец периода.");
        var from = DateOnly.FromDateTime(AnalyticsDateFrom.Value.Date);
        var to = DateOnly.FromDateTime(AnalyticsDateTo.Value.Date);
        if (from > to)
            throw new InvalidOperationException("Дата начала не может быть позже даты окончания.");
        var store = StoreCatalogService.GetActiveStore();
        if (store is not null && store.Marketplace == MarketplaceKind.Wildberries
            && !MarketplaceHistoryPolicy.TryClamp(store, from, to, DateOnly.FromDateTime(DateTime.Today), out from, out to))
            throw new InvalidOperationException("Выбранный период раньше глубины истории, указанной при подключении магазина.");
        return (from, to);
    }

    /// <summary>
    /// Sets the default period to the last 14 days, starting no earlier than the store's earliest
    /// history date (365 days back when there is no active store). For example, with history
    /// starting 5 days ago the period starts then. It does nothing for the same store when dates
    /// are set, unless forced.
    /// </summary>
    private void ConfigureHistoryPeriod(bool force)
    {
        var store = StoreCatalogService.GetActiveStore();
        var storeId = store?.Id ?? "";
        if (!force && string.Equals(_historyStoreId, storeId, StringComparison.Ordinal)
            && AnalyticsDateFrom is not null && AnalyticsDateTo is not null)
            return;

        var today = DateOnly.FromDateTime(DateTime.Today);
        var earliest = store is null ? today.AddDays(-365) : MarketplaceHistoryPolicy.GetStoreEarliestDate(store, today);
        var to = today;
        var quickFrom = today.AddDays(-13);
        var from = quickFrom < earliest ? earliest : quickFrom;
        AnalyticsDateFrom = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue));
        AnalyticsDateTo = new DateTimeOffset(to.ToDateTime(TimeOnly.MinValue));
        _historyStoreId = storeId;
        HistoryPeriodText = $"Быстрый период: {from:dd.MM.yyyy}–{to:dd.MM.yyyy}. "
            + $"Доступная история магазина начинается {earliest:dd.MM.yyyy}; "
            + "для полного расчёта измените даты вручную.";
    }

    /// <summary>
    /// Publishes a calculated report: rows, daily bars, platforms, totals and status, then the
    /// table workspace and decision metrics. The combined list is rebuilt from the report plus the
    /// current Ozon rows.
    /// </summary>
    private void ApplyAnalytics(AdvertisingProfitabilityReport report, DateOnly from, DateOnly to)
    {
        CaptureInsightsSnapshot(report);
        _allCampaignAnalytics.Clear();
        var store = StoreCatalogService.GetStores()
            .FirstOrDefault(candidate => string.Equals(candidate.Id, _automationStoreId, StringComparison.Ordinal));
        foreach (var campaign in report.Campaigns)
        {
            // Automation state is applied to the report's row before the with-copy, so the copy
            // carries it together with the store id and name.
            ApplyAutomationSetting(campaign);
            _allCampaignAnalytics.Add(campaign with { StoreId = store?.Id ?? "", StoreName = store?.DisplayName ?? "" });
        }
        _allCampaignAnalytics.AddRange(_ozonCampaigns);
        MarkCampaignMetricsReady();
        ApplyCampaignFilter();

        DailyAnalytics.Clear();
        // Daily bars run from 12 to 100 for both metrics. For example, spend 100 against a maximum
        // of 400 gives 12 + 88 × 0.25 = 34; a zero maximum gives 12 for every day.
        var maxSpend = report.Days.Select(day => day.Spend).DefaultIfEmpty().Max();
        var maxOrders = report.Days.Select(day => day.Orders).DefaultIfEmpty().Max();
        foreach (var day in report.Days)
        {
            day.SpendBarHeight = maxSpend > 0 ? 12 + 88 * Convert.ToDouble(day.Spend / maxSpend) : 12;
            day.OrdersBarHeight = maxOrders > 0 ? 12 + 88d * day.Orders / maxOrders : 12;
            DailyAnalytics.Add(day);
        }

        PlatformAnalytics.Clear();
        foreach (var platform in report.Platforms) PlatformAnalytics.Add(platform);
        OnPropertyChanged(nameof(CanExportAnalytics));

        // Headline figures come from the report totals, which cover all campaigns of the report,
        // not only the filtered rows.
        var totals = report.Totals;
        AnalyticsOrders = totals.Orders.ToString("N0", CultureInfo.CurrentCulture);
        AnalyticsRevenue = Money(totals.Revenue);
        AnalyticsSpend = Money(totals.Spend);
        AnalyticsProfit = Money(totals.AdProfit);
        AnalyticsRomi = Percent(totals.Romi);
        AnalyticsDrr = Percent(totals.Drr);
        AnalyticsViews = totals.Views.ToString("N0", CultureInfo.CurrentCulture);
        AnalyticsClicks = totals.Clicks.ToString("N0", CultureInfo.CurrentCulture);
        AnalyticsBaskets = totals.Baskets.ToString("N0", CultureInfo.CurrentCulture);
        AnalyticsCtr = "CTR " + Percent(totals.Ctr);
        AnalyticsCr = "CR " + Percent(totals.Cr);
        AnalyticsCpo = "CPO " + Money(totals.Cpo);
        AnalyticsSummary = $"{report.Campaigns.Count:N0} кампаний · {from:dd.MM.yyyy}–{to:dd.MM.yyyy} · "
            + $"экономика известна для {totals.OrdersWithProfitData:N0} из {totals.Orders:N0} рекламных заказов";
        AnalyticsStatus = report.Campaigns.Count == 0
            ? "За выбранный период рекламных кампаний и расходов не найдено."
            : "Расчёт готов. Расход взят из истории затрат WB, прибыль товара — из расчёта по Excel.";
        // The workspace is built before the decision metrics; RefreshComparison then redraws it
        // again once previous-period values are known.
        InitializeAnalyticsWorkspace();
        ApplyDecisionMetrics(report, from, to);
    }

    /// <summary>
    /// Exports the filtered campaigns, their products, daily and platform data, keyword clusters
    /// and decision sheets into one workbook in the downloads folder. Errors go to the status text,
    /// and the exporting flag is reset in every case.
    /// </summary>
    public async Task ExportAnalyticsAsync()
    {
        if (!CanExportAnalytics)
        {
            AnalyticsStatus = "Сначала рассчитайте рекламную аналитику.";
            return;
        }
        try
        {
            IsExporting = true;
            // Only the rows currently in CampaignAnalytics are exported, so active filters narrow
            // the export.
            var campaigns = CampaignAnalytics.ToArray();
            // One product sheet row per product of each exported campaign; unavailable metrics
            // become dashes through ExportMetric.
            var productRows = campaigns.SelectMany(campaign => campaign.Products.Select(product => new object[]
            {
                campaign.CampaignId, campaign.CampaignName, product.NmId, product.DisplayName,
                ExportMetric(product.HasMetric(AdvertisingMetricAvailability.Traffic), product.Views),
                ExportMetric(product.HasMetric(AdvertisingMetricAvailability.Traffic), product.Clicks),
                ExportMetric(product.HasMetric(AdvertisingMetricAvailability.Baskets), product.Baskets),
                ExportMetric(product.HasMetric(AdvertisingMetricAvailability.Conversions), product.Orders),
                ExportMetric(product.HasMetric(AdvertisingMetricAvailability.Conversions), product.Revenue),
                ExportMetric(product.HasMetric(AdvertisingMetricAvailability.Spend), product.Spend),
                ExportMetric(product.AveragePriceBeforeSpp > 0, product.AveragePriceBeforeSpp),
                ExportMetric(product.AveragePriceAfterSpp > 0, product.AveragePriceAfterSpp),
                ExportMetric(product.AveragePriceBeforeSpp > 0, product.SppRate),
                ExportMetric(product.HasProfitData && product.Orders > 0, product.ExpectedProfitPerOrder),
                ExportMetric(product.HasProfitData, product.ProfitBeforeAds),
                ExportMetric(product.HasProfitData, product.AdProfit),
                product.NetProfitPerOrderText, product.NetProfitMarginText,
                product.CardClicksText, product.CardClickToBasketText, product.CardBasketsText, product.CardBasketToOrderText,
                product.CardOrdersText, product.CardRevenueText, product.CardBuyoutUnitsText, product.CardBuyoutRevenueText,
                product.CardBuyoutRateText, product.CtrText, product.CrText, product.CpoText, product.RomiText, product.DrrText,
                product.DrrBuyoutText, product.BreakEvenDrrText, product.MaxCpoText, product.TargetCpoText, product.MaxCpcText,
                product.Economics.Reliability.GradeText, product.StockText, product.StockCoverText,
                product.IsAssociatedConversion ? "Да" : "Нет",
            })).ToArray();

            // Derived ratios are exported only when their inputs exist and their divisor is
            // positive, for example CPC only when spend and traffic are available and clicks are
            // above 0.
            var sheets = new List<SupplyWorkbookService.WorkbookSheet>
            {
                new SupplyWorkbookService.WorkbookSheet("Кампании",
                    ["ID кампании", "Кампания", "Статус", "Оплата", "Ставка", "Показы", "Клики", "Корзины",
                        "Корзины товара РК", "Корзины ассоциированных", "Заказы", "Выручка", "Расход", "Чистая прибыль",
                        "Чистая прибыль на заказ", "Маржа после рекламы", "ROMI", "ДРР", "ДРР по выкупу", "ДРР безубытка",
                        "Потолок CPO", "Целевой CPO", "Запас расхода", "Надёжность данных", "Ставка", "CPM / ставка",
                        "CTR", "CPC", "CPM", "CR", "CPL", "CPO", "CPS", "Средняя позиция"],
                    campaigns.Select(row => new object[]
                    {
                        row.CampaignId, row.CampaignName, row.StatusText, row.PaymentType, row.BidType,
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Traffic), row.Views),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Traffic), row.Clicks),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Baskets), row.Baskets),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.BasketAttribution), row.DirectBaskets),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.BasketAttribution), row.AssociatedBaskets),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Conversions), row.Orders),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Conversions), row.Revenue),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Spend), row.Spend),
                        ExportMetric(row.HasProfitData, row.AdProfit),
                        row.NetProfitPerOrderText, row.NetProfitMarginText,
                        ExportMetric(row.HasProfitData && row.Spend > 0, row.Romi),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions)
                            && row.Revenue > 0, row.Drr),
                        row.DrrBuyoutText, row.BreakEvenDrrText, row.MaxCpoText, row.TargetCpoText, row.SpendHeadroomText,
                        row.ReliabilityText, row.AverageBidText, row.CpmToBidText,
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Traffic) && row.Views > 0, row.Ctr),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic)
                            && row.Clicks > 0, row.Cpc),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic)
                            && row.Views > 0, row.Cpm),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Conversions)
                            && row.Clicks > 0, row.Cr),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Baskets)
                            && row.Baskets > 0, row.Cpl),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions)
                            && row.Orders > 0, row.Cpo),
                        ExportMetric(row.HasBuyoutData
                            && row.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions)
                            && row.ForecastSales > 0, row.Cps),
                        ExportMetric(row.HasMetric(AdvertisingMetricAvailability.Traffic) && row.AveragePosition > 0, row.AveragePosition),
                    }).ToArray()),
                new SupplyWorkbookService.WorkbookSheet("Товары",
                    ["ID кампании", "Кампания", "nmID", "Товар", "Показы", "Клики", "Корзины", "Заказы", "Выручка", "Расход",
                        "Цена до СПП", "Цена после СПП", "СПП", "Прибыль на заказ", "Прибыль до рекламы", "Чистая прибыль",
                        "Чистая прибыль на заказ", "Маржа после рекламы", "Клики карточки", "CR1 карточки", "Корзины карточки",
                        "CR2 карточки", "Заказы карточки", "Выручка карточки", "Выкуплено, шт", "Выкуплено, ₽", "Выкуп карточки",
                        "CTR", "CR", "CPO", "ROMI", "ДРР", "ДРР по выкупу", "ДРР безубытка", "Потолок CPO", "Целевой CPO",
                        "Потолок CPC", "Надёжность данных", "Остаток", "Дней запаса", "Связанная конверсия"],
                    productRows),
                new SupplyWorkbookService.WorkbookSheet("Динамика по дням",
                    ["Дата", "Показы", "Клики", "Корзины", "Заказы", "Выручка", "Расход", "Прогноз прибыли после рекламы",
                        "CTR", "CR", "CPO", "ДРР"],
                    DailyAnalytics.Select(day => new object[]
                    {
                        day.Date,
                        ExportMetric(day.HasMetric(AdvertisingMetricAvailability.Traffic), day.Views),
                        ExportMetric(day.HasMetric(AdvertisingMetricAvailability.Traffic), day.Clicks),
                        ExportMetric(day.HasMetric(AdvertisingMetricAvailability.Baskets), day.Baskets),
                        ExportMetric(day.HasMetric(AdvertisingMetricAvailability.Conversions), day.Orders),
                        ExportMetric(day.HasMetric(AdvertisingMetricAvailability.Conversions), day.Revenue),
                        ExportMetric(day.HasMetric(AdvertisingMetricAvailability.Spend), day.Spend),
                        ExportMetric(day.HasProfitData, day.ForecastProfitAfterAds),
                        day.CtrText, day.CrText, day.CpoText, day.DrrText,
                    }).ToArray()),
                new SupplyWorkbookService.WorkbookSheet("Платформы",
                    ["Платформа", "Показы", "Клики", "Корзины", "Заказы", "Выручка", "Расход", "ДРР"],
                    PlatformAnalytics.Select(platform => new object[]
                    {
                        platform.PlatformName, platform.Views, platform.Clicks, platform.Baskets, platform.Orders,
                        platform.Revenue, platform.Spend, platform.DrrText,
                    }).ToArray()),
            };

            // Keyword flags are tested directly. CPM and CPO need both of their flags set, while
            // the single-metric columns need one.
            var keywordRows = campaigns.SelectMany(campaign => campaign.KeywordStatistics.Select(keyword => new object[]
            {
                campaign.CampaignId, campaign.CampaignName, keyword.NmId, keyword.Query,
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Traffic) != 0, keyword.Views),
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Traffic) != 0, keyword.Clicks),
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Baskets) != 0, keyword.Baskets),
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Conversions) != 0, keyword.Orders),
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Spend) != 0, keyword.Spend),
                ExportMetric(keyword.MarketplaceShortName == "WB" && keyword.AveragePosition > 0, keyword.AveragePosition),
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Traffic) != 0 && keyword.Views > 0, keyword.Ctr),
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Spend) != 0 && keyword.Clicks > 0, keyword.Cpc),
                ExportMetric((keyword.Metrics & (AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic))
                    == (AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic) && keyword.Views > 0, keyword.Cpm),
                ExportMetric((keyword.Metrics & AdvertisingMetricAvailability.Conversions) != 0 && keyword.Clicks > 0, keyword.Cr),
                ExportMetric((keyword.Metrics & (AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions))
                    == (AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && keyword.Orders > 0, keyword.Cpo),
            })).ToArray();
            // The cluster sheet is added only when at least one exported campaign has keyword
            // rows.
            if (keywordRows.Length != 0)
                sheets.Add(new SupplyWorkbookService.WorkbookSheet("Поисковые кластеры",
                    ["ID кампании", "Кампания", "nmID", "Кластер", "Показы", "Клики", "Корзины", "Заказы", "Расход",
                        "Средняя позиция", "CTR", "CPC", "CPM", "CR", "CPO"],
                    keywordRows));

            AppendDecisionSheets(sheets);
            var file = await _workbookService.SaveCustomToDownloadsAsync("SytaBex_реклама_WB", sheets, CancellationToken.None);
            AnalyticsStatus = "Выгрузка «" + file.Name + "» сохранена в папку «Загрузки».";
        }
        catch (Exception exception)
        {
            AnalyticsStatus = "Ошибка выгрузки: " + exception.Message;
        }
        finally
        {
            IsExporting = false;
        }
    }

    /// <summary>
    /// Looks only at campaigns of the last WB snapshot, so Ozon campaigns are never found here.
    /// </summary>
    public PromotionCampaign? FindCampaignForManagement(long campaignId)
        => _latestCampaigns.FirstOrDefault(campaign => campaign.Id == campaignId);

    /// <summary>
    /// Applies a status change made elsewhere. It is ignored for another store; otherwise it
    /// updates the snapshot list, an open editor for that campaign, and the first matching row,
    /// then refilters.
    /// </summary>
    public void ApplyCampaignStateUpdate(string storeId, PromotionCampaign campaign)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        if (!string.Equals(_automationStoreId, storeId, StringComparison.Ordinal)) return;
        _latestCampaigns = _latestCampaigns.Select(item => item.Id == campaign.Id ? campaign : item).ToArray();
        if (_openCampaignEditor?.Campaign.Id == campaign.Id) _openCampaignEditor.Commit(campaign);
        for (var index = 0; index < _allCampaignAnalytics.Count; index++)
        {
            if (_allCampaignAnalytics[index].CampaignId != campaign.Id || _allCampaignAnalytics[index].StoreId != storeId) continue;
            var row = _allCampaignAnalytics[index] with { Status = campaign.Status };
            ApplyAutomationSetting(row);
            _allCampaignAnalytics[index] = row;
            break;
        }
        ApplyCampaignFilter();
    }
    /// <summary>
    /// Saves the row editor's keyword rules into the setting. The error and last-check time are
    /// cleared, and the store and campaign ids are reset, so the stored record always matches the
    /// current store.
    /// </summary>
    public async Task SaveCampaignAdvancedRulesAsync(PromotionCampaignProfitRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        await InitializeAutomationAsync();
        var setting = GetAutomationSetting(row.CampaignId);
        var updated = row.AutomationEditor.ApplyTo(setting) with
        {
            StoreId = _automationStoreId,
            CampaignId = row.CampaignId,
            LastError = "",
            LastAction = "Настройки ключевых слов сохранены.",
            LastCheckedAt = null,
        };
        _automationSettings[row.CampaignId] = updated;
        await SaveAutomationSettingAsync(row.CampaignId);
        RefreshAutomationRows();
    }

    /// <summary>
    /// Opens the settings editor for a WB campaign that is both in the last snapshot and in the
    /// rows. It returns null for any other campaign or any status other than 9 or 11.
    /// </summary>
    public WbCampaignSettingsEditor? OpenCampaignEditor(long campaignId)
    {
        var campaign = _latestCampaigns.FirstOrDefault(item => item.Id == campaignId);
        var row = _allCampaignAnalytics.FirstOrDefault(item => item.CampaignId == campaignId);
        if (campaign is null || row is null || campaign.Status is not (9 or 11)) return null;
        // The products to add are the WB store's cached catalog, as the bulk panel lists them.
        var catalog = new List<WbCampaignProductOption>();
        // Only product ids that parse as plain non-negative integers and are above zero are
        // offered; any other catalog entry is skipped.
        foreach (var product in _catalogService.GetCached(_automationStoreId))
            if (long.TryParse(product.ProductId, NumberStyles.None, CultureInfo.InvariantCulture, out var nmId) && nmId > 0)
                catalog.Add(new WbCampaignProductOption(nmId, product.Name));
        _openCampaignEditor = new WbCampaignSettingsEditor(campaign, row, catalog);
        return _openCampaignEditor;
    }

    public void CloseCampaignEditor() => _openCampaignEditor = null;

    /// <summary>
    /// Puts the editor's saved campaign into the snapshot list and its recalculated row into the
    /// combined list, then refilters.
    /// </summary>
    public void ApplyCampaignSettingsUpdate(WbCampaignSettingsEditor editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        var campaignId = editor.Campaign.Id;
        _latestCampaigns = _latestCampaigns.Select(campaign =>
                campaign.Id == campaignId ? editor.Campaign : campaign)
            .ToArray();
        // FirstOrDefault on tuples gives index 0 when no row matches, so the guard below checks
        // that the row at that index really is this campaign.
        var rowIndex = _allCampaignAnalytics
            .Select((row, rowIndex) => (row, rowIndex))
            .FirstOrDefault(item => item.row.CampaignId == campaignId).rowIndex;
        if (rowIndex < 0 || rowIndex >= _allCampaignAnalytics.Count ||
            _allCampaignAnalytics[rowIndex].CampaignId != campaignId)
        {
            return;
        }

        var updatedRow = editor.BuildUpdatedMetrics();
        ApplyAutomationSetting(updatedRow);
        _allCampaignAnalytics[rowIndex] = updatedRow;
        editor.UpdateMetrics(updatedRow);
        ApplyCampaignFilter();
    }

    /// <summary>
    /// Pushes the latest metrics of the edited campaign into the open editor; a campaign no longer
    /// in the rows leaves the editor as it is.
    /// </summary>
    private void RefreshOpenCampaignEditor()
    {
        if (_openCampaignEditor is null) return;
        var row = _allCampaignAnalytics.FirstOrDefault(row => row.CampaignId == _openCampaignEditor.Campaign.Id);
        if (row is not null) _openCampaignEditor.UpdateMetrics(row);
    }

    /// <summary>
    /// Needs the sync coordinator, no refresh in progress, and the same conditions as loading
    /// analytics.
    /// </summary>
    public bool CanRefreshCampaignCatalog => _campaignCatalogSync is not null && !_isCampaignCatalogRefreshing && CanLoadAnalytics;

    /// <summary>
    /// Refreshes campaign lists through the API for all stores, and reloads analytics only when
    /// some store changed. The busy flag and its notification are restored in finally.
    /// </summary>
    public async Task RefreshCampaignCatalogAsync()
    {
        if (!CanRefreshCampaignCatalog) return;
        _isCampaignCatalogRefreshing = true;
        OnPropertyChanged(nameof(CanRefreshCampaignCatalog));
        AnalyticsStatus = "Обновляется список кампаний через API…";
        // Yields once so the UI can show the status and the disabled button before the sync
        // starts.
        await Task.Yield();
        try
        {
            var result = await _campaignCatalogSync!.RefreshAsync(StoreCatalogService.GetStores());
            if (result.UpdatedStores > 0) await LoadAnalyticsAsync();
            // An error status left by LoadAnalyticsAsync is kept instead of being overwritten by
            // the sync result.
            if (AnalyticsStatus.StartsWith("Ошибка:", StringComparison.Ordinal)) return;
            AnalyticsStatus = result.Errors.Count == 0
                ? "Список кампаний обновлён. Статистика обновляется по расписанию."
                : result.UpdatedStores > 0
                    ? "Список частично обновлён. " + string.Join("; ", result.Errors)
                    : "Не удалось обновить список. " + string.Join("; ", result.Errors);
        }
        finally
        {
            _isCampaignCatalogRefreshing = false;
            OnPropertyChanged(nameof(CanRefreshCampaignCatalog));
        }
    }

    /// <summary>
    /// Controls how WB metric cells are shown: Empty and Ready show values, Loading shows a
    /// placeholder, and Unavailable shows a dash.
    /// </summary>
    private enum CampaignMetricsState
    {
        Empty,
        Loading,
        Ready,
        Unavailable,
    }
}
