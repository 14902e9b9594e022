/*
 * Backs a price-monitoring screen. It loads tracked marketplace targets from
 * PriceMonitoringService and turns each one into a PriceMonitoringTargetRow that adds catalog
 * prices, a photo and per-size rows. It then filters and sorts those rows into VisibleTargets and
 * the DataTableModel that the view draws. Filtering runs in layers: the marketplace and store
 * pickers plus search text first, then per-column filters held in Table.Filters, then the chosen
 * column sort. Service and catalog change events are moved onto the captured
 * SynchronizationContext before state is reapplied. Refreshes, keyword edits and price pushes
 * share IsBusy, IsRefreshing and a set of in-flight target ids, so an overlapping request is
 * skipped rather than queued.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.Tables;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

/// <summary>
/// IDataTableHost lets the shared table control call back for sorting, filtering and column layout.
/// IDataTableColumnPresetHost stores presets under the same "price-promotions" scope that the
/// layout uses.
/// </summary>
public sealed class PriceMonitoringViewModel :
    INotifyPropertyChanged, IDisposable, IDataTableHost, IDataTableColumnPresetHost
{
    public PriceMonitoringViewModel(
        PriceMonitoringService service,
        ManualMarketplacePriceService manualPriceService,
        MarketplaceProductCatalogService catalogService,
        TableLayoutService tableLayoutService)
    {
        _service = service;
        _manualPriceService = manualPriceService;
        _catalogService = catalogService;
        _tableLayoutService = tableLayoutService;
        // Captures the context of the constructing thread, which the event handlers later compare
        // against and Post to. When it is null, events are applied on whatever thread raises them.
        _uiContext = SynchronizationContext.Current;
        Editor = new PriceMonitoringEditor();
        MarketplaceFilters =
        [
            new(null, "Все маркетплейсы"),
            new(MarketplaceKind.Wildberries, "Wildberries"),
            new(MarketplaceKind.Ozon, "Ozon")
        ];
        _selectedMarketplaceFilter = MarketplaceFilters[0];
        // Must follow the assignment above, because RebuildStoreFilters reads
        // SelectedMarketplaceFilter.Marketplace. It also sets _selectedStoreFilter to the
        // all-stores entry, so that field is not null after construction.
        RebuildStoreFilters();
        _service.StateChanged += Service_StateChanged;
        _catalogService.CatalogChanged += CatalogService_CatalogChanged;
    }

    /// <summary>
    /// Targets holds a row for every target in the last applied state, ordered by product name,
    /// mode and keyword. VisibleTargets is the filtered and sorted subset that feeds the table.
    /// Both are cleared and refilled, never patched in place.
    /// </summary>
    public ObservableCollection<PriceMonitoringTargetRow> Targets { get; } = [];
    public ObservableCollection<PriceMonitoringTargetRow> VisibleTargets { get; } = [];

    public PriceMonitoringEditor Editor { get; }
    public IReadOnlyList<PriceMonitoringMarketplaceFilterOption> MarketplaceFilters { get; }
    public ObservableCollection<MarketplaceStoreFilterOption> StoreFilters { get; } = [];
    /// <summary>
    /// Starts as the catalog's full layout. LoadTableLayoutAsync replaces it with the saved layout,
    /// and column edits and resizes replace it through SaveTableLayoutAsync.
    /// </summary>
    private IReadOnlyList<TableColumnLayout> _tableColumns = PriceMonitoringTableColumns.Catalog.FullLayout();
    public DataTableModel Table { get; } =
        new(PriceMonitoringTableColumns.Catalog, 0d, false);
    string IDataTableColumnPresetHost.ColumnPresetScopeKey => "price-promotions";
    Task<IReadOnlyList<TableColumnPreset>> IDataTableColumnPresetHost.LoadColumnPresetsAsync() =>
        _tableLayoutService.LoadPresetsAsync("price-promotions");
    Task IDataTableColumnPresetHost.SaveColumnPresetsAsync(IReadOnlyList<TableColumnPreset> presets) =>
        _tableLayoutService.SavePresetsAsync("price-promotions", presets);
    /// <summary>
    /// Empty, so the table offers no grouping.
    /// </summary>
    public IReadOnlyList<TableGroupingOption> GroupingOptions { get; } = Array.Empty<TableGroupingOption>();

    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetField reports a change only when the text differs, so assigning the same text
            // does not rebuild the rows.
            if (SetField(ref _searchText, value))
            {
                RebuildVisibleTargets();
            }
        }
    }

    public PriceMonitoringMarketplaceFilterOption SelectedMarketplaceFilter
    {
        get => _selectedMarketplaceFilter;
        set
        {
            // Null assignments are ignored. Store options are rebuilt before the rows, so a
            // selected store from another marketplace falls back to all stores before filtering
            // runs.
            if (value is not null && SetField(ref _selectedMarketplaceFilter, value))
            {
                RebuildStoreFilters();
                RebuildVisibleTargets();
            }
        }
    }

    public MarketplaceStoreFilterOption SelectedStoreFilter
    {
        get => _selectedStoreFilter;
        set
        {
            if (value is not null && SetField(ref _selectedStoreFilter, value))
            {
                RebuildVisibleTargets();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanRun and CanStartRefresh are computed from the flags, so their change
            // notifications are raised here by hand.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanRun));
                OnPropertyChanged(nameof(CanStartRefresh));
            }
        }
    }

    public bool CanRun => !IsBusy;

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            if (SetField(ref _isRefreshing, value))
            {
                OnPropertyChanged(nameof(CanStartRefresh));
                OnPropertyChanged(nameof(RefreshButtonText));
            }
        }
    }

    /// <summary>
    /// A refresh can start only when neither a refresh nor a busy operation (keyword save, price
    /// push, delete) is running.
    /// </summary>
    public bool CanStartRefresh => !IsRefreshing && !IsBusy;
    public string RefreshButtonText => IsRefreshing ? "Обновление идёт…" : "Запустить обновление";

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }
    /// <summary>
    /// The counts are taken over Targets, not VisibleTargets, so filters and search do not change
    /// them.
    /// </summary>
    public string TargetCountText => Targets.Count.ToString("N0");
    public string KeywordTargetCountText => Targets.Count(target => target.Target.Mode == PriceMonitoringMode.Keyword).ToString("N0");
    public string CompetitorTargetCountText => Targets.Count(target => target.Target.Mode == PriceMonitoringMode.Competitor).ToString("N0");
    public string LastUpdatedText
    {
        get
        {
            // Keeps the newest LastAttemptAt across all targets and skips targets that have none.
            // Example: attempts at 10:00 and 12:30 give 12:30, converted to local time and
            // formatted with ru-RU. If no target has an attempt, the text is empty.
            DateTimeOffset? latest = null;
            foreach (var target in Targets)
            {
                if (target.Target.LastAttemptAt is { } value && (latest is null || value > latest))
                {
                    latest = value;
                }
            }

            return latest is { } timestamp
                ? $"Обновлено {timestamp.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU"))}"
                : "";
        }
    }

    /// <summary>
    /// Applies the persisted state and then fills the editor's stores and catalog. The column
    /// layout is loaded separately by LoadTableLayoutAsync.
    /// </summary>
    public async Task InitializeAsync()
    {
        ApplyState(await _service.LoadAsync());
        PrepareEditor();
    }

    public void PrepareEditor()
    {
        Editor.SetStores(StoreCatalogService.GetStores());
        LoadEditorCatalog();
    }

    /// <summary>
    /// When the editor has no store chosen (empty StoreId), products from every Wildberries and
    /// Ozon store are combined. Otherwise only the chosen store is read. Stores of other
    /// marketplace kinds are never included.
    /// </summary>
    public void LoadEditorCatalog()
    {
        var selectedStore = Editor.StoreId;
        var catalog = new List<MarketplaceCatalogProduct>();
        foreach (var store in StoreCatalogService.GetStores())
        {
            if ((store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon) &&
                (selectedStore.Length == 0 || store.Id == selectedStore))
            {
                catalog.AddRange(ReadCatalog(store.Id));
            }
        }

        Editor.SetProductCatalog(catalog);
    }

    private IReadOnlyList<MarketplaceCatalogProduct> ReadCatalog(string storeId)
    {
        return _catalogService.GetAnalyticsCached(storeId);
    }

    /// <summary>
    /// _isAdding blocks a second add while the first is awaiting, and it is kept separate from
    /// IsBusy. If BuildTarget or AddTargetAsync throws, the exception message becomes the status
    /// and the editor details are kept. ClearDetails runs only after a successful add.
    /// </summary>
    public async Task AddAsync()
    {
        if (_isAdding)
        {
            return;
        }

        _isAdding = true;
        PriceMonitorTarget added;
        try
        {
            added = await _service.AddTargetAsync(Editor.BuildTarget());
            Editor.ClearDetails();
        }
        catch (Exception exception)
        {
            Status = exception.Message;
            return;
        }
        finally
        {
            _isAdding = false;
        }

        Status = "Отслеживание добавлено. Получаем первый замер…";

        // The first measurement runs without being awaited, so AddAsync returns once the target is
        // saved. CollectFirstAsync reports the outcome through Status later. It does not set
        // IsRefreshing; only the per-target marker is set.
        _ = CollectFirstAsync(added.Id);
    }

    private async Task CollectFirstAsync(string targetId)
    {
        // RefreshTargetAsync does not throw: a failure comes back as a null observation plus the
        // exception message.
        var (observation, error) = await RefreshTargetAsync(targetId);
        Status = observation is null ? error ?? "Не удалось получить цены." : ObservationStatus(observation);
    }

    /// <summary>
    /// Skipped while either flag is set. IsBusy covers only the keyword save and is cleared in
    /// finally. CollectAsync then sets IsRefreshing for the new measurement. When the save fails,
    /// the method returns without measuring.
    /// </summary>
    public async Task SetKeywordAsync(PriceMonitoringTargetRow row, string keyword)
    {
        if (IsBusy || IsRefreshing)
        {
            return;
        }

        try
        {
            IsBusy = true;
            Status = "Сохраняем новый запрос…";
            await _service.UpdateKeywordAsync(row.Id, keyword);
        }
        catch (Exception exception)
        {
            Status = exception.Message;
            return;
        }
        finally
        {
            IsBusy = false;
        }

        Status = "Запрос изменён. Получаем замер по новому запросу…";
        await CollectAsync(row);
    }

    /// <summary>
    /// Skips targets whose measurement is already in flight and groups the rest by marketplace.
    /// Each group becomes one sequential queue, so requests to the same marketplace go one at a
    /// time while different marketplaces run in parallel. Example: 3 Wildberries and 2 Ozon targets
    /// give two concurrent queues of 3 and 2.
    /// </summary>
    public async Task CollectAllAsync()
    {
        if (IsRefreshing || Targets.Count == 0)
        {
            return;
        }

        IsRefreshing = true;
        try
        {
            Status = "Обновляем цены всех добавленных товаров…";
            var results = await Task.WhenAll(Targets
                .Where(row => !_refreshingTargetIds.Contains(row.Id))
                .GroupBy(row => row.Target.Marketplace)
                .Select(group => RefreshQueueAsync(group.Select(row => row.Id).ToArray())));
            // Example: queue results (3, 3, null) and (2, 0, "timeout") sum to 5 total and 3
            // succeeded, and the first non-null error is "timeout", so the partial-update message
            // is shown. If every target was already in flight, both sums are 0 and the
            // full-success message with 0 of 0 appears.
            var total = results.Sum(result => result.Total);
            var succeeded = results.Sum(result => result.Succeeded);
            var error = results.Select(result => result.Error).FirstOrDefault(static error => error is not null);
            Status = succeeded == total
                ? $"Цены обновлены: {succeeded} из {total}."
                : succeeded == 0
                    ? $"Не удалось получить цены. {error ?? "Маркетплейс не вернул данные."}"
                    : $"Цены обновлены частично: {succeeded} из {total}. {error ?? "Часть запросов завершилась ошибкой."}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Awaits each target in order. A target counts as succeeded only when an observation came back
    /// with IsSuccessful. Only the first failure text is kept: the observation's Error, or the
    /// exception message when the call threw.
    /// </summary>
    private async Task<(int Total, int Succeeded, string? Error)> RefreshQueueAsync(
        IReadOnlyList<string> targetIds)
    {
        var total = 0;
        var succeeded = 0;
        string? firstError = null;
        foreach (var targetId in targetIds)
        {
            total++;
            var (observation, error) = await RefreshTargetAsync(targetId);
            if (observation?.IsSuccessful == true)
            {
                succeeded++;
            }
            else
            {
                firstError ??= observation?.Error ?? error;
            }
        }

        return (total, succeeded, firstError);
    }

    /// <summary>
    /// Skipped while any refresh is running or while this target is already in flight, for example
    /// from CollectFirstAsync.
    /// </summary>
    public async Task CollectAsync(PriceMonitoringTargetRow row)
    {
        if (IsRefreshing || _refreshingTargetIds.Contains(row.Id))
        {
            return;
        }

        IsRefreshing = true;
        try
        {
            Status = "Обновляем цену…";
            var (observation, error) = await RefreshTargetAsync(row.Id);
            Status = observation is null
                ? error ?? "Не удалось получить цены."
                : ObservationStatus(observation);
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// The id stays in _refreshingTargetIds until finally, so CollectAllAsync and CollectAsync skip
    /// it meanwhile. ApplyState also reads the set to restore the row marker if rows are rebuilt
    /// during the await. Exceptions are turned into (null, message), so callers handle failure as a
    /// value.
    /// </summary>
    private async Task<(PriceMonitorObservation? Observation, string? Error)> RefreshTargetAsync(
        string targetId)
    {
        _refreshingTargetIds.Add(targetId);
        MarkRefreshing(targetId, true);
        try
        {
            return (await _service.CollectAsync(targetId), null);
        }
        catch (Exception exception)
        {
            return (null, exception.Message);
        }
        finally
        {
            _refreshingTargetIds.Remove(targetId);
            MarkRefreshing(targetId, false);
        }
    }

    /// <summary>
    /// Updates every current row with this id. Rows that ApplyState creates later take the flag
    /// from _refreshingTargetIds instead.
    /// </summary>
    private void MarkRefreshing(string targetId, bool isRefreshing)
    {
        foreach (var row in Targets)
        {
            if (row.Id == targetId)
            {
                row.IsRefreshing = isRefreshing;
            }
        }
    }

    /// <summary>
    /// The four Set* methods differ only in the service call and the messages. SendPriceChangeAsync
    /// handles the busy flag, status and errors. Discount percents are shown in the status without
    /// decimals.
    /// </summary>
    public Task SetProductBasePriceAsync(PriceMonitoringTargetRow row, decimal basePrice)
    {
        return SendPriceChangeAsync(
            row,
            "Отправляем новую цену до скидки на маркетплейс…",
            cancellationToken => _manualPriceService.SetBasePriceAsync(
                row.Target, basePrice, cancellationToken),
            result => $"Цена до скидки отправлена в {row.MarketplaceText}, " +
                      $"итоговая цена {PriceMonitoringTargetRow.Money(result.RequestedPrice)}.");
    }

    public Task SetProductDiscountAsync(PriceMonitoringTargetRow row, decimal discountPercent)
    {
        return SendPriceChangeAsync(
            row,
            "Отправляем новую скидку продавца на маркетплейс…",
            cancellationToken => _manualPriceService.SetDiscountAsync(
                row.Target, discountPercent, cancellationToken),
            result => $"Скидка {discountPercent:0} % отправлена в {row.MarketplaceText}, " +
                      $"итоговая цена {PriceMonitoringTargetRow.Money(result.RequestedPrice)}.");
    }

    public Task SetSizeDiscountAsync(
        PriceMonitoringTargetRow row,
        PriceMonitoringSizeRow size,
        decimal discountPercent)
    {
        return SendPriceChangeAsync(
            row,
            $"Отправляем новую скидку размера «{size.Name}» на маркетплейс…",
            cancellationToken => _manualPriceService.SetSizeDiscountAsync(
                row.Target, size.SizeId, discountPercent, cancellationToken),
            result => $"Скидка {discountPercent:0} % размера «{size.Name}» " +
                      $"отправлена в {row.MarketplaceText}, " +
                      $"итоговая цена {PriceMonitoringTargetRow.Money(result.RequestedPrice)}.");
    }

    public Task SetSizeBasePriceAsync(
        PriceMonitoringTargetRow row,
        PriceMonitoringSizeRow size,
        decimal basePrice)
    {
        return SendPriceChangeAsync(
            row,
            $"Отправляем новую цену размера «{size.Name}» на маркетплейс…",
            cancellationToken => _manualPriceService.SetSizeBasePriceAsync(
                row.Target, size.SizeId, basePrice, cancellationToken),
            result => $"Цена размера «{size.Name}» отправлена в {row.MarketplaceText}, " +
                      $"итоговая цена {PriceMonitoringTargetRow.Money(result.RequestedPrice)}.");
    }

    /// <summary>
    /// Skipped only while IsBusy is set, so a price push can run during a measurement. The send
    /// uses CancellationToken.None and cannot be cancelled from here. An OperationId in the result
    /// is appended to the status. No measurement follows automatically; the status asks the user to
    /// refresh later.
    /// </summary>
    private async Task SendPriceChangeAsync(
        PriceMonitoringTargetRow row,
        string startStatus,
        Func<CancellationToken, Task<ManualMarketplacePriceUpdateResult>> send,
        Func<ManualMarketplacePriceUpdateResult, string> doneStatus)
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            Status = startStatus;
            var result = await send(CancellationToken.None);
            var operation = result.OperationId is { } operationId
                ? $" Номер операции WB: {operationId}."
                : "";
            Status = doneStatus(result) + operation +
                     " Применение может занять несколько минут; затем обновите замер.";
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Targets is not edited here. The deleted row disappears only when ApplyState runs with new
    /// state.
    /// </summary>
    public async Task DeleteAsync(PriceMonitoringTargetRow row)
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            await _service.DeleteTargetAsync(row.Id);
            Status = "Отслеживание цены удалено.";
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// State is applied inline when no UI context was captured or the event already arrives on it.
    /// Otherwise it is posted, so the ObservableCollection changes happen on that context. Posting
    /// is asynchronous, so the handler returns before the rows change.
    /// </summary>
    private void Service_StateChanged(
        object? sender,
        PriceMonitoringStateChangedEventArgs args)
    {
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            ApplyState(args.State);
            return;
        }

        _uiContext.Post(_ => ApplyState(args.State), null);
    }

    private void CatalogService_CatalogChanged(
        object? sender,
        MarketplaceCatalogChangedEventArgs args)
    {
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
        {
            ApplyCatalogChange(args.StoreId);
            return;
        }

        _uiContext.Post(_ => ApplyCatalogChange(args.StoreId), null);
    }

    /// <summary>
    /// A posted callback can run after Dispose, which _isDisposed stops. The editor catalog reloads
    /// only when the editor covers the changed store. The last state is reapplied only when one of
    /// its targets belongs to that store, so prices, photos and sizes are read again from the
    /// updated catalog.
    /// </summary>
    private void ApplyCatalogChange(string storeId)
    {
        if (_isDisposed)
        {
            return;
        }

        if (Editor.HandlesStore(storeId))
        {
            LoadEditorCatalog();
        }

        if (_lastState?.Targets.Any(target => target.StoreId == storeId) == true)
        {
            ApplyState(_lastState);
        }
    }

    /// <summary>
    /// Rebuilds every row from scratch. Each target gets its newest observation by CollectedAt, or
    /// null when it has none. Catalog prices of zero or less become null. Size price editing is on
    /// for every Ozon target and, on Wildberries, only when the catalog item has EditableSizePrice.
    /// Stores missing from the store list are shown as "Неизвестный".
    /// </summary>
    private void ApplyState(PriceMonitoringState state)
    {
        _lastState = state;
        var storeNames = StoreCatalogService.GetStores()
            .ToDictionary(store => store.Id, store => store.Name, StringComparer.Ordinal);

        Targets.Clear();
        foreach (var target in state.Targets
                     .OrderBy(target => target.ProductName)
                     .ThenBy(target => target.Mode)
                     .ThenBy(target => target.Keyword))
        {
            var observation = state.Observations
                .Where(observation => observation.TargetId == target.Id)
                .OrderByDescending(observation => observation.CollectedAt)
                .FirstOrDefault();
            var catalogItem = _catalogService.FindMarketplaceItem(target.StoreId, target.ProductId);
            var currentPrice = catalogItem is { CurrentPrice: > 0m }
                ? catalogItem.CurrentPrice
                : default(decimal?);
            var pricingBasePrice = catalogItem is { BasePrice: > 0m }
                ? catalogItem.BasePrice
                : default(decimal?);
            var vendorCode = catalogItem?.VendorCode ?? "";
            var row = new PriceMonitoringTargetRow(
                target,
                observation,
                storeNames.GetValueOrDefault(target.StoreId) ?? "Неизвестный",
                currentPrice,
                vendorCode,
                ResolvePhotoUrl(target),
                pricingBasePrice,
                target.Marketplace == MarketplaceKind.Ozon ||
                (catalogItem?.EditableSizePrice ?? false),
                BuildSizeRows(target, catalogItem));
            // Rows rebuilt while a measurement is in flight keep their refreshing marker.
            row.IsRefreshing = _refreshingTargetIds.Contains(target.Id);
            Targets.Add(row);
        }

        // Store options are rebuilt before the rows, so MatchesSectionFilters sees a valid store
        // selection. The count and last-update texts are computed properties, so their change is
        // raised explicitly.
        RebuildStoreFilters();
        RebuildVisibleTargets();
        OnPropertyChanged(nameof(TargetCountText));
        OnPropertyChanged(nameof(KeywordTargetCountText));
        OnPropertyChanged(nameof(CompetitorTargetCountText));
        OnPropertyChanged(nameof(LastUpdatedText));
    }

    /// <summary>
    /// Marketplaces other than Wildberries and Ozon get no size rows.
    /// </summary>
    private IReadOnlyList<PriceMonitoringSizeRow> BuildSizeRows(
        PriceMonitorTarget target,
        MarketplaceCatalogProduct? product)
    {
        return target.Marketplace switch
        {
            MarketplaceKind.Wildberries => BuildWildberriesSizeRows(product),
            MarketplaceKind.Ozon => BuildOzonSizeRows(target),
            _ => []
        };
    }

    /// <summary>
    /// Makes one row per variant whose Id parses as a plain integer and skips the others. The first
    /// barcode, if any, becomes the label. Wildberries size rows are never flagged as the tracked
    /// item.
    /// </summary>
    private static IReadOnlyList<PriceMonitoringSizeRow> BuildWildberriesSizeRows(
        MarketplaceCatalogProduct? product)
    {
        if (product is null)
        {
            return [];
        }

        var result = new List<PriceMonitoringSizeRow>(product.Variants.Count);
        foreach (var variant in product.Variants)
        {
            if (!TryReadSizeId(variant.Id, out var sizeId))
            {
                continue;
            }

            var barcode = variant.Barcodes.FirstOrDefault() ?? "";
            result.Add(new PriceMonitoringSizeRow(
                sizeId,
                variant.Name,
                variant.SecondaryName,
                barcode.Length > 0 ? "Баркод " + barcode : "",
                variant.BasePrice,
                variant.CurrentPrice,
                product.EditableSizePrice,
                false,
                false));
        }

        return result;
    }

    /// <summary>
    /// Finds the Ozon card in the analytics cache that has a variant matching the tracked SKU by id
    /// or barcode, ignoring case. Each variant of that card becomes a size row. Prices come from
    /// the plain-cache card whose ProductId equals the variant id when they are positive, else from
    /// the variant. Example: tracked 123 with variants "123" and "456" gives two rows, and "123" is
    /// flagged.
    /// </summary>
    private IReadOnlyList<PriceMonitoringSizeRow> BuildOzonSizeRows(PriceMonitorTarget target)
    {
        var trackedSku = target.ProductId.ToString(CultureInfo.InvariantCulture);
        var ozonCard = _catalogService
            .GetAnalyticsCached(target.StoreId)
            .FirstOrDefault(card =>
                card.Marketplace == MarketplaceKind.Ozon &&
                card.Variants.Any(variant => IsSameItem(variant, trackedSku)));
        if (ozonCard is null)
        {
            return [];
        }

        var cardsByItemId = new Dictionary<string, MarketplaceCatalogProduct>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in _catalogService.GetCached(target.StoreId))
        {
            // With duplicate ProductIds, ignoring case, the first card wins.
            cardsByItemId.TryAdd(card.ProductId, card);
        }

        var result = new List<PriceMonitoringSizeRow>(ozonCard.Variants.Count);
        foreach (var variant in ozonCard.Variants)
        {
            if (!TryReadSizeId(variant.Id, out var sizeId))
            {
                continue;
            }

            var sizeCard = cardsByItemId.GetValueOrDefault(variant.Id);
            result.Add(new PriceMonitoringSizeRow(
                sizeId,
                variant.Name,
                variant.SecondaryName,
                "SKU " + variant.Id,
                sizeCard is { BasePrice: > 0m } ? sizeCard.BasePrice : variant.BasePrice,
                sizeCard is { CurrentPrice: > 0m } ? sizeCard.CurrentPrice : variant.CurrentPrice,
                true,
                IsSameItem(variant, trackedSku),
                true));
        }

        return result;
    }

    private static bool IsSameItem(MarketplaceCatalogVariant variant, string article) =>
        string.Equals(variant.Id, article, StringComparison.OrdinalIgnoreCase) ||
        variant.Barcodes.Contains(article, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// NumberStyles.None accepts digits only, so "123" parses while "-1", " 12" and "12a" fail.
    /// Values beyond the long range also fail.
    /// </summary>
    private static bool TryReadSizeId(string value, out long sizeId) =>
        long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out sizeId);

    /// <summary>
    /// Starts from the target's stored image URL and takes the first analytics card whose numeric
    /// id matches and whose ImageUrl is not blank. The row shows whatever GetCachedImageUrl returns
    /// for that URL.
    /// </summary>
    private string ResolvePhotoUrl(PriceMonitorTarget target)
    {
        var rowPhotoUrl = target.ProductImageUrl;
        var storeCard = _catalogService.GetAnalyticsCached(target.StoreId);
        foreach (var card in storeCard)
        {
            if (card.TryGetNumericProductId(out var productId) &&
                productId == target.ProductId &&
                !string.IsNullOrWhiteSpace(card.ImageUrl))
            {
                rowPhotoUrl = card.ImageUrl;
                break;
            }
        }

        var resolvedPhotoUrl = _catalogService.GetCachedImageUrl(rowPhotoUrl);
        // When the lookup returns the URL unchanged, a prefetch is requested for it.
        if (string.Equals(resolvedPhotoUrl, rowPhotoUrl, StringComparison.Ordinal))
        {
            _catalogService.PrefetchImage(rowPhotoUrl);
        }

        return resolvedPhotoUrl;
    }

    /// <summary>
    /// Lists Wildberries and Ozon stores under the chosen marketplace, ordered by marketplace and
    /// then by name ignoring case, behind an all-stores entry with an empty id. The current store
    /// selection is kept when its id is still listed; otherwise it falls back to all stores.
    /// </summary>
    private void RebuildStoreFilters()
    {
        // _selectedStoreFilter is still null when the constructor makes the first call.
        var selectedId = _selectedStoreFilter?.StoreId ?? "";
        var marketplace = SelectedMarketplaceFilter.Marketplace;
        var options = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => !marketplace.HasValue || store.Marketplace == marketplace.Value)
            .OrderBy(store => store.Marketplace)
            .ThenBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        StoreFilters.Clear();
        StoreFilters.Add(new MarketplaceStoreFilterOption("", "Все магазины"));
        foreach (var option in options)
        {
            StoreFilters.Add(new MarketplaceStoreFilterOption(option.Id, option.DisplayName));
        }

        // Written to the field directly, bypassing the setter, so no row rebuild is triggered
        // here. The notification is raised by hand.
        _selectedStoreFilter = StoreFilters.FirstOrDefault(option => option.StoreId == selectedId)
                               ?? StoreFilters[0];
        OnPropertyChanged(nameof(SelectedStoreFilter));
    }

    /// <summary>
    /// A null marketplace and a blank store id both mean any. The search text is matched by the row
    /// itself.
    /// </summary>
    private bool MatchesSectionFilters(PriceMonitoringTargetRow target)
    {
        if (SelectedMarketplaceFilter.Marketplace is { } marketplace &&
            target.Target.Marketplace != marketplace)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId) &&
            target.Target.StoreId != SelectedStoreFilter.StoreId)
        {
            return false;
        }

        return target.Matches(SearchText);
    }

    /// <summary>
    /// Order matters: section filters first, then column filters, then the sort. The table is
    /// redrawn from the result.
    /// </summary>
    private void RebuildVisibleTargets()
    {
        VisibleTargets.Clear();
        foreach (var target in SortForTable(Targets.Where(MatchesSectionFilters).Where(MatchesColumnFilters)))
        {
            VisibleTargets.Add(target);
        }

        RebuildTable();
    }

    private static string ObservationStatus(PriceMonitorObservation observation) =>
        observation.IsSuccessful
            ? "Новый замер цены сохранён."
            : observation.Error ?? "Не удалось получить цены.";

    /// <summary>
    /// Returns whether the value changed, so setters can rebuild dependent state only on a real
    /// change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Unsubscribing stops new events. _isDisposed stops callbacks that were already posted.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        _service.StateChanged -= Service_StateChanged;
        _catalogService.CatalogChanged -= CatalogService_CatalogChanged;
    }
    private readonly PriceMonitoringService _service;
    private readonly ManualMarketplacePriceService _manualPriceService;
    private readonly MarketplaceProductCatalogService _catalogService;
    private readonly SynchronizationContext? _uiContext;
    private string _searchText = "";
    private PriceMonitoringMarketplaceFilterOption _selectedMarketplaceFilter = null!;
    private MarketplaceStoreFilterOption _selectedStoreFilter = null!;
    private bool _isBusy;
    private bool _isRefreshing;
    private bool _isAdding;
    /// <summary>
    /// Ordinal set of target ids with a measurement in flight. It survives ApplyState rebuilds.
    /// </summary>
    private readonly HashSet<string> _refreshingTargetIds = new(StringComparer.Ordinal);
    private bool _isDisposed;
    private string _status = "Добавьте товар для мониторинга цен. Автосбор выполняется каждые 4 часа.";
    /// <summary>
    /// Kept so a catalog change can rebuild the rows without reloading state from the service.
    /// </summary>
    private PriceMonitoringState? _lastState;
    public event PropertyChangedEventHandler? PropertyChanged;
    DataTableModel IDataTableHost.Table => Table;
    private readonly TableLayoutService _tableLayoutService;
    /// <summary>
    /// Null means no sort. Otherwise it holds a column key and direction, set only for sortable
    /// columns.
    /// </summary>
    private (string Key, bool Descending)? _tableSort;
    private bool _showPriceDifference;

    /// <summary>
    /// Only toggles the difference labels inside cells. Rows are not refiltered, just redrawn.
    /// </summary>
    public bool ShowPriceDifference
    {
        get => _showPriceDifference;
        set
        {
            if (_showPriceDifference == value)
            {
                return;
            }

            _showPriceDifference = value;
            OnPropertyChanged();
            RebuildTable();
        }
    }
    /// <summary>
    /// Replaces the columns with the saved "price-promotions" section, resolved against the column
    /// catalog.
    /// </summary>
    public async Task LoadTableLayoutAsync()
    {
        _tableColumns = TableLayoutService.Section(
            await _tableLayoutService.LoadAsync(),
            "price-promotions",
            PriceMonitoringTableColumns.Catalog).Columns;
        RebuildTable();
    }
    /// <summary>
    /// Headers are built from the visible layout columns, with names and flags taken from the
    /// catalog and the current filter and sort state.
    /// </summary>
    private void RebuildTable()
    {
        var catalog = PriceMonitoringTableColumns.Catalog;
        var visible = TableLayoutPolicy.Visible(_tableColumns);
        Table.SetColumns(visible.Select(column => new DataTableColumn
        {
            Key = column.Key,
            Name = catalog.Require(column.Key).DisplayName,
            Description = catalog.Require(column.Key).Description,
            ValueKind = catalog.Require(column.Key).ValueKind,
            IsFrozen = column.IsFrozen == true, Width = column.Width,
            IsFilterable = catalog.Require(column.Key).IsFilterable,
            IsFilterActive = Table.Filters.IsActive(column.Key),
            IsSorted = _tableSort?.Key == column.Key,
            SortDescending = _tableSort?.Descending == true
        }).ToArray());
        // Expanded row keys are captured before SetRows replaces the rows, so size expansion
        // survives filtering, sorting and state refreshes.
        var expandedRowKeys = Table.Rows
            .Where(row => row.IsExpanded)
            .Select(row => row.RowKey)
            .ToHashSet(StringComparer.Ordinal);
        Table.SetRows(VisibleTargets.Select(target =>
            BuildRow(target, visible, expandedRowKeys)));
        // The empty placeholder is shown only when no target passes the filters.
        Table.EmptyVisibility = VisibleTargets.Count == 0
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }
    private DataTableRow BuildRow(
        PriceMonitoringTargetRow target, IReadOnlyList<TableColumnLayout> columns,
        IReadOnlySet<string> expandedRowKeys)
    {
        // The row key combines a fixed prefix with the target id and is used both for the
        // expansion lookup and for cell navigation.
        var rowKey = "target:" + target.Id;
        var cells = columns.Select((column, index) =>
            new PriceMonitoringCell
            {
                Text = CellText(target, column.Key),
                ChangeText = ShowPriceDifference && target.HasDifference(column.Key)
                    ? target.DifferenceText(column.Key) : "",
                ChangeSignal = target.DifferenceSignal(column.Key), Width = column.Width,
                IsFrozen = column.IsFrozen == true, NavigationRowKey = rowKey,
                NavigationColumnIndex = index, TemplateKey = column.Key, Row = target
            }).ToArray();
        Func<IReadOnlyList<DataTableRow>>? sizeRows = target.HasSizes
            ? () => target.Sizes
                .Select((size, sizeIndex) => (DataTableRow)new DataTableRow(
                    "",
                    columns.Select((column, index) =>
                        new PriceMonitoringCell
                        {
                            Text = SizeCellText(size, column.Key),
                            Width = column.Width,
                            IsFrozen = column.IsFrozen == true,
                            NavigationRowKey = $"{rowKey}\u001Fsize:{sizeIndex}",
                            NavigationColumnIndex = index,
                            TemplateKey = SizeTemplateKey(column.Key),
                            Row = target,
                            Size = size
                        })
                        .ToArray(),
                    chromeWidth: 0)
                {
                    DrawsScrollingCells = true
                })
                .ToArray()
            : null;
        // The row's expansion and target.IsSizesExpanded start from the captured state.
        var expanded = expandedRowKeys.Contains(rowKey);
        target.IsSizesExpanded = expanded;
        // CanExpand is off, so expansion changes through ToggleSizeRows rather than the table's
        // own expander.
        var row = new DataTableRow(
            rowKey,
            cells,
            target.HasSizes ? target.Sizes.Count : 0,
            sizeRows,
            expanded,
            "Размеры",
            chromeWidth: 0)
        {
            CanExpand = false,
            Model = target,
            DrawsScrollingCells = true
        };
        // Mirrors later expansion changes back onto the target so the row model stays in step with
        // the table row.
        row.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(DataTableRow.IsExpanded))
            {
                target.IsSizesExpanded = row.IsExpanded;
            }
        };
        return row;
    }

    /// <summary>
    /// Matches the top-level row whose first cell refers to this exact target object; size rows are
    /// skipped because their cells carry a Size. A target object replaced by a later ApplyState no
    /// longer matches, and nothing happens.
    /// </summary>
    public void ToggleSizeRows(PriceMonitoringTargetRow target)
    {
        foreach (var tableRow in Table.Rows)
        {
            if (tableRow.Cells.Count > 0 &&
                tableRow.Cells[0] is PriceMonitoringCell cell &&
                cell.Size is null &&
                ReferenceEquals(cell.Row, target))
            {
                tableRow.IsExpanded = !tableRow.IsExpanded;
                return;
            }
        }
    }

    /// <summary>
    /// Size rows fill only the product, base price, discount and portal price columns; every other
    /// column is blank.
    /// </summary>
    private static string SizeCellText(PriceMonitoringSizeRow size, string key) => key switch
    {
        "price_product" => size.Label,
        "price_current" => size.BasePriceText,
        "price_discount" => size.DiscountPercentText,
        "price_portal" => size.CurrentPriceText,
        _ => ""
    };

    /// <summary>
    /// Size cells get their own template keys. The portal price column and all other columns get an
    /// empty key.
    /// </summary>
    private static string SizeTemplateKey(string key) => key switch
    {
        "price_product" => "size_product",
        "price_current" => "size_current",
        "price_discount" => "size_discount",
        _ => ""
    };

    /// <summary>
    /// Unmatched keys go to MarketColumnText, and the same text drives filtering and sorting.
    /// </summary>
    private static string CellText(PriceMonitoringTargetRow target, string key) => key switch
    {
        "price_product" => target.ProductName,
        "price_store" => target.StoreName,
        "price_current" => target.BasePriceText,
        "price_discount" => target.DiscountPercentText,
        "price_portal" => target.PortalCardPriceText,
        "price_source" => target.SourceOnlyText,
        _ => target.MarketColumnText(key)
    };
    /// <summary>
    /// Clicking cycles the sort: a new column starts descending, descending becomes ascending, and
    /// ascending clears the sort. Example: three clicks on the same column give descending,
    /// ascending, then none.
    /// </summary>
    Task IDataTableHost.ToggleSortAsync(string columnKey)
    {
        if (!IsSortableColumn(columnKey))
        {
            return Task.CompletedTask;
        }

        _tableSort = _tableSort is { } sort && sort.Key == columnKey
            ? sort.Descending ? (columnKey, false) : null
            : (columnKey, true);
        RebuildVisibleTargets();
        return Task.CompletedTask;
    }
    Task IDataTableHost.SetSortAsync(string columnKey, bool descending)
    {
        if (!IsSortableColumn(columnKey))
        {
            return Task.CompletedTask;
        }

        _tableSort = (columnKey, descending);
        RebuildVisibleTargets();
        return Task.CompletedTask;
    }
    Task IDataTableHost.ResetSortAsync()
    {
        if (_tableSort is null)
        {
            return Task.CompletedTask;
        }

        _tableSort = null;
        RebuildVisibleTargets();
        return Task.CompletedTask;
    }
    private static bool IsSortableColumn(string columnKey) =>
        PriceMonitoringTableColumns.Catalog.Find(columnKey)?.IsSortable == true;
    /// <summary>
    /// Text columns list the distinct values of section-filtered rows. When no text filter is set,
    /// all those values count as selected. Numeric columns get no value list, only their numeric
    /// filter.
    /// </summary>
    TableColumnFilterState IDataTableHost.GetColumnFilter(string columnKey)
    {
        var definition = PriceMonitoringTableColumns.Catalog.Require(columnKey);
        var values = definition.ValueKind == TableValueKind.Text
            ? ColumnFilterValues(columnKey) : Array.Empty<string>();
        return new TableColumnFilterState(
            definition.Key, definition.DisplayName, definition.ValueKind, values,
            Table.Filters.TextFilter(columnKey)
            ?? values.ToHashSet(StringComparer.CurrentCultureIgnoreCase),
            Table.Filters.NumericFilter(columnKey));
    }
    void IDataTableHost.ApplyTextFilter(string columnKey, IReadOnlyCollection<string> selectedValues)
    {
        // The number of available values is passed along with the selection.
        Table.Filters.SetText(columnKey, selectedValues, ColumnFilterValues(columnKey).Count);
        RebuildVisibleTargets();
    }
    void IDataTableHost.ApplyNumericFilter(string columnKey, TableNumericFilter filter)
    {
        Table.Filters.SetNumeric(columnKey, filter);
        RebuildVisibleTargets();
    }
    void IDataTableHost.ClearColumnFilter(string columnKey)
    {
        if (!Table.Filters.IsActive(columnKey))
        {
            return;
        }

        Table.Filters.Clear(columnKey);
        RebuildVisibleTargets();
    }
    /// <summary>
    /// Clears the column filters and rebuilds only if any were active, then clears the search text.
    /// That setter rebuilds on its own if the text changed.
    /// </summary>
    void IDataTableHost.ClearAllFilters()
    {
        var removed = Table.Filters.HasAny;
        Table.Filters.ClearAll();
        if (removed)
        {
            RebuildVisibleTargets();
        }

        SearchText = "";
    }
    /// <summary>
    /// Values come from rows passing the marketplace, store and search filters, with column filters
    /// ignored. A column's list therefore still shows values that other column filters hide.
    /// </summary>
    private IReadOnlyList<string> ColumnFilterValues(string columnKey) =>
        Targets.Where(MatchesSectionFilters)
            .Select(target => CellText(target, columnKey))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    /// <summary>
    /// A row passes only if it matches every active filter. Keys unknown to the catalog are
    /// ignored. For numeric columns, cell text that fails to parse fails the filter.
    /// </summary>
    internal bool MatchesColumnFilters(PriceMonitoringTargetRow target)
    {
        foreach (var key in Table.Filters.ActiveKeys())
        {
            var definition = PriceMonitoringTableColumns.Catalog.Find(key);
            if (definition is null)
            {
                continue;
            }

            var text = CellText(target, key);
            var matched = definition.ValueKind != TableValueKind.Text
                ? TableNumericText.Parse(text, definition.ValueKind) is { } value &&
                  Table.Filters.MatchesNumeric(key, value)
                : Table.Filters.MatchesText(key, text);
            if (!matched)
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// With no sort or an unknown key, the input order is kept: product name, mode, keyword, as
    /// built by ApplyState.
    /// </summary>
    internal IEnumerable<PriceMonitoringTargetRow> SortForTable(
        IEnumerable<PriceMonitoringTargetRow> targets)
    {
        if (_tableSort is not { } sort ||
            PriceMonitoringTableColumns.Catalog.Find(sort.Key) is not { } definition)
        {
            return targets;
        }

        if (definition.ValueKind == TableValueKind.Text)
        {
            return sort.Descending
                ? targets.OrderByDescending(target => CellText(target, sort.Key), StringComparer.CurrentCultureIgnoreCase)
                : targets.OrderBy(target => CellText(target, sort.Key), StringComparer.CurrentCultureIgnoreCase);
        }

        // Unparseable cells sort last in both directions. Example: ascending over 5, blank and 2
        // gives 2, 5, blank.
        return sort.Descending
            ? targets.OrderByDescending(target =>
                TableNumericText.Parse(CellText(target, sort.Key), definition.ValueKind) ?? decimal.MinValue)
            : targets.OrderBy(target =>
                TableNumericText.Parse(CellText(target, sort.Key), definition.ValueKind) ?? decimal.MaxValue);
    }
    /// <summary>
    /// Returns every column in layout order, hidden ones included, so the editor can show them
    /// again.
    /// </summary>
    IReadOnlyList<DataTableColumnEditorRow> IDataTableHost.GetColumnEditorRows()
    {
        var catalog = PriceMonitoringTableColumns.Catalog;
        return TableLayoutPolicy.Order(_tableColumns).Select(column => new DataTableColumnEditorRow
        {
            Key = column.Key,
            Name = catalog.Require(column.Key).DisplayName,
            Description = catalog.Require(column.Key).Description,
            IsVisible = column.IsVisible,
            IsFrozen = column.IsFrozen == true,
            Width = column.Width
        }).ToArray();
    }
    /// <summary>
    /// If the edit hides every column, the product column is forced visible, so the table always
    /// keeps at least one column.
    /// </summary>
    Task IDataTableHost.SaveColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        var edits = rows.Select(row => row.ToEdit()).ToArray();
        if (!edits.Any(edit => edit.IsVisible))
        {
            edits = edits
                .Select(edit => edit.Key == "price_product" ? edit with { IsVisible = true } : edit)
                .ToArray();
        }

        return SaveTableLayoutAsync(TableLayoutPolicy.ApplyEditorOrder(
            PriceMonitoringTableColumns.Catalog, _tableColumns, edits));
    }
    Task IDataTableHost.SaveColumnWidthAsync(string columnKey, double width) => SaveTableLayoutAsync(
        TableLayoutPolicy.Resize(PriceMonitoringTableColumns.Catalog, _tableColumns, columnKey, width));
    Task IDataTableHost.AutoSizeColumnAsync(string columnKey)
    {
        var width = Table.MeasureColumnWidth(columnKey);
        // !(width > 0) rejects zero, negative and NaN measurements.
        return !(width > 0) ? Task.CompletedTask
            : ((IDataTableHost)this).SaveColumnWidthAsync(columnKey, width);
    }
    /// <summary>
    /// The new layout is applied and the table redrawn before the save is awaited, so the view
    /// updates without waiting for storage.
    /// </summary>
    private async Task SaveTableLayoutAsync(IReadOnlyList<TableColumnLayout> columns)
    {
        _tableColumns = columns;
        RebuildTable();
        await _tableLayoutService.SaveSectionAsync("price-promotions", new TableSectionLayout { Columns = columns });
    }
}
