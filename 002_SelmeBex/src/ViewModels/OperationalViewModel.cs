/*
 * Loads per-store product reports for a date range and shows them as a table of cards, one per
 * product or one per brand, category or store group. Each card's header row carries turnover and
 * order summaries per period bucket, and its metric rows are built lazily and show every visible
 * metric per bucket with heatmap shading, threshold signals and comments. LoadAsync fills Items,
 * and RefreshOperationalMetricTable is the single rebuild path that nearly every setting, filter,
 * pin, hide or layout edit calls to regenerate columns, cards and rows. Expansion, pinned, hidden
 * and manually ordered products live in key sets that survive rebuilds; the last three, together
 * with column layout and the heatmap switch, are saved through the customisation service after the
 * UI has changed. Reloads triggered by analytics-store and cost events are posted to the captured
 * context, debounced, and deferred while a load runs, and a period change during a load cancels it
 * and starts a new one afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Controls;
using SelmeBex.Domain.Insights;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Operational;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Tables;
using SelmeBex.ViewModels.DataTable;
using SelmeBex.Services.Tables;

namespace SelmeBex.ViewModels;

/// <summary>
/// Serves as the host for the shared data-table control through several interfaces: column presets,
/// sorting and filters, row pinning, hiding, row settings and column groups. Sort requests are
/// accepted but do nothing, because row order comes from the order option, pins and the manual
/// order.
/// </summary>
public sealed class OperationalViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable,
    IDataTableHost, IDataTableRowPinHost, IDataTableRowHideHost, IDataTableRowSettingsHost, IDataTableColumnGroupHost
{
    /// <summary>
    /// Scope key under which column presets are stored, so this table's presets stay apart from
    /// those of other tables.
    /// </summary>
    private const string OperationalColumnPresetScope = "operational.metrics";
    /// <summary>
    /// Label of the first store-filter option; the current selection is compared with it by ordinal
    /// equality to detect that no store filter applies.
    /// </summary>
    private const string AllStoresFilter = "Все магазины";
    /// <summary>
    /// Key of the whole-period column that sits right after the frozen product column.
    /// </summary>
    private const string TotalColumnKey = "operational_total";
    /// <summary>
    /// Widths shared by the column definitions and by the cells built for them, so headers and
    /// bodies line up; summary buckets use the wider 104 and ordinary buckets 88.
    /// </summary>
    private const double TotalColumnWidth = 100;
    private const double BucketColumnWidth = 88;
    private const double SummaryColumnWidth = 104;
    string IDataTableColumnPresetHost.ColumnPresetScopeKey => OperationalColumnPresetScope;

    /// <summary>
    /// Without a layout service the preset list is empty, and saving completes without storing
    /// anything.
    /// </summary>
    Task<IReadOnlyList<TableColumnPreset>> IDataTableColumnPresetHost.LoadColumnPresetsAsync() => _columnPresetStore?.LoadPresetsAsync(OperationalColumnPresetScope)
        ?? Task.FromResult<IReadOnlyList<TableColumnPreset>>([]);

    Task IDataTableColumnPresetHost.SaveColumnPresetsAsync(IReadOnlyList<TableColumnPreset> presets) => _columnPresetStore?.SavePresetsAsync(OperationalColumnPresetScope, presets) ?? Task.CompletedTask;
    /// <summary>
    /// Builds one card per group when grouping by brand, category or store. Groups are formed
    /// case-insensitively on the trimmed, fallback-filled name and ordered by their summed order
    /// value, largest first, with the name breaking ties. As an iterator it runs only when
    /// RefreshOperationalMetricTable adds its output to _cards.
    /// </summary>
    private IEnumerable<OperationalCard> BuildGroupCards(OperationalProductRow[] products, IReadOnlyList<OperationalMetricDefinition> metrics, IReadOnlyList<OperationalPeriodBucket> buckets, int totalDays, double productColumnWidth)
    {
        foreach (var group in products
            .GroupBy(GroupName, StringComparer.CurrentCultureIgnoreCase)
            .OrderByDescending(group => group.Sum(product => product.OrderSum))
            .ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var groupProducts = group.ToArray();
            // The grouping index is part of the key, so a brand and a store with the same name do
            // not share expansion state in _expandedKeys.
            var groupKey = $"group:{_operationalGroupingIndex}:{group.Key}";
            // The header shows the product count and the group's marketplaces, and IsTotal styles
            // it as an aggregate. Unlike a product header it has no photo, signals or navigation
            // key.
            var outerHeader = new OperationalTableCell
            {
                Text = GroupCaption(groupProducts),
                ArticleText = $"{groupProducts.Length:N0} товаров",
                MarketplaceShortName = GroupMarketplace(groupProducts),
                Width = productColumnWidth,
                IsFrozen = true,
                TemplateKey = "operational_product",
                IsTotal = true
            };
            // Group headers are summary section headers that cannot be hidden or pinned. CanExpand
            // stays false; metric rows are shown through IsExpanded, which ApplyCardRows and
            // Card_PropertyChanged handle.
            var row = new DataTableRow(
                groupKey,
                BuildCardSummaryCells(outerHeader, groupProducts, buckets),
                44)
            {
                CanExpand = false,
                IsSummaryRow = true,
                IsSectionHeader = true,
                DrawsScrollingCells = true
            };
            outerHeader.AttachDetailsRow(row);
            // The factory captures the group's products, metrics and buckets as they are now. The
            // rows are built on first expansion and reflect this snapshot until the next rebuild
            // replaces the card.
            yield return new OperationalCard
            {
                Key = groupKey,
                Row = row,
                MetricFactory = () => BuildTotalMetricRows(
                    groupProducts, metrics, buckets, totalDays, productColumnWidth)
            };
        }
    }

    /// <summary>
    /// Maps the grouping index to a product field: 1 gives brand, 2 category, and any other value
    /// store. Blank values fall into a fallback group, and names are trimmed so "Acme " and "Acme"
    /// land together.
    /// </summary>
    private string GroupName(OperationalProductRow product) => _operationalGroupingIndex switch
    {
        1 => Named(product.BrandName, "Без бренда"),
        2 => Named(product.Category, "Без категории"),
        _ => Named(product.StoreName, "Без магазина")
    };

    /// <summary>
    /// Grouping ignores case, so one group may hold several spellings. The caption is the spelling
    /// used by the most products, with ordinal order breaking ties: three products spelled "Acme"
    /// and one "ACME" give "Acme".
    /// </summary>
    private string GroupCaption(IReadOnlyCollection<OperationalProductRow> products)
    {
        var spellings = products
            .Select(GroupName)
            .GroupBy(name => name, StringComparer.Ordinal)
            .OrderByDescending(spelling => spelling.Count())
            .ThenBy(spelling => spelling.Key, StringComparer.Ordinal);
        // GroupBy yields only groups with members, so First always finds a spelling here.
        return spellings.Select(spelling => spelling.Key).First();
    }

    private static string Named(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Collects the distinct marketplace names in the group, with Wildberries shown as its short
    /// alias. No name gives an empty string, one gives that name, and several are sorted and
    /// joined, for example "Ozon · WB".
    /// </summary>
    private static string GroupMarketplace(IReadOnlyCollection<OperationalProductRow> products)
    {
        string[] marketplaces = [.. products
            .Select(product => MarketplaceSearchName(product.MarketplaceText))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)];
        return marketplaces.Length switch
        {
            0 => "",
            1 => marketplaces[0],
            _ => string.Join(" · ", marketplaces)
        };
    }

    /// <summary>
    /// Builds the card for a single product when no grouping is selected. Pin state is read from
    /// _pinnedKeys by the marketplace-qualified key, while the row key adds a "product:" prefix to
    /// it.
    /// </summary>
    private OperationalCard BuildProductCard(OperationalProductRow product, IReadOnlyList<OperationalMetricDefinition> metrics, IReadOnlyList<OperationalPeriodBucket> buckets, int totalDays, double productColumnWidth, string photoUrl)
    {
        var rowKey = CardRowKey(product);
        // The header carries name, codes, marketplace alias, photo and the captions of the
        // product's current signals. Blank codes are dropped, so a product without a vendor code
        // shows only its id and no leading separator.
        var outerHeader = new OperationalTableCell
        {
            Text = product.DisplayName,
            ArticleText = string.Join(" · ", new[] { product.VendorCode, product.NmIdText }
                .Where(value => !string.IsNullOrWhiteSpace(value))),
            MarketplaceShortName = MarketplaceSearchName(product.MarketplaceText),
            PhotoUrl = photoUrl,
            Signals = [.. SignalsFor(product).Select(signal => signal.Caption)],
            Width = productColumnWidth,
            IsFrozen = true,
            NavigationRowKey = rowKey,
            TemplateKey = "operational_product"
        };
        // 44 is the row height used for every row this class builds.
        var row = new DataTableRow(
            rowKey,
            BuildCardSummaryCells(outerHeader, new[] { product }, buckets),
            44)
        {
            // Product headers can be hidden by the user, unlike group headers.
            CanExpand = false,
            CanHide = true,
            IsSectionHeader = true,
            IsPinned = _pinnedKeys.Contains(CardKey(product)),
            DrawsScrollingCells = true
        };
        outerHeader.AttachDetailsRow(row);
        // Metric rows come from the values captured in the factory and are built only when first
        // needed, see OperationalCard.
        return new OperationalCard
        {
            Key = rowKey,
            Row = row,
            MetricFactory = () => BuildProductMetricRows(
                product, metrics, buckets, totalDays, productColumnWidth)
        };
    }

    /// <summary>
    /// Produces the header row's cells: the header cell, a whole-period summary, then one summary
    /// per bucket. Periods is indexed by bucket position, so this relies on
    /// OperationalCardSummary.Build returning an entry for every bucket, in the same order.
    /// </summary>
    private IReadOnlyList<DataTableCell> BuildCardSummaryCells(
        OperationalTableCell header,
        IReadOnlyCollection<OperationalProductRow> products,
        IReadOnlyList<OperationalPeriodBucket> buckets)
    {
        var summary = OperationalCardSummary.Build(products, buckets);
        var cells = new List<DataTableCell>(buckets.Count + 2)
        {
            header,
            BuildSummaryCell(summary.Total, TotalColumnWidth, null)
        };
        for (var index = 0; index < buckets.Count; index++)
        {
            var bucket = buckets[index];
            cells.Add(BuildSummaryCell(
                summary.Periods[index],
                bucket.IsSummary ? SummaryColumnWidth : BucketColumnWidth,
                bucket));
        }
        return cells;
    }

    /// <summary>
    /// Renders one turnover-and-orders cell. A null summary means there were no daily data for that
    /// range and is shown as a dash with an explaining tooltip. The background prefers the
    /// incomplete-period brush, then the weekend brush; both stay null until ApplyHeatmapPalette
    /// has resolved theme brushes.
    /// </summary>
    private OperationalTableCell BuildSummaryCell(
        OperationalSalesSummary? summary,
        double width,
        OperationalPeriodBucket? bucket)
    {
        // Order counts always use Russian number formatting, whatever the current UI culture is.
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        var turnover = summary is null ? "—" : OperationalMoneyText.Format(summary.Turnover);
        var orders = "Заказы: " + (summary?.Orders.ToString("N0", culture) ?? "—");
        // Incompleteness is judged against today's local date. The total cell passes a null bucket
        // and is therefore never marked incomplete or weekend.
        var incomplete = bucket?.IsIncomplete(DateOnly.FromDateTime(DateTime.Now)) == true;
        return new OperationalTableCell
        {
            Text = turnover,
            OrdersText = orders,
            NumericValue = summary?.Turnover,
            ToolTip = summary is null
                ? "Нет данных по дням за этот период"
                : WithNote($"Оборот по заказам: {turnover}\n{orders}",
                    incomplete ? "Отрезок ещё не закончился: цифры неполные" : ""),
            Width = width,
            IsTotal = true,
            Background = incomplete
                ? _incompleteBrush
                : bucket?.IsWeekend == true
                    ? _weekendBrush
                    : null,
            TemplateKey = "operational_summary"
        };
    }

    /// <summary>
    /// Saves a comment for one product and period, then refreshes every row's comment text.
    /// OperationalCommentPolicy.Apply produces the new event list, which replaces the stored
    /// events. If loading or saving throws, the exception reaches the caller and the cached events
    /// and rows stay as they were.
    /// </summary>
    public async Task SavePeriodCommentAsync(string productKey, string productName,
        DateOnly periodFrom, string text)
    {
        var insights = await _insightsDataService.LoadAsync();
        var events = OperationalCommentPolicy.Apply(
            insights.Events, productKey, productName, periodFrom, text);
        await _insightsDataService.SaveAsync(insights with { Events = events });
        _events = events;
        // Comment text is cleared first because ApplyComments writes only rows that still have a
        // matching event; otherwise a row whose last comment was removed would keep its old text.
        foreach (var item in Items)
        {
            item.CommentSummary = "";
            item.CommentTooltip = "";
        }
        ApplyComments(Items, _events);
        // The rebuild regenerates the bucket cells, whose per-period comments are read from
        // _events.
        RefreshOperationalMetricTable();
    }
    /// <summary>
    /// The default range ends today and starts 13 days earlier, which is 14 days counting both
    /// ends.
    /// </summary>
    private DateTimeOffset? _dateFrom = DateTimeOffset.Now.Date.AddDays(-13);
    private DateTimeOffset? _dateTo = DateTimeOffset.Now.Date;
    private string _status = "Ещё не обновлялось";
    /// <summary>
    /// Normalising null yields the default customisation, used until InitializeAsync loads the
    /// stored one.
    /// </summary>
    private OperationalMetricCustomizationState _metricCustomization =
        OperationalMetricCustomizationService.Normalize(null);
    /// <summary>
    /// Products of the last successful load, kept in turnover order; search, filters, pins and
    /// grouping are applied on top of this list at each rebuild.
    /// </summary>
    public ObservableCollection<OperationalProductRow> Items { get; } = [];
    private string _operationalMetricSelectionSummary = "";
    /// <summary>
    /// Comment events cached from the insights store and read when rows and bucket cells are built.
    /// </summary>
    private IReadOnlyCollection<ProductEvent> _events = [];
    /// <summary>
    /// Signals per product, keyed by CardKey and recomputed on every rebuild by RefreshSignals.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<OperationalSignal>> _signals = new(
        StringComparer.Ordinal);
    private IReadOnlyList<TableColumnLayout> _tableColumns = OperationalTableColumns.Catalog.DefaultLayout();
    private string _operationalSearchText = "";
    /// <summary>
    /// Cards currently shown, in display order; each rebuild detaches and replaces them.
    /// </summary>
    private readonly List<OperationalCard> _cards = [];
    /// <summary>
    /// Expanded card keys, either "product:…" or "group:…", kept across rebuilds so an open card
    /// stays open when filters or settings change.
    /// </summary>
    private readonly HashSet<string> _expandedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Pinned, hidden and manually ordered products are keyed by CardKey and saved with the
    /// customisation state.
    /// </summary>
    private readonly HashSet<string> _pinnedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _hiddenKeys = new(StringComparer.Ordinal);
    private readonly List<string> _orderedKeys = [];
    private string _selectedStoreFilter = AllStoresFilter;
    /// <summary>
    /// Read by ColumnValues to supply the options of a text filter.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _columnValues = new(StringComparer.Ordinal);

    /// <summary>
    /// Single table model that every rebuild writes to; its column catalog also serves filter and
    /// editor lookups.
    /// </summary>
    public DataTableModel OperationalTable { get; } = new(OperationalTableColumns.Catalog);
    DataTableModel IDataTableHost.Table => OperationalTable;
    /// <summary>
    /// OperationalGroupingIndex treats 0 as per-product cards and 1, 2 and 3 as brand, category and
    /// store, in the order of the three options listed here.
    /// </summary>
    public IReadOnlyList<TableGroupingOption> OperationalGroupingOptions { get; } = TableGroupingOption.WithNone(
        new TableGroupingOption("brand", "По брендам"),
        new TableGroupingOption("category", "По категориям"),
        new TableGroupingOption("store", "По магазинам"));
    /// <summary>
    /// Positions match MarketplaceFilterIndex: 0 shows all products, while 1 and 2 keep only
    /// products whose marketplace text equals that name.
    /// </summary>
    public IReadOnlyList<string> MarketplaceFilters { get; } = ["Все маркетплейсы", "Wildberries", "Ozon"];
    /// <summary>
    /// Starts with only the all-stores entry; RefreshStoreFilters adds store names after each load.
    /// </summary>
    public ObservableCollection<string> StoreFilters { get; } = [AllStoresFilter];
    /// <summary>
    /// Positions map to daily, weekly and monthly buckets through OperationalPeriodIndex.
    /// </summary>
    public IReadOnlyList<TableGroupingOption> OperationalPeriodOptions { get; } =
    [
        new("day", "По дням"), new("week", "По неделям"), new("month", "По месяцам")
    ];
    /// <summary>
    /// Positions match OperationalOrderIndex: 0 keeps turnover order, 1 moves products with more
    /// signals up, and 2 also drops products without signals.
    /// </summary>
    public IReadOnlyList<TableGroupingOption> OperationalOrderOptions { get; } =
    [
        new("turnover", "По обороту"),
        new("signals_first", "Сначала проблемные"),
        new("signals_only", "Только проблемные")
    ];

    /// <summary>
    /// Only the report, customisation and insights services are required. Without the optional ones
    /// there are no photos, no automatic reloads on analytics or cost changes, or no column
    /// presets.
    /// </summary>
    public OperationalViewModel(
        OperationalDatabaseReportService databaseReportService,
        OperationalMetricCustomizationService metricCustomizationService,
        InsightsDataService insightsDataService,
        MarketplaceProductCatalogService? productCatalogService = null,
        MarketplaceAnalyticsStore? analyticsStore = null,
        UserPreferencesService? preferencesService = null,
        TableLayoutService? columnPresetStore = null)
    {
        _databaseReportService = databaseReportService;
        _metricCustomizationService = metricCustomizationService;
        _insightsDataService = insightsDataService;
        _columnPresetStore = columnPresetStore;
        _productCatalogService = productCatalogService;
        _analyticsStore = analyticsStore;
        _preferencesService = preferencesService;
        // The context current at construction is captured so that event handlers can post their
        // work back to it.
        _uiContext = SynchronizationContext.Current;
        // Synchronisation changes are coalesced over two seconds, while cost changes use a 300 ms
        // window whose first request runs at once. Both end in ReloadAfterSynchronization.
        _synchronizationReloadDebounce = new DebouncedAction(
            TimeSpan.FromSeconds(2), ReloadAfterSynchronization);
        _costsReloadDebounce = new DebouncedAction(
            TimeSpan.FromMilliseconds(300), ReloadAfterSynchronization, runFirstImmediately: true);
        // These subscriptions are removed again in Dispose.
        if (_analyticsStore is not null)
            _analyticsStore.Changed += AnalyticsStore_Changed;
        if (_preferencesService is not null)
            _preferencesService.CostsChanged += Preferences_CostsChanged;
    }
    public DateTimeOffset? DateFrom { get => _dateFrom; set => SetField(ref _dateFrom, value); }
    public DateTimeOffset? DateTo { get => _dateTo; set => SetField(ref _dateTo, value); }
    private bool _isBusy;
    private bool _hasLoaded;
    private bool _initialLoadStarted;
    private bool _disposed;
    private bool _reloadAfterPeriodChange;
    private readonly DebouncedAction _synchronizationReloadDebounce;
    private readonly DebouncedAction _costsReloadDebounce;
    private bool _reloadAfterSynchronization;
    private bool _isBackgroundReload;
    private readonly OperationalDatabaseReportService _databaseReportService;
    private readonly OperationalMetricCustomizationService _metricCustomizationService;
    private readonly InsightsDataService _insightsDataService;
    private readonly TableLayoutService? _columnPresetStore;
    private readonly MarketplaceProductCatalogService? _productCatalogService;
    private readonly MarketplaceAnalyticsStore? _analyticsStore;
    private readonly UserPreferencesService? _preferencesService;
    private readonly SynchronizationContext? _uiContext;
    private CancellationTokenSource? _cancellation;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // When the flag changes, the derived properties are announced too, so bindings on
            // CanLoad, CanCancel and IsRecalculating follow it.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanLoad));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(IsRecalculating));
            }
        }
    }
    /// <summary>
    /// The recalculation state is reported only for loads the user started, so background reloads
    /// leave the table usable.
    /// </summary>
    public bool IsRecalculating => IsBusy && !_isBackgroundReload;
    public bool CanLoad => !IsBusy;
    public bool CanCancel => IsBusy;
    public bool HasLoaded => _hasLoaded;
    public DateTimeOffset? LastCapturedAt { get; private set; }
    public string Status { get => _status; private set => SetField(ref _status, value); }

    /// <summary>
    /// Runs the first load once. The customisation is read before the store check, so column
    /// layout, pins and heatmap state apply even when no store exists yet. Only the active store is
    /// checked here, while LoadAsync reads all stores.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_hasLoaded)
            return;
        var store = StoreCatalogService.GetActiveStore();
        await InitializeOperationalMetricCustomizationAsync();

        if (store is null)
        {
            Status = "Сначала добавьте магазин в настройках.";
            return;
        }

        Status = "Обновляю…";
        await LoadAsync();
    }

    /// <summary>
    /// Re-reads comment events and applies them to the loaded rows without fetching reports again;
    /// with no rows it does nothing.
    /// </summary>
    public async Task RefreshCommentsAsync()
    {
        if (Items.Count == 0)
            return;
        var rows = Items.ToArray();
        foreach (var item in rows)
        {
            item.CommentSummary = "";
            item.CommentTooltip = "";
        }
        _events = (await _insightsDataService.LoadAsync()).Events;
        ApplyComments(rows, _events);
        RefreshOperationalMetricTable();
        // Items is cleared and refilled with the same rows in the same order, so views bound to
        // the collection re-read each row's comment text.
        Items.Clear();
        foreach (var item in rows)
            Items.Add(item);
    }

    /// <summary>
    /// Loads reports for every store over the selected period, merges their rows and rebuilds the
    /// table. A call while busy returns at once. Every failure, including an invalid period or no
    /// stores, ends as a status message and is not thrown. Passing false for userInitiated marks a
    /// background reload, which IsRecalculating does not show.
    /// </summary>
    public async Task LoadAsync(bool userInitiated = true)
    {
        if (IsBusy)
            return;
        try
        {
            // Validation runs inside the try, so an invalid period becomes a status text and the
            // finally block still checks pending reloads.
            var (from, to) = ValidatePeriod();
            var stores = StoreCatalogService.GetStores();
            if (stores.Count == 0)
                throw new InvalidOperationException("Сначала добавьте магазин в настройках.");

            _isBackgroundReload = !userInitiated;
            _initialLoadStarted = true;
            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            Status = "Обновляю…";

            var rows = new List<OperationalProductRow>();
            DateTimeOffset? capturedAt = null;
            // Stores are read one after another with the shared token, so a cancel stops at the
            // current store. A store without a report is skipped, and the newest capture time
            // among the rest is kept for the status line.
            foreach (var store in stores)
            {
                var report = await _databaseReportService.LoadAsync(
                    store, from, to, cancellationToken: _cancellation.Token);
                if (report is null)
                    continue;
                rows.AddRange(report.Report.Rows);
                if (capturedAt is null || report.CapturedAt > capturedAt.Value)
                    capturedAt = report.CapturedAt;
            }
            // When no store returned a report the status says so, the previously loaded rows stay
            // in place and HasLoaded does not change.
            if (capturedAt is not { } lastCapturedAt)
            {
                Status = $"Нет данных за {from:dd.MM.yyyy}–{to:dd.MM.yyyy}: " +
                         "история ещё загружается.";
                return;
            }
            // Comments are attached before ApplyReport, so the table built from these rows already
            // shows them.
            _events = (await _insightsDataService.LoadAsync()).Events;
            ApplyComments(rows, _events);
            ApplyReport(rows, from, to);

            LastCapturedAt = lastCapturedAt;
            _hasLoaded = true;
            OnPropertyChanged(nameof(HasLoaded));
            Status = $"Обновлено {lastCapturedAt.ToLocalTime():dd.MM.yyyy HH:mm}";
        }
        catch (OperationCanceledException)
        {
            Status = "Обновление отменено.";
        }
        catch (Exception ex)
        {
            Status = "Не удалось обновить: " + ex.Message;
        }
        finally
        {
            // The token source belongs to this load only; clearing it lets Cancel and Dispose see
            // that no load is running.
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
            // A pending period change wins over a pending synchronisation reload and clears it,
            // because the new load covers both, and it runs as a user-initiated load. A
            // synchronisation reload goes through the debounce again instead.
            if (_reloadAfterPeriodChange && !_disposed)
            {
                _reloadAfterPeriodChange = false;
                _reloadAfterSynchronization = false;
                _ = LoadAsync();
            }
            else if (_reloadAfterSynchronization && !_disposed)
            {
                _reloadAfterSynchronization = false;
                _synchronizationReloadDebounce.Queue();
            }
        }
    }

    /// <summary>
    /// Target of both debounced actions. Nothing happens before the first load has started. If a
    /// load is running, a flag makes LoadAsync queue another reload when it finishes, so changes
    /// that arrive during a load still lead to a reload.
    /// </summary>
    private void ReloadAfterSynchronization()
    {
        if (_disposed || !_initialLoadStarted)
            return;
        if (IsBusy)
        {
            _reloadAfterSynchronization = true;
            return;
        }
        _ = LoadAsync(userInitiated: false);
    }

    /// <summary>
    /// Rebuilds the table from the local database after foreground or background synchronization.
    /// </summary>
    public void QueueBackgroundReload()
    {
        // Ignored until a load has started, so events that arrive before the first load do not
        // start one.
        if (_disposed || !_initialLoadStarted)
            return;
        _synchronizationReloadDebounce.Queue();
    }

    /// <summary>
    /// Runs as a user-initiated load, so the recalculation state is shown; it returns at once if a
    /// load is already running.
    /// </summary>
    public Task ReloadFromDatabaseAsync() => LoadAsync(userInitiated: true);

    /// <summary>
    /// Reloads historical data after changing the visible period.
    /// </summary>
    public Task ReloadForPeriodChangeAsync()
    {
        // While a load runs, it is cancelled and a flag is set; LoadAsync's finally block then
        // starts a new load for the new period.
        if (IsBusy)
        {
            _reloadAfterPeriodChange = true;
            _cancellation?.Cancel();
            return Task.CompletedTask;
        }
        return LoadAsync();
    }
    public void Cancel()
    {
        // Clearing the period-change flag first keeps an explicit cancel from restarting the load
        // at once. A pending synchronisation reload still runs afterwards.
        _reloadAfterPeriodChange = false;
        _cancellation?.Cancel();
    }

    /// <summary>
    /// Converts both picker values to dates and checks their order and length. The limit counts
    /// days inclusively: a start on day N allows an end up to day N+179, which is 180 days, while
    /// N+180 is rejected.
    /// </summary>
    private (DateOnly From, DateOnly To) ValidatePeriod()
    {
        var date = DateFrom ?? throw new InvalidOperationException("Укажите начало и конец периода.");
        var end = DateTo ?? throw new InvalidOperationException("Укажите начало и конец периода.");
        var from = DateOnly.FromDateTime(date.Date);
        var to = DateOnly.FromDateTime(end.Date);
        if (from > to)
            throw new InvalidOperationException("Дата начала не может быть позже даты окончания.");
        if (to.DayNumber - from.DayNumber > 179)
            throw new InvalidOperationException("Оперативную историю можно загрузить максимум за 180 дней.");
        return (from, to);
    }

    /// <summary>
    /// Records the loaded range, which RefreshOperationalMetricTable uses for buckets even if the
    /// pickers change later. Rows are stored sorted by order sum, then order count, both
    /// descending, then by name. Store filters are refreshed before the table, so a selection whose
    /// store has vanished is reset first.
    /// </summary>
    private void ApplyReport(IReadOnlyList<OperationalProductRow> reportRows, DateOnly from, DateOnly to)
    {
        _loadedFrom = from;
        _loadedTo = to;
        Items.Clear();
        foreach (var item in reportRows
            .OrderByDescending(row => row.OrderSum)
            .ThenByDescending(row => row.Orders)
            .ThenBy(row => row.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            Items.Add(item);
        RefreshStoreFilters();
        RefreshOperationalMetricTable();
    }

    /// <summary>
    /// Puts each row's leading comment into its summary and tooltip, preferring favourites and then
    /// the newest. Rows without a matching event are left untouched, so callers clear old text
    /// beforehand when events may have been removed. The tooltip shows type, date and the author if
    /// there is one, then the text on a new line.
    /// </summary>
    private static void ApplyComments(
        IEnumerable<OperationalProductRow> rows,
        IReadOnlyCollection<ProductEvent> events)
    {
        foreach (var row in rows)
        {
            var comment = events
                .Where(x => x.AppliesTo(row.NmIdText))
                .OrderByDescending(x => x.IsFavorite)
                .ThenByDescending(x => x.OccurredAt)
                .FirstOrDefault();
            if (comment is null) continue;
            row.CommentSummary = OperationalCommentPolicy.DisplayText(comment);
            row.CommentTooltip = comment.EventType + " · " + comment.DateText +
                (string.IsNullOrWhiteSpace(comment.AuthorName) ? "" : " · " + comment.AuthorName) +
                Environment.NewLine + comment.Text;
        }
    }
    /// <summary>
    /// Returns whether the value changed, which the setters use to rebuild the table only on real
    /// changes.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Runs the check on the captured context when there is one, and inline otherwise. The posted
    /// callback checks _disposed again because it may run after Dispose. Only a change for a known
    /// store whose date range overlaps the selected period queues a reload.
    /// </summary>
    private void AnalyticsStore_Changed(object? sender, MarketplaceAnalyticsChangedEventArgs args)
    {
        if (_disposed)
            return;
        if (_uiContext is null)
        {
            ApplyChanged();
            return;
        }
        _uiContext.Post(_ => ApplyChanged(), null);

        void ApplyChanged()
        {
            if (_disposed || !_initialLoadStarted || !IsRelevantChange(args))
                return;
            QueueBackgroundReload();
        }
    }

    /// <summary>
    /// Cost changes use the shorter debounce. QueueCostsReload requires HasLoaded, unlike the
    /// synchronisation path, which needs only a started load.
    /// </summary>
    private void Preferences_CostsChanged(object? sender, EventArgs args)
    {
        if (_disposed)
            return;
        if (_uiContext is null)
        {
            ApplyChanged();
            return;
        }
        _uiContext.Post(_ => ApplyChanged(), null);

        void ApplyChanged()
        {
            if (_disposed)
                return;
            QueueCostsReload();
        }
    }

    private void QueueCostsReload()
    {
        if (_disposed || !_hasLoaded)
            return;
        _costsReloadDebounce.Queue();
    }

    /// <summary>
    /// Compares the change with the picker dates, not with the last loaded range. Ranges overlap
    /// when they share at least one day: with days 1–14 selected, a change over days 14–20 counts
    /// and one over days 15–20 does not. A missing picker date or an unknown store id means no
    /// reload.
    /// </summary>
    private bool IsRelevantChange(MarketplaceAnalyticsChangedEventArgs args)
    {
        if (DateFrom is null || DateTo is null)
            return false;
        var stores = StoreCatalogService.GetStores();
        if (!stores.Any(store => string.Equals(store.Id, args.StoreId, StringComparison.Ordinal)))
            return false;
        var from = DateOnly.FromDateTime(DateFrom.Value.Date);
        var to = DateOnly.FromDateTime(DateTo.Value.Date);
        return args.From <= to && args.To >= from;
    }
    public void Dispose()
    {
        // The flag is set first, so posted callbacks, debounced actions and LoadAsync's finally
        // block stop scheduling new loads.
        _disposed = true;
        _synchronizationReloadDebounce.Dispose();
        _costsReloadDebounce.Dispose();
        if (_analyticsStore is not null)
            _analyticsStore.Changed -= AnalyticsStore_Changed;
        if (_preferencesService is not null)
            _preferencesService.CostsChanged -= Preferences_CostsChanged;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
    }

    public string OperationalMetricSelectionSummary
    {
        get => _operationalMetricSelectionSummary;
        private set => SetField(ref _operationalMetricSelectionSummary, value);
    }
    /// <summary>
    /// The brush fields stay null until ApplyHeatmapPalette resolves them; cells built before then
    /// have no background.
    /// </summary>
    private bool _isOperationalHeatmapEnabled;
    private Microsoft.UI.Xaml.Media.Brush? _heatGood;
    private Microsoft.UI.Xaml.Media.Brush? _heatGoodStrong;
    private Microsoft.UI.Xaml.Media.Brush? _heatBad;
    private Microsoft.UI.Xaml.Media.Brush? _heatBadStrong;
    private Microsoft.UI.Xaml.Media.Brush? _weekendBrush;
    private Microsoft.UI.Xaml.Media.Brush? _incompleteBrush;

    public bool IsOperationalHeatmapEnabled
    {
        get => _isOperationalHeatmapEnabled;
        private set => SetField(ref _isOperationalHeatmapEnabled, value);
    }

    /// <summary>
    /// Pale backgrounds behind each cell that deviates from its own row's usual level,
    /// drawn from the theme's semantic colours.
    /// </summary>
    public void ApplyHeatmapPalette(FrameworkElement source)
    {
        // Pale surface brushes mark moderate deviations, and the strong variants are the fill
        // colours at low opacity. When a key does not resolve to a solid colour, Denser returns
        // null and callers fall back to the pale brush.
        _heatGood = ThemePalette.Resolve(source, "SuccessSurfaceBrush");
        _heatBad = ThemePalette.Resolve(source, "CriticalSurfaceBrush");
        _heatGoodStrong = Denser(source, "SuccessFillBrush", 0.22);
        _heatBadStrong = Denser(source, "CriticalFillBrush", 0.18);
        _weekendBrush = ThemePalette.Resolve(source, "SubtleHoverBrush");
        _incompleteBrush = Denser(source, "SecondaryTextBrush", 0.08);
        // The table is rebuilt so that existing cells take the newly resolved brushes.
        RefreshOperationalMetricTable();
    }

    public Visibility HeatmapLegendVisibility => IsOperationalHeatmapEnabled
        ? Visibility.Visible
        : Visibility.Collapsed;
    /// <summary>
    /// The threshold figures come from OperationalSignalPolicy.
    /// </summary>
    public string HeatmapLegend =>
        "Цвет — отклонение дня от обычного уровня строки (медианы): красный хуже, зелёный лучше, насыщенный — больше 35 %. "
        + $"«Итого» краснеет при пороге: ДРР выше {OperationalSignalPolicy.DrrTarget:P0}, "
        + "прогнозный вклад ниже нуля, остатка нет, "
        + $"запас меньше {OperationalSignalPolicy.LowStockDays} дней, "
        + $"базовая маржинальность ниже {OperationalSignalPolicy.ThinBaseMarginRate:P0}.";

    /// <summary>
    /// Copies the colour of a solid theme brush into a new brush with the given opacity, leaving
    /// the theme resource itself unchanged; any other brush type gives null.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush? Denser(FrameworkElement source, string key, double opacity)
    {
        if (ThemePalette.Resolve(source, key) is not SolidColorBrush brush)
            return null;
        return new SolidColorBrush(brush.Color) { Opacity = opacity };
    }

    public async Task SetOperationalHeatmapEnabledAsync(bool isEnabled)
    {
        // The UI and the table change before saving, and a failed save is swallowed, so the switch
        // still holds for this session.
        if (IsOperationalHeatmapEnabled == isEnabled)
            return;
        IsOperationalHeatmapEnabled = isEnabled;
        OnPropertyChanged(nameof(HeatmapLegendVisibility));
        _metricCustomization = _metricCustomization with { IsHeatmapEnabled = isEnabled };
        RefreshOperationalMetricTable();
        try
        {
            await _metricCustomizationService.SaveAsync(_metricCustomization);
        }
        catch
        {
            // The change is already visible in this session even if the preference cannot be persisted.
        }
    }

    /// <summary>
    /// A failed load falls back to the normalised default state, so initialisation does not throw
    /// here.
    /// </summary>
    private async Task InitializeOperationalMetricCustomizationAsync()
    {
        try
        {
            ApplyOperationalMetricCustomization(await _metricCustomizationService.LoadAsync());
        }
        catch
        {
            ApplyOperationalMetricCustomization(OperationalMetricCustomizationService.Normalize(null));
        }
    }

    /// <summary>
    /// Replaces all card and column preferences with the given state and rebuilds the table. The
    /// stored layout is passed through TableLayoutPolicy.Normalize against the catalog before use.
    /// </summary>
    private void ApplyOperationalMetricCustomization(OperationalMetricCustomizationState state)
    {
        _metricCustomization = state;
        IsOperationalHeatmapEnabled = state.IsHeatmapEnabled;
        OnPropertyChanged(nameof(HeatmapLegendVisibility));
        _pinnedKeys.Clear();
        foreach (var key in state.PinnedProducts)
            _pinnedKeys.Add(key);
        _hiddenKeys.Clear();
        foreach (var key in state.HiddenProducts)
            _hiddenKeys.Add(key);
        _orderedKeys.Clear();
        _orderedKeys.AddRange(state.OrderedProducts);
        _tableColumns = TableLayoutPolicy.Normalize(
            OperationalTableColumns.Catalog, ToTableColumns(state));
        RefreshOperationalMetricTable();
    }

    /// <summary>
    /// Converts the stored metric layout into table column layouts. The product column is always
    /// added, visible and frozen, with order -1 so it sorts ahead of metric 0. Any width of zero or
    /// less is replaced by the catalog default.
    /// </summary>
    private static IReadOnlyList<TableColumnLayout> ToTableColumns(OperationalMetricCustomizationState state)
    {
        var columns = new List<TableColumnLayout>
        {
            new()
            {
                Key = "operational_product",
                Order = -1,
                IsVisible = true,
                IsFrozen = true,
                Width = state.ProductColumnWidth > 0
                    ? state.ProductColumnWidth
                    : OperationalTableColumns.Catalog.Require("operational_product").DefaultWidth
            }
        };
        columns.AddRange(state.Metrics.Select(layout => new TableColumnLayout
        {
            Key = layout.Key,
            Order = layout.Order,
            IsVisible = layout.IsVisible,
            IsFrozen = layout.IsFrozen,
            Width = layout.Width > 0
                ? layout.Width
                : OperationalTableColumns.Catalog.Require(layout.Key).DefaultWidth
        }));
        return columns;
    }

    /// <summary>
    /// Does the reverse of ToTableColumns. The product column's width is stored separately, and the
    /// other columns are renumbered 0, 1, 2… in their current order, so gaps left by earlier edits
    /// disappear. A null frozen flag is stored as false, and a missing product column stores width
    /// 0, which ToTableColumns turns back into the default.
    /// </summary>
    private OperationalMetricCustomizationState ToCustomizationState(
        IReadOnlyList<TableColumnLayout> columns) => _metricCustomization with
    {
        ProductColumnWidth = columns.FirstOrDefault(column => OperationalTableColumns.IsProductColumn(column.Key))?.Width ?? 0,
        Metrics = [.. TableLayoutPolicy.Order(columns)
            .Where(column => !OperationalTableColumns.IsProductColumn(column.Key))
            .Select((column, order) => new OperationalMetricLayout
            {
                Key = column.Key,
                Order = order,
                IsVisible = column.IsVisible,
                IsFrozen = column.IsFrozen == true,
                Width = column.Width
            })]
    };

    /// <summary>
    /// Computes a shade for each bucket cell of one metric row, relative to the row's own typical
    /// value. The typical value is the median of the non-empty cells, or their average when the
    /// median is zero. A broken threshold always gives the strong bad brush with the threshold
    /// caption and skips the comparison.
    /// </summary>
    private HeatmapShade[] ApplyOperationalHeatmap(
        IReadOnlyList<OperationalMetricCell?> cells, IReadOnlyList<OperationalPeriodBucket> buckets,
        string metricKey)
    {
        var shades = new HeatmapShade[cells.Count];
        decimal[] values = [.. Enumerable.Range(0, cells.Count)
            .Where(index => cells[index] is { NumericValue: not null })
            .Select(index => cells[index]!.NumericValue!.Value)];

        // Which direction is "good" depends on the metric; neutral metrics stay uncoloured.
        var growth = OperationalMetricChangePolicy.GrowthDirection(metricKey);
        var typicalValue = OperationalSignalPolicy.Median(values);
        if (typicalValue == 0 && values.Length > 0)
            typicalValue = (decimal)values.Average();

        for (var index = 0; index < cells.Count; index++)
        {
            var cell = cells[index];
            if (cell is not { NumericValue: { } value })
                continue;
            if (OperationalSignalPolicy.IsThresholdBroken(metricKey, value) == true)
            {
                shades[index] = new HeatmapShade(
                    _heatBadStrong ?? _heatBad, OperationalSignalPolicy.ThresholdCaption(metricKey));
                continue;
            }
            if (growth == MetricGrowthDirection.Neutral || typicalValue == 0)
                continue;
            // The deviation is taken relative to the absolute typical value. With a typical value
            // of 200, a value of 260 gives +0.30 and the pale shade, while 280 gives +0.40 and the
            // strong shade. For a lower-is-better metric the same rise counts as worse and takes
            // the bad colour.
            var change = (value - typicalValue) / Math.Abs(typicalValue);
            var up = growth == MetricGrowthDirection.LowerIsBetter ? change < 0 : change > 0;
            var magnitude = Math.Abs(change);
            // Below 15 % the day merely follows the rhythm of its own row, so it is not marked;
            // from 15 % up the cell takes the theme's pale semantic surface, from 35 % its
            // brighter fill.
            Microsoft.UI.Xaml.Media.Brush? brush = magnitude switch
            {
                < 0.15m => null,
                < 0.35m => up ? _heatGood : _heatBad,
                _ => up ? _heatGoodStrong ?? _heatGood : _heatBadStrong ?? _heatBad,
            };
            // The note shows the signed deviation in the current culture, such as "+30 %", and is
            // empty when no brush applies.
            shades[index] = new HeatmapShade(brush, brush is null
                ? ""
                : (change > 0 ? "+" : "−")
                    + magnitude.ToString("P0", CultureInfo.CurrentCulture)
                    + " к обычному уровню строки");
        }
        return shades;
    }

    /// <summary>
    /// Marks the "Итого" cell in full red when its value breaks one of the metric's thresholds.
    /// </summary>
    private HeatmapShade ThresholdShade(string metricKey, decimal? value)
    {
        // Returns the default shade, with a null brush and a null note, unless the check is
        // definitely true; WithNote treats the null note as no note.
        if (OperationalSignalPolicy.IsThresholdBroken(metricKey, value) != true)
            return default;
        return new HeatmapShade(
            _heatBadStrong ?? _heatBad, OperationalSignalPolicy.ThresholdCaption(metricKey));
    }

    /// <summary>
    /// Brush and tooltip note for one cell; the default value means no colour and no note.
    /// </summary>
    private readonly record struct HeatmapShade(Microsoft.UI.Xaml.Media.Brush? Brush, string Note);
    /// <summary>
    /// Each index setter clamps its value and rebuilds the table only when the stored value
    /// changed; grouping allows 0 to 3 and the marketplace filter 0 to 2.
    /// </summary>
    public int OperationalGroupingIndex { get => _operationalGroupingIndex; set { if (SetField(ref _operationalGroupingIndex, Math.Clamp(value, 0, 3))) RefreshOperationalMetricTable(); } }
    public int MarketplaceFilterIndex { get => _marketplaceFilterIndex; set { if (SetField(ref _marketplaceFilterIndex, Math.Clamp(value, 0, 2))) RefreshOperationalMetricTable(); } }
    public string SelectedStoreFilter
    {
        get => _selectedStoreFilter;
        // A null selection is stored as the all-stores option.
        set { if (SetField(ref _selectedStoreFilter, value ?? AllStoresFilter)) RefreshOperationalMetricTable(); }
    }
    /// <summary>
    /// Rebuilds the store choices from the loaded items, removing duplicates case-insensitively and
    /// sorting them. An unchanged list returns without touching the collection, which keeps the
    /// bound selection stable. Otherwise the previous choice is kept when still present and reset
    /// to all stores when not. The field is written directly so no extra rebuild runs; ApplyReport
    /// rebuilds right afterwards.
    /// </summary>
    private void RefreshStoreFilters()
    {
        var names = Items
            .Select(product => product.StoreName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        string[] options = [AllStoresFilter, .. names];
        if (options.SequenceEqual(StoreFilters, StringComparer.Ordinal))
            return;

        var selected = SelectedStoreFilter;
        StoreFilters.Clear();
        foreach (var option in options)
            StoreFilters.Add(option);
        _selectedStoreFilter = options.Contains(selected, StringComparer.Ordinal)
            ? selected
            : AllStoresFilter;
        OnPropertyChanged(nameof(SelectedStoreFilter));
    }

    /// <summary>
    /// The marketplace check compares the full marketplace text, not the short alias. The store
    /// check ignores case under the current culture, while the all-stores label is matched exactly.
    /// </summary>
    private bool MatchesSectionFilters(OperationalProductRow product)
    {
        if (_marketplaceFilterIndex > 0)
        {
            var marketplace = _marketplaceFilterIndex == 1 ? "Wildberries" : "Ozon";
            if (!string.Equals(product.MarketplaceText, marketplace, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return string.Equals(_selectedStoreFilter, AllStoresFilter, StringComparison.Ordinal)
            || string.Equals(product.StoreName, _selectedStoreFilter, StringComparison.CurrentCultureIgnoreCase);
    }
    /// <summary>
    /// Period and order indices are clamped to 0–2, and each change rebuilds the table with the new
    /// buckets or ordering.
    /// </summary>
    public int OperationalPeriodIndex { get => _operationalPeriodIndex; set { if (SetField(ref _operationalPeriodIndex, Math.Clamp(value, 0, 2))) RefreshOperationalMetricTable(); } }
    public int OperationalOrderIndex { get => _operationalOrderIndex; set { if (SetField(ref _operationalOrderIndex, Math.Clamp(value, 0, 2))) RefreshOperationalMetricTable(); } }
    /// <summary>
    /// Index 0, and any value not listed, gives daily buckets.
    /// </summary>
    private OperationalBreakdownGrouping OperationalGrouping => _operationalPeriodIndex switch
    {
        1 => OperationalBreakdownGrouping.Week,
        2 => OperationalBreakdownGrouping.Month,
        _ => OperationalBreakdownGrouping.Day
    };
    private int _operationalOrderIndex;
    private int _operationalGroupingIndex;
    private int _operationalPeriodIndex;
    /// <summary>
    /// _allExpanded records whether every current card is expanded and drives the button caption.
    /// _suppressExpansionSync marks expansion changes made by ApplyCardRows itself.
    /// </summary>
    private bool _allExpanded;
    private bool _suppressExpansionSync;
    private int _marketplaceFilterIndex;
    /// <summary>
    /// Range of the last successful load; buckets and totalDays come from it, not from the pickers.
    /// </summary>
    private DateOnly? _loadedFrom;
    private DateOnly? _loadedTo;
    public string ExpandAllCaption => _allExpanded ? "Свернуть все" : "Развернуть все";

    /// <summary>
    /// Expands every current card unless all are already expanded, in which case it collapses them
    /// all. Expanding all builds each card's metric rows on first access, so with many cards this
    /// is the costliest path.
    /// </summary>
    public void ToggleExpandAll()
    {
        var expand = !_allExpanded;
        _expandedKeys.Clear();
        if (expand)
            foreach (var card in _cards)
                _expandedKeys.Add(card.Key);
        ApplyCardRows();
    }

    private void RefreshExpandAllState()
    {
        // With no cards this gives "not all expanded", so the caption offers expanding.
        var all = _cards.Count > 0 && _cards.All(card => _expandedKeys.Contains(card.Key));
        if (_allExpanded != all)
        {
            _allExpanded = all;
            OnPropertyChanged(nameof(ExpandAllCaption));
        }
    }
    /// <summary>
    /// Each edit of the search text rebuilds the table; the query is trimmed when matching.
    /// </summary>
    public string OperationalSearchText { get => _operationalSearchText; set { if (SetField(ref _operationalSearchText, value)) RefreshOperationalMetricTable(); } }
    /// <summary>
    /// Central rebuild: derives visible metrics, buckets and widths, filters and orders the
    /// products, replaces the cards and pushes rows to the table. Column keys without a metric
    /// definition are dropped from the metric list. The product column width falls back to 260 when
    /// the layout has no entry for it. With no loaded range there are no buckets and totalDays is
    /// 0.
    /// </summary>
    private void RefreshOperationalMetricTable()
    {
        var columns = TableLayoutPolicy.Visible(_tableColumns);
        var metrics = columns
            .Where(column => !OperationalTableColumns.IsProductColumn(column.Key))
            .Select(column => OperationalMetricCatalog.Find(column.Key))
            .Where(metric => metric is not null)
            .Cast<OperationalMetricDefinition>()
            .ToArray();
        var buckets = _loadedFrom is { } from && _loadedTo is { } to
            ? OperationalPeriodBreakdownBuilder.Buckets(from, to, OperationalGrouping)
            : Array.Empty<OperationalPeriodBucket>();
        // Days are counted inclusively: a range from day 1 to day 14 gives 14.
        var totalDays = _loadedFrom is { } dayFrom && _loadedTo is { } dayTo
            ? dayTo.DayNumber - dayFrom.DayNumber + 1
            : 0;
        var productColumnWidth = columns.FirstOrDefault(column => OperationalTableColumns.IsProductColumn(column.Key))?.Width ?? 260;
        var photos = ProductPhotos();
        RefreshSignals();
        // Hidden products and search or filter misses are removed, and in problems-only mode so
        // are products without signals. Pinned products come first, then, outside turnover mode,
        // those with more signals, then the saved manual order, where products never ordered go
        // last. LINQ ordering is stable, so remaining ties keep the turnover order of Items. In
        // problems-first mode, pinned A without signals, B with two and C with none give A, B, C.
        var products = Items
            .Where(MatchesSearch)
            .Where(MatchesSectionFilters)
            .Where(product => !_hiddenKeys.Contains(CardKey(product)))
            .Where(product => _operationalOrderIndex != 2 || SignalsFor(product).Count > 0)
            .OrderBy(product => _pinnedKeys.Contains(CardKey(product)) ? 0 : 1)
            .ThenByDescending(product => _operationalOrderIndex == 0 ? 0 : SignalsFor(product).Count)
            .ThenBy(ManualOrder)
            .ToArray();
        // Counts hidden products among all loaded items, regardless of search or filters.
        var hiddenCount = Items.Count(product => _hiddenKeys.Contains(CardKey(product)));
        // Taken before the rebuild, so that the first non-empty result after an empty one opens
        // its first card.
        var hasNoCards = _cards.Count == 0;
        OperationalTable.SetColumns(BuildColumns(productColumnWidth, buckets));
        // Old rows are unsubscribed before the list is cleared, so discarded cards no longer drive
        // expansion changes.
        DetachCards();
        _cards.AddRange(_operationalGroupingIndex == 0
            ? products.Select(product => BuildProductCard(
                product, metrics, buckets, totalDays, productColumnWidth,
                PhotoFor(photos, product)))
            : BuildGroupCards(products, metrics, buckets, totalDays, productColumnWidth));
        if (hasNoCards && _cards.Count > 0)
            _expandedKeys.Add(_cards[0].Key);
        // The subscription lets expand and collapse clicks in the table insert or remove metric
        // rows without a full rebuild.
        foreach (var card in _cards)
            card.Row.PropertyChanged += Card_PropertyChanged;
        ApplyCardRows();
        OperationalTable.EmptyVisibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OperationalTable.SelectionVisibility = hiddenCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        OperationalTable.SelectionSummary = hiddenCount > 0
            ? $"Убрано из таблицы: {hiddenCount:N0}"
            : "";
        // Counts the metrics shown, leaving out the product column, against the whole metric
        // catalog.
        OperationalMetricSelectionSummary = $"Показано {metrics.Length:N0} из {OperationalMetricCatalog.All.Count:N0}";
    }

    private void DetachCards()
    {
        foreach (var card in _cards)
            card.Row.PropertyChanged -= Card_PropertyChanged;
        _cards.Clear();
    }

    /// <summary>
    /// Rebuilds the visible sequence from the explicit expansion state. Rows are created
    /// lazily, therefore collapsed cards keep only a small base state in memory.
    /// </summary>
    private void ApplyCardRows()
    {
        var rows = new List<DataTableRow>(_cards.Count);
        foreach (var card in _cards)
        {
            var expanded = _expandedKeys.Contains(card.Key);
            // The flag keeps Card_PropertyChanged from inserting rows for this change; without it
            // metric rows would appear twice, once inserted and once in the full list set below.
            _suppressExpansionSync = true;
            card.Row.IsExpanded = expanded;
            _suppressExpansionSync = false;
            rows.Add(card.Row);
            if (expanded)
                rows.AddRange(card.MetricRows);
        }
        // The table receives the whole list at once, with each expanded card's metric rows
        // directly after its header.
        OperationalTable.SetRows(rows);
        RefreshExpandAllState();
    }

    /// <summary>
    /// Reacts to the user expanding or collapsing a card header in the table. Metric rows are
    /// inserted right after the header, or the same number removed from there, which relies on
    /// ApplyCardRows and this handler keeping a card's metric rows contiguous below its header. A
    /// row that belongs to no current card or is not in the table is ignored.
    /// </summary>
    private void Card_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressExpansionSync
            || e.PropertyName is not nameof(DataTableRow.IsExpanded)
            || sender is not DataTableRow row)
            return;
        var card = _cards.FirstOrDefault(item => ReferenceEquals(item.Row, row));
        if (card is null)
            return;
        var index = OperationalTable.IndexOfRow(row);
        if (index < 0)
            return;
        if (row.IsExpanded)
        {
            _expandedKeys.Add(card.Key);
            OperationalTable.InsertRows(index + 1, card.MetricRows);
        }
        else
        {
            _expandedKeys.Remove(card.Key);
            OperationalTable.RemoveRows(index + 1, card.MetricRows.Count);
        }
        RefreshExpandAllState();
    }

    /// <summary>
    /// Column definitions mirror the cells built by BuildCardSummaryCells and BuildMetricRows:
    /// product, total, then one column per bucket, all with filtering turned off.
    /// </summary>
    private static IReadOnlyList<DataTableColumn> BuildColumns(double productColumnWidth, IReadOnlyList<OperationalPeriodBucket> buckets)
    {
        var columns = new List<DataTableColumn>(buckets.Count + 2)
        {
            new()
            {
                Key = "operational_product", Name = "Товар / показатель",
                ValueKind = TableValueKind.Text, IsFrozen = true, Width = productColumnWidth,
                IsFilterable = false
            },
            new()
            {
                Key = TotalColumnKey, Name = "Итого",
                Description = "Значение показателя за весь выбранный период.",
                ValueKind = TableValueKind.Text, Width = TotalColumnWidth, IsFilterable = false
            }
        };
        // Summary columns are keyed by their end date with a "w" marker and ordinary buckets by
        // their start date, both as yyyyMMdd, so a summary that ends on the day another bucket
        // starts still gets its own key.
        columns.AddRange(buckets.Select(bucket => new DataTableColumn
        {
            Key = bucket.IsSummary ? $"bucket:w{bucket.To:yyyyMMdd}" : $"bucket:{bucket.From:yyyyMMdd}",
            Name = bucket.Caption,
            ValueKind = TableValueKind.Text,
            Width = bucket.IsSummary ? SummaryColumnWidth : BucketColumnWidth,
            IsFilterable = false,
            IsWeekend = bucket.IsWeekend
        }));
        return columns;
    }

    /// <summary>
    /// Position in the saved manual order; products not in it sort after every ordered one.
    /// </summary>
    private int ManualOrder(OperationalProductRow product)
    {
        var index = _orderedKeys.IndexOf(CardKey(product));
        return index >= 0 ? index : int.MaxValue;
    }

    private static string ProductKey(OperationalProductRow product)
        => product.Marketplace + "|" + product.NmIdText;

    /// <summary>
    /// Marketplace-qualified identity, so a numeric SKU never matches another marketplace's product.
    /// </summary>
    private static string CardKey(OperationalProductRow product)
        => product.Marketplace + ":" + product.NmIdText;

    /// <summary>
    /// The prefix separates product card keys from "group:" keys in _expandedKeys.
    /// </summary>
    private static string CardRowKey(OperationalProductRow product)
        => "product:" + CardKey(product);

    /// <summary>
    /// Collects photo URLs from each store's cached catalog analytics, keyed by product id and by
    /// vendor code, trimmed and matched case-insensitively. The first URL seen for a key wins.
    /// Without a catalog service the result is empty and no photos appear.
    /// </summary>
    private IReadOnlyDictionary<string, string> ProductPhotos()
    {
        var photos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_productCatalogService is null)
            return photos;
        foreach (var product in StoreCatalogService.GetStores()
            .SelectMany(store => _productCatalogService.GetAnalyticsCached(store.Id)))
        {
            if (string.IsNullOrWhiteSpace(product.ImageUrl))
                continue;
            foreach (var key in new[] { product.ProductId, product.VendorCode })
                if (!string.IsNullOrWhiteSpace(key))
                    photos.TryAdd(key.Trim(), product.ImageUrl!);
        }
        return photos;
    }

    /// <summary>
    /// Tries the product id before the vendor code; an empty string means no photo.
    /// </summary>
    private static string PhotoFor(IReadOnlyDictionary<string, string> photos, OperationalProductRow product)
    {
        if (photos.Count == 0)
            return "";
        foreach (var key in new[] { product.ProductId, product.VendorCode })
            if (!string.IsNullOrWhiteSpace(key) && photos.TryGetValue(key.Trim(), out var photo))
                return photo;
        return "";
    }

    /// <summary>
    /// Builds the metric rows of a group card. The whole-period row and each bucket row are
    /// combined across the products by OperationalMetricTableBuilder.BuildTotal, the bucket rows
    /// from each product's slice for that bucket. Group rows get no comments and no expandable
    /// component rows, because no single product is passed on.
    /// </summary>
    private IReadOnlyList<DataTableRow> BuildTotalMetricRows(
        OperationalProductRow[] products,
        IReadOnlyList<OperationalMetricDefinition> metrics,
        IReadOnlyList<OperationalPeriodBucket> buckets,
        int totalDays,
        double productColumnWidth)
    {
        // Metrics are narrowed by OperationalMetricMarketplacePolicy for these products, so the
        // list used here may differ from the visible metric columns.
        metrics = OperationalMetricMarketplacePolicy.ForProducts(metrics, products);
        var current = OperationalMetricTableBuilder.BuildTotal(products, metrics);
        var bucketRows = buckets
            .Select(bucket => OperationalMetricTableBuilder.BuildTotal(products
                .Select(product => OperationalPeriodBreakdownBuilder.BuildBucketRow(product, bucket, totalDays))
                .ToArray(), metrics))
            .ToArray();
        return BuildMetricRows(metrics, current, bucketRows, productColumnWidth, buckets);
    }

    /// <summary>
    /// Builds the metric rows of one product. A slice is built per bucket, receives that bucket's
    /// comments and is then turned into a metric row. A product with no daily data gets no slices,
    /// so its metric rows show only the name and total cells.
    /// </summary>
    private IReadOnlyList<DataTableRow> BuildProductMetricRows(
        OperationalProductRow product,
        IReadOnlyList<OperationalMetricDefinition> metrics,
        IReadOnlyList<OperationalPeriodBucket> buckets,
        int totalDays,
        double productColumnWidth)
    {
        metrics = OperationalMetricMarketplacePolicy.ForProducts(metrics, new[] { product });
        var current = OperationalMetricTableBuilder.Build(product, metrics);
        // Bucket rows stay aligned with the buckets, so each one carries its own period's comments.
        var bucketProducts = product.Days.Count == 0
            ? Array.Empty<OperationalProductRow>()
            : buckets
                .Select(bucket => OperationalPeriodBreakdownBuilder.BuildBucketRow(product, bucket, totalDays))
                .ToArray();
        for (var index = 0; index < bucketProducts.Length; index++)
            ApplyBucketComment(bucketProducts[index], buckets[index]);
        var bucketRows = bucketProducts
            .Select(bucketProduct => OperationalMetricTableBuilder.Build(bucketProduct, metrics))
            .ToArray();
        return BuildMetricRows(metrics, current, bucketRows, productColumnWidth, buckets, product, bucketProducts);
    }

    /// <summary>
    /// Turns whole-period and per-bucket metric rows into table rows, one per metric, in metric
    /// order. Metrics are matched to row cells by index, and a missing index yields a dash rather
    /// than an error. Product cards also get expandable component rows when the metric supports a
    /// breakdown.
    /// </summary>
    private IReadOnlyList<DataTableRow> BuildMetricRows(
        IReadOnlyList<OperationalMetricDefinition> metrics,
        OperationalMetricTableRow current,
        IReadOnlyList<OperationalMetricTableRow> bucketRows,
        double productColumnWidth,
        IReadOnlyList<OperationalPeriodBucket> buckets,
        OperationalProductRow? product = null,
        IReadOnlyList<OperationalProductRow>? bucketProducts = null)
    {
        var rows = new List<DataTableRow>(metrics.Count);
        for (var index = 0; index < metrics.Count; index++)
        {
            var metric = metrics[index];
            OperationalMetricCell? Cell(OperationalMetricTableRow row) =>
                index < row.Metrics.Count ? row.Metrics[index] : null;
            var cellsByBucket = bucketRows.Select(Cell).ToArray();
            // Period-only indicators say nothing about a single day, so in the day breakdown
            // they stay empty in the day columns and show only in the summary columns.
            if (OperationalGrouping == OperationalBreakdownGrouping.Day
                && PeriodOnlyMetricKeys.Contains(metric.Key))
            {
                for (var bucketIndex = 0; bucketIndex < cellsByBucket.Length; bucketIndex++)
                {
                    if (bucketIndex < buckets.Count && !buckets[bucketIndex].IsSummary)
                        cellsByBucket[bucketIndex] = null;
                }
            }
            // Shading runs after the period-only cells were emptied, so those cells neither get a
            // colour nor affect the row's typical value. With the heatmap off no shades are
            // computed.
            var shades = _isOperationalHeatmapEnabled
                ? ApplyOperationalHeatmap(cellsByBucket, buckets, metric.Key)
                : null;
            var currentCell = index < current.Metrics.Count ? current.Metrics[index] : null;
            // With the heatmap off the red "Итого" threshold signal is silenced too.
            var threshold = _isOperationalHeatmapEnabled
                ? ThresholdShade(metric.Key, currentCell?.NumericValue)
                : default;
            // The comment metric's total cell stays empty and takes the muted background, since
            // comments belong to single periods.
            var commentRow = metric.Key == "comment";
            var cells = new List<DataTableCell>(cellsByBucket.Length + 2)
            {
                OperationalMetricNameCells.Metric(metric, productColumnWidth),
                new OperationalTableCell
                {
                    Text = commentRow ? "" : currentCell?.Text ?? "—",
                    ToolTip = commentRow ? "" : WithNote(currentCell?.Tooltip ?? "", threshold.Note),
                    NumericValue = commentRow ? null : currentCell?.NumericValue,
                    Background = commentRow ? _incompleteBrush : threshold.Brush,
                    Width = TotalColumnWidth, IsTotal = true
                }
            };
            var today = DateOnly.FromDateTime(DateTime.Now);
            for (var bucketIndex = 0; bucketIndex < cellsByBucket.Length; bucketIndex++)
            {
                var cell = cellsByBucket[bucketIndex];
                var bucketForCell = bucketIndex < buckets.Count ? buckets[bucketIndex] : null;
                var isSummary = bucketForCell?.IsSummary == true;
                var isIncomplete = bucketForCell?.IsIncomplete(today) == true;
                // For the tooltip, an incomplete period's warning replaces the heatmap note. For
                // the background, a heatmap shade wins, then the incomplete brush, then the
                // weekend brush.
                var shade = shades is null ? default : shades[bucketIndex];
                cells.Add(OperationalCommentCells.Create(
                    cell?.Text ?? "—",
                    WithNote(cell?.Tooltip ?? "",
                        isIncomplete ? "Отрезок ещё не закончился: цифры неполные" : shade.Note),
                    cell?.NumericValue,
                    shade.Brush ?? (isIncomplete
                        ? _incompleteBrush
                        : bucketForCell?.IsWeekend == true ? _weekendBrush : null),
                    isSummary,
                    isSummary ? SummaryColumnWidth : BucketColumnWidth,
                    metric.Key, product, bucketForCell, _events));
            }
            // Only product cards pass a product, so group metric rows never get child rows.
            var children = product is null
                ? []
                : BuildMetricComponentRows(
                    metric.Key, product, bucketProducts ?? [], productColumnWidth);
            rows.Add(children.Count == 0
                ? new DataTableRow("", cells, 44) { CanExpand = false, DrawsScrollingCells = true }
                : new DataTableRow(
                    "", cells, children.Count,
                    () => children, false, MetricBreakdownCaption(metric.Key), 44)
                {
                    UsesPlusExpander = true, DrawsScrollingCells = true
                });
        }
        return rows;
    }

    /// <summary>
    /// Appends a note on its own line: "A" with "B" gives "A" and "B" on two lines, an empty
    /// tooltip with "B" gives "B", and "A" with an empty or null note gives "A".
    /// </summary>
    private static string WithNote(string tooltip, string note)
    {
        if (string.IsNullOrEmpty(note))
            return tooltip;
        return tooltip.Length == 0 ? note : tooltip + Environment.NewLine + note;
    }
    private void RefreshSignals()
    {
        // Signals are computed for every loaded item, not only visible ones, because filtering,
        // sorting and card headers all read them by CardKey.
        _signals.Clear();
        foreach (var product in Items)
            _signals[CardKey(product)] = OperationalSignalPolicy.Evaluate(
                product, OperationalArticleMetricCalculator.Calculate(product));
    }

    /// <summary>
    /// A product without an entry gets an empty list, which counts as having no signals.
    /// </summary>
    private IReadOnlyList<OperationalSignal> SignalsFor(OperationalProductRow product)
        => _signals.GetValueOrDefault(CardKey(product)) ?? [];

    /// <summary>
    /// Fills a bucket slice's comment text with every event for that product dated within the
    /// bucket, both ends included. Dates come from the event time converted to local time, so a
    /// comment late on the bucket's last local day still counts. Favourites come first, then newer
    /// events; the summary joins display texts, and the tooltip gives type, date and text per line.
    /// </summary>
    private void ApplyBucketComment(
        OperationalProductRow bucketProduct, OperationalPeriodBucket bucket)
    {
        var comments = _events
            .Where(item => item.AppliesTo(bucketProduct.NmIdText))
            .Where(item =>
            {
                var dateTime = item.OccurredAt.ToLocalTime();
                var eventDate = DateOnly.FromDateTime(dateTime.DateTime);
                return eventDate >= bucket.From && eventDate <= bucket.To;
            })
            .OrderByDescending(item => item.IsFavorite)
            .ThenByDescending(item => item.OccurredAt)
            .ToArray();
        if (comments.Length == 0)
            return;
        bucketProduct.CommentSummary = string.Join(" · ",
            comments.Select(OperationalCommentPolicy.DisplayText));
        bucketProduct.CommentTooltip = string.Join(Environment.NewLine, comments.Select(item =>
            $"{item.EventType} · {item.DateText}: {item.Text}"));
    }
    /// <summary>
    /// Stock breaks down by size; every other expandable metric breaks down by its components.
    /// </summary>
    private static string MetricBreakdownCaption(string metricKey)
        => metricKey == "marketplace_stock"
            ? "В разрезе размеров"
            : "Из чего сложилось";

    /// <summary>
    /// Returns child rows for a product metric: none for metrics that cannot expand, size rows for
    /// stock, and money components otherwise.
    /// </summary>
    private List<DataTableRow> BuildMetricComponentRows(
        string metricKey,
        OperationalProductRow product,
        IReadOnlyList<OperationalProductRow> bucketProducts,
        double productColumnWidth)
    {
        if (!OperationalMetricBreakdown.CanExpand(metricKey))
            return [];
        if (metricKey == "marketplace_stock")
            return BuildStockSizeRows(product, bucketProducts, productColumnWidth);
        return BuildMoneyComponentRows(metricKey, product, bucketProducts, productColumnWidth);
    }

    /// <summary>
    /// The whole-period components come from the product's own calculation; each bucket slice is
    /// calculated the same way and matched to them by position. A bucket with fewer components
    /// shows a dash for the missing ones. With no components the metric row gets no expander.
    /// </summary>
    private List<DataTableRow> BuildMoneyComponentRows(
        string metricKey,
        OperationalProductRow product,
        IReadOnlyList<OperationalProductRow> bucketProducts,
        double productColumnWidth)
    {
        var components = OperationalMetricBreakdown
            .Components(metricKey, OperationalArticleMetricCalculator.Calculate(product));
        if (components.Count == 0)
            return [];

        var bucketComponents = bucketProducts
            .Select(bucketProduct => OperationalMetricBreakdown
                .Components(metricKey, OperationalArticleMetricCalculator.Calculate(bucketProduct)))
            .ToArray();
        var rows = new List<DataTableRow>(components.Count);
        for (var index = 0; index < components.Count; index++)
        {
            var component = components[index];
            var values = bucketComponents.Select(bucket => index < bucket.Count
                ? (decimal?)bucket[index].Value
                : null).ToArray();
            rows.Add(BuildComponentRow(
                component.Name, component.Value, values, productColumnWidth,
                isMoney: true));
        }
        return rows;
    }

    /// <summary>
    /// Size rows appear only for products with more than one size, and only when stock at period
    /// end is not reported absent. Each bucket shows the same current quantity of that size, unless
    /// that bucket's context reports no stock at its end, which gives a dash.
    /// </summary>
    private List<DataTableRow> BuildStockSizeRows(
        OperationalProductRow product,
        IReadOnlyList<OperationalProductRow> bucketProducts,
        double productColumnWidth)
    {
        if (product.SizeStocks.Count <= 1
            || product.CalculationContext?.HasStockAtPeriodEnd == false)
            return [];

        return product.SizeStocks.Select(size =>
        {
            var values = bucketProducts.Select(bucket =>
                bucket.CalculationContext?.HasStockAtPeriodEnd == false
                    ? null
                    : (decimal?)size.Quantity).ToArray();
            return BuildComponentRow(
                size.DisplayName, size.Quantity, values, productColumnWidth, isMoney: false);
        }).ToList();
    }

    /// <summary>
    /// Builds one child row: a name cell, the total, then one cell per bucket value with a dash for
    /// null. All value cells share one template, so components look alike in every column.
    /// </summary>
    private DataTableRow BuildComponentRow(
        string name,
        decimal total,
        IReadOnlyList<decimal?> values,
        double productColumnWidth,
        bool isMoney)
    {
        var cells = new List<DataTableCell>(values.Count + 2)
        {
            OperationalMetricNameCells.Component(
                name, productColumnWidth, isMoney),
            new OperationalTableCell
            {
                Text = FormatComponent(total, isMoney), NumericValue = total,
                Width = TotalColumnWidth, IsTotal = true,
                TemplateKey = "operational_component_value"
            }
        };
        foreach (var value in values)
            cells.Add(new OperationalTableCell
            {
                Text = value is null ? "—" : FormatComponent(value.Value, isMoney),
                NumericValue = value, Width = BucketColumnWidth,
                TemplateKey = "operational_component_value"
            });
        return new DataTableRow("", cells, 44) { CanExpand = false, DrawsScrollingCells = true };
    }

    /// <summary>
    /// Stock quantities are shown as whole numbers with a pieces unit in the current culture; money
    /// goes through OperationalMoneyText.
    /// </summary>
    private static string FormatComponent(decimal value, bool isMoney)
        => isMoney ? OperationalMoneyText.Format(value) : value.ToString("N0", CultureInfo.CurrentCulture) + " шт";
    /// <summary>
    /// Matches the trimmed query as a case-insensitive substring of any of several text fields. The
    /// short alias is searched too, so typing "WB" finds Wildberries products whose marketplace
    /// text does not contain those letters.
    /// </summary>
    private bool MatchesSearch(OperationalProductRow product)
    {
        var query = _operationalSearchText.Trim();
        if (query.Length == 0) return true;
        return Contains(product.DisplayName, query) || Contains(product.VendorCode, query)
            || Contains(product.NmIdText, query) || Contains(product.BrandName, query)
            || Contains(product.Category, query) || Contains(product.MarketplaceText, query)
            || Contains(MarketplaceSearchName(product.MarketplaceText), query);
    }

    private static string MarketplaceSearchName(string marketplace)
        => marketplace.Equals("Wildberries", StringComparison.OrdinalIgnoreCase)
            ? "WB"
            : marketplace;
    private static bool Contains(string? source, string query) => source?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true;
    /// <summary>
    /// Toggles the pin: removal succeeds for a pinned key, otherwise the key is added. Rows without
    /// a product key are ignored. The table is rebuilt at once, and saving runs in the background.
    /// </summary>
    void IDataTableRowPinHost.ToggleRowPin(DataTableRow row)
    {
        var key = row.ProductKey;
        if (key.Length == 0)
            return;
        if (!_pinnedKeys.Remove(key))
            _pinnedKeys.Add(key);
        RefreshOperationalMetricTable();
        _ = SaveCardPreferencesAsync();
    }
    /// <summary>
    /// Hiding an already hidden row or a row without a key does nothing. A hidden product is also
    /// unpinned, so it does not stay pinned while out of view.
    /// </summary>
    void IDataTableRowHideHost.HideRow(DataTableRow row)
    {
        var key = row.ProductKey;
        if (key.Length == 0 || !_hiddenKeys.Add(key))
            return;
        _pinnedKeys.Remove(key);
        RefreshOperationalMetricTable();
        _ = SaveCardPreferencesAsync();
    }

    /// <summary>
    /// Clears every hidden product and saves, but does not rebuild; its caller does that.
    /// </summary>
    private void RestoreHiddenCards()
    {
        if (_hiddenKeys.Count == 0)
            return;
        _hiddenKeys.Clear();
        _ = SaveCardPreferencesAsync();
    }
    /// <summary>
    /// Lists every loaded product, including hidden and filtered ones, so the editor can bring them
    /// back. The order is the table's base order: pinned first, then the manual order.
    /// </summary>
    IReadOnlyList<DataTableColumnEditorRow> IDataTableRowSettingsHost.GetRowEditorRows()
    {
        var photos = ProductPhotos();
        return [.. Items
            .OrderBy(product => _pinnedKeys.Contains(CardKey(product)) ? 0 : 1)
            .ThenBy(ManualOrder)
            .Select(product => new DataTableColumnEditorRow
            {
                Key = CardKey(product),
                Name = product.DisplayName,
                ImageUrl = PhotoFor(photos, product),
                FilterKey = StoreLabel(product),
                Description = string.Join(" · ", new[] { product.VendorCode, product.NmIdText, MarketplaceSearchName(product.MarketplaceText) }
                    .Where(value => !string.IsNullOrWhiteSpace(value))),
                IsVisible = !_hiddenKeys.Contains(CardKey(product)),
                IsFrozen = _pinnedKeys.Contains(CardKey(product))
            })];
    }

    /// <summary>
    /// Builds the label for the editor's store filter: a store "North" on Wildberries gives "North
    /// · WB", and a blank store name becomes the no-store label.
    /// </summary>
    private static string StoreLabel(OperationalProductRow product)
    {
        var store = string.IsNullOrWhiteSpace(product.StoreName)
            ? "Без магазина"
            : product.StoreName.Trim();
        var marketplace = MarketplaceSearchName(product.MarketplaceText);
        return string.IsNullOrWhiteSpace(marketplace)
            ? store
            : store + " · " + marketplace;
    }

    /// <summary>
    /// The first option is the all-stores label, followed by distinct store labels sorted under the
    /// current culture.
    /// </summary>
    IReadOnlyList<string> IDataTableRowSettingsHost.GetRowFilterOptions() => [AllStoresFilter, .. Items
        .Select(StoreLabel)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .OrderBy(label => label, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// The editor's row order becomes the manual order, and pins and hidden products are replaced
    /// entirely by the flags in the list. The table is rebuilt before saving starts, and the
    /// returned task completes when saving ends.
    /// </summary>
    Task IDataTableRowSettingsHost.SaveRowLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        _orderedKeys.Clear();
        _pinnedKeys.Clear();
        _hiddenKeys.Clear();
        foreach (var row in rows)
        {
            _orderedKeys.Add(row.Key);
            if (row.IsFrozen)
                _pinnedKeys.Add(row.Key);
            if (!row.IsVisible)
                _hiddenKeys.Add(row.Key);
        }
        RefreshOperationalMetricTable();
        return SaveCardPreferencesAsync();
    }

    /// <summary>
    /// Saves pins, hidden products and manual order on top of the current customisation. Only a
    /// successful save makes the normalised state the cached one; a failure is swallowed and the
    /// in-memory sets stay as they are.
    /// </summary>
    private async Task SaveCardPreferencesAsync()
    {
        var state = _metricCustomization with
        {
            PinnedProducts = [.. _pinnedKeys],
            HiddenProducts = [.. _hiddenKeys],
            OrderedProducts = [.. _orderedKeys]
        };
        try
        {
            await _metricCustomizationService.SaveAsync(state);
            _metricCustomization = OperationalMetricCustomizationService.Normalize(state);
        }
        catch
        {
            // The UI has been updated; storage can retry on the next user action.
        }
    }
    /// <summary>
    /// Column sorting has no effect here; the order options, pins and manual order decide row
    /// order.
    /// </summary>
    Task IDataTableHost.ToggleSortAsync(string columnKey) => Task.CompletedTask;
    Task IDataTableHost.SetSortAsync(string columnKey, bool descending) => Task.CompletedTask;
    Task IDataTableHost.ResetSortAsync() => Task.CompletedTask;
    /// <summary>
    /// Text columns offer the values collected for that column, and other columns offer none. With
    /// no text filter set, every offered value counts as selected.
    /// </summary>
    TableColumnFilterState IDataTableHost.GetColumnFilter(string columnKey)
    {
        var definition = OperationalTableColumns.Catalog.Require(columnKey);
        var options = definition.ValueKind == TableValueKind.Text ? ColumnValues(columnKey) : [];
        var selected = OperationalTable.Filters.TextFilter(columnKey) ?? options.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return new TableColumnFilterState(definition.Key, definition.DisplayName, definition.ValueKind, options, selected,
            OperationalTable.Filters.NumericFilter(columnKey));
    }
    private IReadOnlyList<string> ColumnValues(string columnKey) => _columnValues.TryGetValue(columnKey, out var values) ? values : [];
    void IDataTableHost.ApplyTextFilter(string columnKey, IReadOnlyCollection<string> selectedValues)
    {
        // The number of known values is passed along with the selection.
        OperationalTable.Filters.SetText(columnKey, selectedValues, ColumnValues(columnKey).Count);
        RefreshOperationalMetricTable();
    }
    void IDataTableHost.ApplyNumericFilter(string columnKey, TableNumericFilter filter)
    {
        OperationalTable.Filters.SetNumeric(columnKey, filter);
        RefreshOperationalMetricTable();
    }
    void IDataTableHost.ClearColumnFilter(string columnKey)
    {
        OperationalTable.Filters.Clear(columnKey);
        RefreshOperationalMetricTable();
    }
    /// <summary>
    /// Restores hidden products, clears every column filter and the search, then rebuilds once. The
    /// search field is written directly, so the property setter's own rebuild does not run as well.
    /// </summary>
    void IDataTableHost.ClearAllFilters()
    {
        RestoreHiddenCards();
        OperationalTable.Filters.ClearAll();
        _operationalSearchText = "";
        RefreshOperationalMetricTable();
    }
    /// <summary>
    /// Columns are listed in layout order; the metric group name is the editor's filter key, empty
    /// for the product column.
    /// </summary>
    IReadOnlyList<DataTableColumnEditorRow> IDataTableHost.GetColumnEditorRows() => [.. TableLayoutPolicy.Order(_tableColumns).Select(column => new DataTableColumnEditorRow
    {
        Key = column.Key,
        Name = OperationalTableColumns.Catalog.Require(column.Key).DisplayName,
        Description = OperationalTableColumns.Catalog.Require(column.Key).Description,
        FilterKey = OperationalMetricCatalog.Find(column.Key)?.GroupName ?? "",
        IsVisible = column.IsVisible,
        IsFrozen = column.IsFrozen == true,
        Width = column.Width
    })];
    Task IDataTableHost.SaveColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        // Whatever the editor sends, the product column stays visible and frozen.
        var edits = rows.Select(row => row.ToEdit()).ToArray();
        edits = edits.Select(edit => OperationalTableColumns.IsProductColumn(edit.Key)
            ? edit with { IsVisible = true, IsFrozen = true } : edit).ToArray();
        return SaveTableColumnsAsync(TableLayoutPolicy.ApplyEditorOrder(OperationalTableColumns.Catalog, _tableColumns, edits));
    }
    /// <summary>
    /// Width changes for keys outside the catalog are ignored.
    /// </summary>
    Task IDataTableHost.SaveColumnWidthAsync(string columnKey, double width) => OperationalTableColumns.Catalog.Keys.Contains(columnKey)
        ? SaveTableColumnsAsync(TableLayoutPolicy.Resize(OperationalTableColumns.Catalog, _tableColumns, columnKey, width))
        : Task.CompletedTask;
    Task IDataTableHost.AutoSizeColumnAsync(string columnKey)
    {
        // A measured width of zero or less leaves the column unchanged.
        var width = OperationalTable.MeasureColumnWidth(columnKey);
        return width > 0 ? ((IDataTableHost)this).SaveColumnWidthAsync(columnKey, width) : Task.CompletedTask;
    }
    /// <summary>
    /// The new layout is shown first and then saved. On success the normalised state is cached; on
    /// failure the layout still applies for this session.
    /// </summary>
    private async Task SaveTableColumnsAsync(IReadOnlyList<TableColumnLayout> columns)
    {
        _tableColumns = columns;
        RefreshOperationalMetricTable();
        var state = ToCustomizationState(columns);
        try
        {
            await _metricCustomizationService.SaveAsync(state);
            _metricCustomization = OperationalMetricCustomizationService.Normalize(state);
        }
        catch
        {
            // The UI has been updated; storage can retry on the next user action.
        }
    }
    /// <summary>
    /// The first option selects all groups; the rest are the distinct metric group names in catalog
    /// order.
    /// </summary>
    IReadOnlyList<string> IDataTableColumnGroupHost.GetColumnFilterOptions() => [
        "Все группы", .. OperationalMetricCatalog.All.Select(metric => metric.GroupName).Distinct(StringComparer.Ordinal)
    ];
    /// <summary>
    /// Read by BuildMetricRows only for the daily breakdown; in weekly and monthly views these
    /// metrics fill every column.
    /// </summary>
    private static readonly HashSet<string> PeriodOnlyMetricKeys = new(StringComparer.Ordinal)
    {
        // Periods are not at parity: rates computed per day are averages, a stock
        // captured today says nothing about an earlier day, and the discount's
        // typical value is no per-day fact either.
        "sizes_in_stock", // состав размеров на сегодня
        "tax_rate", // ставка — фиксированная доля цены, в развертке она не меняется
        "marketplace_discount" // средняя скидка — не поле снимка одного дня
    };

    /// <summary>
    /// Couples a card's single outer row with its metric rows. Metrics are materialized
    /// only when first requested, so collapsed cards do not create idle rows and formatted cells.
    /// </summary>
    private sealed class OperationalCard
    {
        /// <summary>
        /// Filled on the first access to MetricRows and kept for the card's lifetime.
        /// </summary>
        private IReadOnlyList<DataTableRow>? _metricRows;
        public required string Key { get; init; }
        public required DataTableRow Row { get; init; }
        /// <summary>
        /// Runs at most once per card through MetricRows, whose result is cached.
        /// </summary>
        public required Func<IReadOnlyList<DataTableRow>> MetricFactory { get; init; }
        public IReadOnlyList<DataTableRow> MetricRows => _metricRows ??= MetricFactory();
    }
}
