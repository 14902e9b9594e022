/*
 * Builds the dashboard's summary cards and runs the product analytics table and dashboard editing.
 * Summary helpers map metric keys to Russian labels, format values, add source notes to cards, and
 * flag unavailable values. The table members forward to ProductTable, and ObserveProductTable
 * re-raises its change notifications under this view model's property names. Changes to layout,
 * width, sort and widget filters are written into a copy of the active dashboard view and stored
 * with ReplaceActiveViewAsync or UpsertActiveView; table changes then rebuild the rows from
 * Products. An edit session begins with BeginDashboardEditing, which keeps backups that commit
 * discards and cancel restores.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Windows.ApplicationModel.DataTransfer;

namespace SelmeBex.ViewModels;

/// <summary>
/// Manages the multi-store dashboard and its product analytics table.
/// </summary>
public sealed partial class MarketplaceComparisonViewModel : DataTable.IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable,
    DataTable.IDataTableHost, DataTable.IDataTableRowPinHost
{
    /// <summary>
    /// Maps a summary metric key to its Russian column label. An unlisted key falls through to the
    /// key itself, so a new metric shows its raw key rather than failing.
    /// </summary>
    private static string SummaryColumnName(string key) => key switch
    {
        "period" => "Неделя / месяц",
        "price_before_spp" => "Цена до СПП",
        "average_sale_price" => "Средн. цена продажи",
        "realization" => "Сумма реализации",
        "total_sales" => "Всего продаж",
        "payout" => "К перечислению",
        "returns" => "Возвраты",
        "operating_expenses" => "Всего внешних расходов",
        "other_deductions" => "Прочие удержания",
        "cost" => "Себестоимость продаж",
        "penalties" => "Штрафы",
        "orders_units" => "Заказы, шт.",
        "orders_amount" => "Заказы, ₽",
        "fact_commission" => "Комиссия",
        "own_stock" => "FBS остатки",
        "own_capitalization" => "Капитализ. на моих складах",
        "average_capitalization" => "Капитализация запасов всего",
        "compensation" => "Компенсация",
        "average_logistics" => "Ср. стоимость логистики",
        "logistics" => "Стоимость логистики",
        "storage" => "Хранение",
        "refusals_returns" => "Отказы + возвраты",
        "sales" => "Продажи, шт.",
        "buyout_rate" => "Процент выкупа",
        "average_profit" => "Средняя прибыль на 1 шт.",
        "taxes" => "Налоги",
        "tax_base" => "Налоговая база",
        "profit" => "Прибыль",
        "profit_without_operating" => "Прибыль без опер. расх.",
        "roi" => "ROI",
        "margin" => "Маржинальность",
        "advertising" => "Расходы на рекламу",
        "drr_sales" => "ДРР по продажам, %",
        "drr_orders" => "ДРР по заказам, %",
        "advertising_bonus" => "Реклама с бонусов",
        "drr_bonus" => "ДРР бонусов",
        "advertising_total" => "Общие расходы на рекламу",
        "drr_total" => "Общая ДРР",
        "acceptance" => "Платная приёмка",
        "wb_reward" => "Итоговое вознаграждение WB",
        _ => key
    };
    /// <summary>
    /// Formats in the current culture with two decimals and a ruble sign; in en-US, 1234.5 becomes
    /// "1,234.50 ₽".
    /// </summary>
    private static string SummaryMoney(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// Rounds to whole units with the "шт." suffix, so 12.6 shows as 13.
    /// </summary>
    private static string SummaryPieces(decimal value) => value.ToString("N0", CultureInfo.CurrentCulture) + " шт.";
    /// <summary>
    /// The P format multiplies by 100, so a value must be a fraction: 0.256 shows as 25.6% in
    /// en-US.
    /// </summary>
    private static string SummaryPercent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    /// <summary>
    /// Yields a single operational sales card that compares current against previous. Its final
    /// flag is set when either period lacks operational sales data.
    /// </summary>
    private static MarketplaceKpiCard[] BuildSummarySourceCards(
        MarketplaceDashboardMetrics current,
        MarketplaceDashboardMetrics previous) =>
    [
        Card("operational_sales", "Продажи: оперативный обзор",
            MoneyPieces(current.OperationalSalesAmount, current.OperationalSalesUnits),
            current.OperationalSalesAmount, previous.OperationalSalesAmount, false, false, null, false,
            !current.HasOperationalSalesData || !previous.HasOperationalSalesData)
    ];

    /// <summary>
    /// Changes the card in place and returns that same instance. Keys with no note get an empty
    /// string and are left untouched.
    /// </summary>
    private static MarketplaceKpiCard ExplainSummarySource(MarketplaceKpiCard card, MarketplaceDashboardMetrics value)
    {
        var note = card.Key switch
        {
            "orders" => MarketplaceSummarySources.OrderNote(value),
            "operational_sales" => "Состоявшиеся продажи за вычетом возвратов. Для дат без оперативного источника — " +
                "финансовые продажи; для Ozon денежные продажи пока доступны только из начислений. Финансовую " +
                "прибыль этот показатель не изменяет.",
            "profit" or "margin" or "profit_without_operating" or "revenue" or "roi" =>
                "Подтверждённая часть по полученным финансовым начислениям. Новые отчёты уточнят результат. Оперативные продажи показаны отдельно.",
            _ => ""
        };
        if (note.Length > 0)
        {
            // A blank line separates the source note from the existing explanation.
            card.CalculationExplanation = card.CalculationExplanation + "\n\n" + note;
        }

        return card;
    }

    /// <summary>
    /// Shows order money from EffectiveOrderAmount or order units from Orders. A trailing " *"
    /// marks values taken from finance data.
    /// </summary>
    private static string SummaryOrderValue(MarketplaceDashboardMetrics value, bool amount) =>
        (amount ? SummaryMoney(value.EffectiveOrderAmount) : SummaryPieces(value.Orders))
        + (value.SummaryOrdersUseFinance ? " *" : "");

    /// <summary>
    /// Passes the card through unchanged when both periods have the value and no profit-family
    /// figure waits on finance. Otherwise it rebuilds the card with the last flag set.
    /// </summary>
    private static MarketplaceKpiCard ApplyDashboardAvailability(
        MarketplaceKpiCard card, MarketplaceDashboardMetrics current, MarketplaceDashboardMetrics previous)
    {
        bool currentMissing = MarketplaceDashboardValueAvailability.IsMissing(current, card.Key);
        // Only the profit, profit_without_operating, revenue, margin and roi keys count as
        // pending, and they do so when either period has pending finance. The "is" pattern binds
        // tighter than &&.
        bool pendingProfit = card.Key is "profit" or "profit_without_operating" or "revenue" or "margin" or "roi" &&
                             (MarketplaceSummarySources.HasPendingFinance(current) ||
                              MarketplaceSummarySources.HasPendingFinance(previous));
        if (!currentMissing && !pendingProfit && !MarketplaceDashboardValueAvailability.IsMissing(previous, card.Key))
        {
            return card;
        }

        // The value text is swapped for the missing-value text only when the current period is
        // missing. A gap only in the previous period keeps the current text but still sets the
        // flag.
        return Card(card.Key, card.Name,
            currentMissing ? MarketplaceDashboardValueAvailability.MissingText(current, card.Key) : card.ValueText,
            card.CurrentValue, card.PreviousValue, false, false, null, false, true);
    }

    /// <summary>Returns the built-in metric catalog for an empty dashboard editor page.</summary>
    public IReadOnlyList<DashboardMetricEditorRow> GetDefaultMetricEditorRows() =>
        DashboardMetricOptionsView
            .Select((option, order) => new DashboardMetricEditorRow
            {
                Key = option.Key,
                Name = option.Name,
                IsCustom = option.IsCustom,
                IsVisible = true,
                SizeIndex = 1,
                Order = order
            })
            .ToArray();

    /// <summary>
    /// These read-only properties expose the shared table's column collections, rows and widths so
    /// bindings can reach them. Width changes arrive through ObserveProductTable.
    /// </summary>
    public ObservableCollection<DataTableColumn> ProductTableHeaders => ProductTable.Columns;

    public ObservableCollection<DataTableColumn> ProductTableFrozenHeaders => ProductTable.FrozenColumns;

    public ObservableCollection<DataTableColumn> ProductTableMetricHeaders => ProductTable.ScrollingColumns;

    public BulkObservableCollection<DataTableRow> ProductTableRows => ProductTable.Rows;

    public double ProductTableWidth => ProductTable.TableWidth;

    public double ProductTableMetricsWidth => ProductTable.ScrollingWidth;

    public double ProductTableFrozenPaneWidth => ProductTable.FrozenPaneWidth;

    /// <summary>
    /// Each call attaches another handler, so it must run once per table. Running it twice would
    /// raise every notification twice.
    /// </summary>
    private void ObserveProductTable()
    {
        ProductTable.PropertyChanged += (_, args) =>
        {
            // Table property names that aren't listed here are ignored. Only widths, the empty
            // state and selection state are relayed.
            switch (args.PropertyName)
            {
                case nameof(ProductTable.TableWidth):
                    OnPropertyChanged(nameof(ProductTableWidth));
                    break;
                case nameof(ProductTable.ScrollingWidth):
                    OnPropertyChanged(nameof(ProductTableMetricsWidth));
                    break;
                case nameof(ProductTable.FrozenPaneWidth):
                    OnPropertyChanged(nameof(ProductTableFrozenPaneWidth));
                    break;
                case nameof(ProductTable.EmptyVisibility):
                    OnPropertyChanged(nameof(ProductAnalyticsEmptyVisibility));
                    break;
                case nameof(ProductTable.SelectionVisibility):
                    OnPropertyChanged(nameof(ProductAnalyticsSelectionVisibility));
                    break;
                case nameof(ProductTable.SelectionSummary):
                    OnPropertyChanged(nameof(ProductAnalyticsSelectionSummary));
                    break;
            }
        };
    }

    /// <summary>
    /// Writes go straight to the table, so the view's measured row width drives the table layout.
    /// </summary>
    public double ProductTableRowLayoutWidth
    {
        get => ProductTable.RowLayoutWidth;
        set => ProductTable.RowLayoutWidth = value;
    }

    /// <summary>
    /// The horizontal translate of the scrolling metric pane is the table's scroll offset itself.
    /// </summary>
    public double ProductTableMetricsTranslateX
    {
        get => ProductTable.ScrollOffset;
        set => ProductTable.ScrollOffset = value;
    }

    /// <summary>
    /// Passes the index range of realized rows on to the table.
    /// </summary>
    public void SetProductTableVisibleRows(int firstIndex, int lastIndex) =>
        ProductTable.SetVisibleRows(firstIndex, lastIndex);

    /// <summary>
    /// Both overloads hand the visible range, or a single row, to the table so it can fill in the
    /// scrolling metric cells.
    /// </summary>
    public void ApplyProductTableMetricsViewport(int firstIndex, int lastIndex) =>
        ProductTable.ApplyViewport(firstIndex, lastIndex);

    public void ApplyProductTableMetricsViewport(DataTableRow row) => ProductTable.ApplyViewport(row);

    /// <summary>
    /// Rebuilds only when the table has been marked dirty; otherwise the existing rows are kept.
    /// </summary>
    public void EnableProductAnalyticsTable()
    {
        _productAnalyticsTableEnabled = true;
        if (_productAnalyticsTableDirty)
        {
            RebuildProductAnalyticsTable(Products);
        }
    }

    public void DisableProductAnalyticsTable()
    {
        _productAnalyticsTableEnabled = false;
        // Turning the table off also releases its contents, so enabling it later may need a
        // rebuild.
        ReleaseProductAnalyticsTable();
    }

    public void BeginDashboardEditing()
    {
        // The ??= keeps the first snapshot when Begin is called again. Cancel therefore returns to
        // the state from the start of the session, not from the last call.
        _dashboardEditBackup ??= _dashboardCustomization;
        _dashboardInsightsEditBackup ??= _dashboardInsights;
        Status = "Режим редактирования: изменения можно сохранить или отменить целиком.";
    }

    public async Task CommitDashboardEditingAsync()
    {
        // Backups are dropped before saving, so a later cancel finds no session and does nothing.
        _dashboardEditBackup = null;
        _dashboardInsightsEditBackup = null;
        await _dashboardCustomizationService.SaveAsync(_dashboardCustomization);
        await _dashboardInsightsService.SaveAsync(_dashboardInsights);
        Status = "Компоновка главной сохранена.";
    }

    public async Task CancelDashboardEditingAsync()
    {
        // Without a backup there is no open session to undo.
        if (_dashboardEditBackup is null)
        {
            return;
        }

        // The restored customization passes through Normalize before use. The code after this
        // expects it to carry an ActiveViewId.
        _dashboardCustomization = DashboardCustomizationManager.Normalize(_dashboardEditBackup);
        // Insights are restored and saved only when their backup exists; otherwise the current
        // insights stay.
        if (_dashboardInsightsEditBackup is not null)
        {
            _dashboardInsights = _dashboardInsightsEditBackup;
            await _dashboardInsightsService.SaveAsync(_dashboardInsights);
        }
        _dashboardEditBackup = null;
        _dashboardInsightsEditBackup = null;
        await _dashboardCustomizationService.SaveAsync(_dashboardCustomization);
        // Available metrics and views are rebuilt before the active view is applied, so the view
        // resolves against the restored catalog.
        RebuildAvailableDashboardMetrics();
        RebuildDashboardViews(_dashboardCustomization.ActiveViewId);
        ApplyDashboardView(_dashboardCustomization.ActiveViewId!.Value);
        Status = "Изменения главной отменены.";
    }

    public DashboardWidgetFilter GetDashboardWidgetFilter(string sectionKey)
    {
        var current = ActiveDashboardView().WidgetFilters.FirstOrDefault(filter => filter.SectionKey == sectionKey);
        // A section with no stored filter gets a default whose only set field is SectionKey.
        return current ?? new DashboardWidgetFilter { SectionKey = sectionKey };
    }

    public async Task SaveDashboardWidgetFilterAsync(
        string sectionKey,
        bool useGlobalFilters,
        int marketplaceFilterIndex,
        string storeId,
        string productSearch)
    {
        var view = ActiveDashboardView();
        // Normalizes the input: an index of 5 becomes 2 and -1 becomes 0, a null store becomes "",
        // and the search text is trimmed.
        var filter = new DashboardWidgetFilter
        {
            SectionKey = sectionKey,
            UseGlobalFilters = useGlobalFilters,
            MarketplaceFilterIndex = Math.Clamp(marketplaceFilterIndex, 0, 2),
            StoreId = storeId ?? "",
            ProductSearch = productSearch?.Trim() ?? ""
        };
        // Removes any filter for the same section and appends the new one at the end. This keeps
        // one filter per section instead of piling up duplicates.
        var filters = view.WidgetFilters
            .Where(item => item.SectionKey != sectionKey)
            .Append(filter)
            .ToArray();
        await ReplaceActiveViewAsync(view with { WidgetFilters = filters });
        // Filters are applied again after the view is stored so the widget shows the new setting
        // at once.
        ApplyDashboardFilters();
    }

    /// <summary>
    /// Picks the marketplace that column definitions depend on. An explicit marketplace selection
    /// wins, then the selected store's marketplace; with neither, or with an unknown store, it
    /// returns null.
    /// </summary>
    private MarketplaceKind? ProductAnalyticsColumnMarketplace()
    {
        if (SelectedMarketplace() is { } marketplace)
        {
            return marketplace;
        }

        var storeId = SelectedStoreFilter?.StoreId;
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        return Stores.FirstOrDefault(store => store.Store.Id == storeId)?.Store.Marketplace;
    }

    /// <summary>Returns the complete workbook-column layout for the settings page.</summary>
    public IReadOnlyList<DataTableColumnEditorRow> GetProductAnalyticsColumnEditorRows()
    {
        // Definitions are resolved for this marketplace, so names and descriptions can vary per
        // marketplace.
        var marketplace = ProductAnalyticsColumnMarketplace();
        var definitions = ProductAnalyticsWorkbookColumns.TableColumns
            .ToDictionary(column => column.Key,
                column => ProductAnalyticsWorkbookColumns.FindForMarketplace(column.Key, marketplace),
                StringComparer.Ordinal);
        // Lists only selectable columns. Because false sorts before true, frozen columns come
        // first, each group in stored Order; a null IsFrozen counts as not frozen.
        return ActiveDashboardView().TableColumns
            .Where(column => ProductAnalyticsWorkbookColumns.SelectableKeys.Contains(column.Key))
            .OrderBy(column => column.IsFrozen != true)
            .ThenBy(column => column.Order)
            .Select(column => new DataTableColumnEditorRow
            {
                Key = column.Key,
                Name = definitions[column.Key].DisplayName,
                Description = definitions[column.Key].Description,
                IsVisible = column.IsVisible,
                IsFrozen = column.IsFrozen == true,
                Width = column.Width
            })
            .ToArray();
    }

    /// <summary>Persists the edited order, visibility, freeze state, and widths.</summary>
    public async Task SaveProductAnalyticsColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        // A row's position in the edited list becomes its new Order. Keys must be unique, or
        // ToDictionary throws.
        var editedRows = rows.Select((row, order) => (row, order))
            .ToDictionary(item => item.row.Key, item => item, StringComparer.Ordinal);
        var columns = ActiveDashboardView().TableColumns.Select(column =>
        {
            // Columns missing from the edited rows keep their stored settings and order.
            if (!editedRows.TryGetValue(column.Key, out var edited))
            {
                return column;
            }

            return column with
            {
                IsVisible = edited.row.IsVisible,
                IsFrozen = edited.row.IsFrozen,
                Width = ProductAnalyticsWorkbookColumns.ClampWidth(column.Key, edited.row.Width),
                Order = edited.order
            };
        }).ToArray();
        // The view is stored before the rebuild so the table reads the new layout.
        await ReplaceActiveViewAsync(ActiveDashboardView() with { TableColumns = columns });
        RebuildProductAnalyticsTable(Products);
    }

    /// <summary>Live-preview a picked width without writing the table settings.</summary>
    public void PreviewProductAnalyticsColumnWidth(string key, double width) =>
        ProductTable.PreviewColumnWidth(key, width);

    /// <summary>Persists manual resizing and rebuilds the table in one refresh.</summary>
    public async Task SaveProductAnalyticsColumnWidthAsync(string key, double width)
    {
        // The width is clamped per column before it is stored; only the column with the matching
        // key changes.
        var resizedWidth = ProductAnalyticsWorkbookColumns.ClampWidth(key, width);
        var view = ActiveDashboardView();
        var columns = view.TableColumns.Select(column => column.Key == key
            ? column with { Width = resizedWidth }
            : column).ToArray();
        await ReplaceActiveViewAsync(view with { TableColumns = columns });
        RebuildProductAnalyticsTable(Products);
    }

    /// <summary>Fits the target metric/column to visible content and durably saves its width.</summary>
    public Task AutoSizeProductAnalyticsColumnAsync(string key)
    {
        // A measured width of zero or less means nothing could be measured, so no width is saved.
        var measuredWidth = ProductTable.MeasureColumnWidth(key);
        return measuredWidth > 0
            ? SaveProductAnalyticsColumnWidthAsync(key, measuredWidth)
            : Task.CompletedTask;
    }

    /// <summary>Cycles the workbook metric sort: descending → ascending → table order.</summary>
    public Task ToggleProductAnalyticsTableSortAsync(string key)
    {
        // TableSortPolicy works out the current state from whether this key is already the sort
        // key and its direction, then steps to the next state.
        var view = ActiveDashboardView();
        var next = TableSortPolicy.Next(TableSortPolicy.Resolve(
            view.TableSortKey == key, view.TableSortDescending));
        // Descending sets this key with descending true and Ascending sets it with descending
        // false. None falls back to profit descending, since None is not Ascending.
        UpsertActiveView(view with
        {
            TableSortKey = next == TableSortState.None ? "profit" : key,
            TableSortDescending = next != TableSortState.Ascending
        });
        RebuildProductAnalyticsTable(Products);
        return Task.CompletedTask;
    }

    /// <summary>Sets an explicit, independent sorting rule using one metric key.</summary>
    public Task SetProductAnalyticsTableSortAsync(string key, bool descending)
    {
        // Keys with no workbook column are ignored and the view is left as it is.
        if (ProductAnalyticsWorkbookColumns.Find(key) is null)
        {
            return Task.CompletedTask;
        }
        UpsertActiveView(ActiveDashboardView() with { TableSortKey = key, TableSortDescending = descending });
        RebuildProductAnalyticsTable(Products);
        return Task.CompletedTask;
    }

    /// <summary>Restores the default ranking by profit, descending.</summary>
    public Task ResetProductAnalyticsTableSortAsync()
    {
        // Profit descending is also the state the toggle cycle returns to after ascending.
        UpsertActiveView(ActiveDashboardView() with { TableSortKey = "profit", TableSortDescending = true });
        RebuildProductAnalyticsTable(Products);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The drill-down of one KPI: the largest product values of the filtered current period.
    /// </summary>
    public IReadOnlyList<DashboardDrilldownRow> GetKpiDrilldown(string key) =>
        BuildDashboardDrilldownRows(key, DashboardMetricUnit(key));
}
