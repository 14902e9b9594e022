/*
 * Drives bulk campaign actions for the primary Wildberries store from a page. LoadAsync resolves
 * that store and its token. It then fills Campaigns with the non-deleted campaigns, their conflict
 * findings and automation settings, and Products with catalog items that have a numeric WB id.
 * Each bulk action goes through RunOperationAsync, which reads the checked rows when the call
 * runs, calls the service inside RunAsync and then reloads. RunAsync owns the busy flag, the
 * status text and the one cancellation source that Cancel and Dispose signal, so only one load or
 * bulk action runs at a time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Security;

namespace SelmeBex.ViewModels;

/// <summary>
/// Bulk actions over the Wildberries campaigns of the primary WB store: create one campaign per
/// product, rename, pause or start, change placements or products, and recreate.
/// </summary>
public sealed class WbCampaignBulkOperationsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Owned by this view model: Dispose disposes it.
    /// </summary>
    private readonly WbCampaignBulkOperationsService _service;
    private readonly TokenVaultService _tokenVault;
    private readonly WbAdvertisingAutomationStore _automationStore;
    private readonly MarketplaceProductCatalogService _productCatalog;
    /// <summary>
    /// Non-null only while RunAsync is running; it is created and disposed there.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private string _storeId = "";
    /// <summary>
    /// Set by LoadAsync; while it is empty CanRun stays false and every bulk action returns without
    /// doing anything.
    /// </summary>
    private string _token = "";
    private string _status = "Загрузите кампании, чтобы выполнить массовое действие.";
    private bool _isBusy;
    /// <summary>
    /// Starts from the request type's own default template.
    /// </summary>
    private string _nameTemplate = new PromotionBulkCreateRequest().NameTemplate;
    private double _startBudgetRubles;
    private bool _startAfterCreation;
    /// <summary>
    /// The search placement is on by default and recommendations are off.
    /// </summary>
    private bool _search = true;
    private bool _recommendations;
    /// <summary>
    /// Once set, RunAsync refuses any new work.
    /// </summary>
    private bool _disposed;

    public WbCampaignBulkOperationsViewModel(
        WbCampaignBulkOperationsService service,
        TokenVaultService tokenVault,
        WbAdvertisingAutomationStore automationStore,
        MarketplaceProductCatalogService productCatalog)
    {
        _service = service;
        _tokenVault = tokenVault;
        _automationStore = automationStore;
        _productCatalog = productCatalog;
    }

    public ObservableCollection<WbBulkCampaignRow> Campaigns { get; } = [];
    public ObservableCollection<WbBulkProductOption> Products { get; } = [];

    public string Status { get => _status; private set => SetField(ref _status, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanRun depends on IsBusy, so its change is raised only when IsBusy really changes.
            if (SetField(ref _isBusy, value)) OnPropertyChanged(nameof(CanRun));
        }
    }

    /// <summary>
    /// _token does not notify, so LoadAsync raises CanRun itself after changing it.
    /// </summary>
    public bool CanRun => !IsBusy && _token.Length > 0;
    /// <summary>
    /// A null from binding is stored as an empty string.
    /// </summary>
    public string NameTemplate { get => _nameTemplate; set => SetField(ref _nameTemplate, value ?? ""); }
    public double StartBudgetRubles { get => _startBudgetRubles; set => SetField(ref _startBudgetRubles, value); }
    public bool StartAfterCreation { get => _startAfterCreation; set => SetField(ref _startAfterCreation, value); }
    public bool Search { get => _search; set => SetField(ref _search, value); }
    public bool Recommendations { get => _recommendations; set => SetField(ref _recommendations, value); }

    public async Task LoadAsync()
    {
        // Picks a WB store from all saved stores using the active store's id; the result is null
        // when there is none.
        var store = AdvertisingStoreContextPolicy.ResolvePrimaryStore(
            StoreCatalogService.GetStores(), StoreCatalogService.GetActiveStore()?.Id, MarketplaceKind.Wildberries);
        _storeId = store?.Id ?? "";
        // A store with no saved token counts as having no token.
        _token = _storeId.Length == 0 ? "" : _tokenVault.Load(_storeId) ?? "";
        OnPropertyChanged(nameof(CanRun));
        // Without a token both lists are emptied and no request is made.
        if (_token.Length == 0)
        {
            Campaigns.Clear();
            Products.Clear();
            Status = "Добавьте магазин Wildberries и его API-токен в настройках.";
            return;
        }
        await RunAsync("Загружаю кампании…", async cancellationToken =>
        {
            var campaigns = await _service.LoadCampaignsAsync(_token, cancellationToken);
            // Several settings for one campaign collapse to the last one returned; for example,
            // two entries for campaign 77 keep the second.
            var automation = (await _automationStore.GetForStoreAsync(_storeId))
                .GroupBy(setting => setting.CampaignId)
                .ToDictionary(group => group.Key, group => group.Last());
            // A lookup returns an empty sequence for a campaign with no findings, so each row gets
            // an array, possibly an empty one.
            var diagnostics = PromotionCampaignConflictAnalyzer.Analyze(campaigns)
                .ToLookup(item => item.CampaignId);
            Campaigns.Clear();
            // Deleted campaigns still take part in the conflict analysis above, but they get no
            // row.
            foreach (var campaign in campaigns.Where(campaign => campaign.Status != PromotionCampaignStatus.Deleted))
            {
                // A campaign with no saved setting gets a new one bound to this store and
                // campaign.
                Campaigns.Add(new WbBulkCampaignRow(
                    campaign,
                    diagnostics[campaign.Id].ToArray(),
                    automation.GetValueOrDefault(campaign.Id) ?? new PromotionAutomationSetting { StoreId = _storeId, CampaignId = campaign.Id }));
            }
            Products.Clear();
            foreach (var product in _productCatalog.GetCached(_storeId))
            {
                // NumberStyles.None accepts digits only: "101" gives 101, while " 101", "-5" and
                // non-numeric ids fail to parse, and "0" is skipped by the positive check.
                if (!long.TryParse(product.ProductId, NumberStyles.None, CultureInfo.InvariantCulture, out var nmId) || nmId <= 0) continue;
                Products.Add(new WbBulkProductOption
                {
                    NmId = nmId,
                    DisplayName = string.IsNullOrWhiteSpace(product.Name) ? product.VendorCode : $"{product.Name} · {nmId}",
                });
            }
            // RunAsync puts this text into Status.
            return $"Кампаний: {Campaigns.Count:N0}, товаров: {Products.Count:N0}.";
        });
    }

    /// <summary>
    /// The budget is converted from the bound double to decimal; the product ids and flags are read
    /// when the lambda runs, not when the method is called.
    /// </summary>
    public Task CreateOnePerProductAsync() => RunOperationAsync("Создаю кампании…", (progress, cancellationToken) =>
        _service.CreateOnePerProductAsync(_token, new PromotionBulkCreateRequest
        {
            NameTemplate = NameTemplate,
            NmIds = SelectedProductIds(),
            Search = Search,
            Recommendations = Recommendations,
            StartBudgetRubles = (decimal)StartBudgetRubles,
            StartAfterCreation = StartAfterCreation,
        }, progress, cancellationToken));

    public Task RenameSelectedAsync() => RunOperationAsync("Переименовываю кампании…", (progress, cancellationToken) =>
        _service.RenameAsync(_token, SelectedCampaigns(), NameTemplate, progress, cancellationToken));

    public Task SetSelectedPausedAsync(bool paused) => RunOperationAsync(paused ? "Ставлю кампании на паузу…" : "Запускаю кампании…", (progress, cancellationToken) =>
        _service.SetPausedAsync(_token, SelectedCampaigns(), paused, progress, cancellationToken));

    /// <summary>
    /// This service call takes no progress reporter, so Status keeps the start text until the call
    /// ends.
    /// </summary>
    public Task UpdateSelectedPlacementsAsync() => RunOperationAsync("Меняю места размещения…", (_, cancellationToken) =>
        _service.UpdatePlacementsAsync(_token, SelectedCampaigns(), Search, Recommendations, cancellationToken));

    /// <summary>
    /// Adding puts the selection into the additions and leaves the removals empty; removing does
    /// the reverse.
    /// </summary>
    public Task UpdateSelectedProductsAsync(bool add) => RunOperationAsync("Меняю товары кампаний…", (progress, cancellationToken) =>
        _service.UpdateProductsAsync(_token, SelectedCampaigns(), add ? SelectedProductIds() : [], add ? [] : SelectedProductIds(), progress, cancellationToken));

    public Task RecreateSelectedAsync() => RunOperationAsync("Пересоздаю кампании…", (progress, cancellationToken) =>
        _service.RecreateAsync(_token, SelectedCampaigns(), NameTemplate, progress, cancellationToken));

    /// <summary>
    /// Pause or start of one campaign of a store, chosen in the workspace; the result carries the
    /// campaign's new status and a warning when only the local save failed.
    /// </summary>
    public Task<WbCampaignStateResult> SetCampaignPausedAsync(string storeId, long campaignId, bool paused)
        => _service.SetCampaignPausedAsync(storeId, campaignId, paused, CancellationToken.None);

    /// <summary>
    /// Does nothing when no work is running.
    /// </summary>
    public void Cancel() => _cancellation?.Cancel();

    /// <summary>
    /// Copied into an array when the operation starts, so ticks changed afterwards do not affect
    /// that call.
    /// </summary>
    private PromotionCampaign[] SelectedCampaigns() =>
        Campaigns.Where(row => row.IsSelected).Select(row => row.Campaign).ToArray();

    private long[] SelectedProductIds() =>
        Products.Where(option => option.IsSelected).Select(option => option.NmId).ToArray();

    /// <summary>
    /// Runs one bulk call, shows its summary and reloads the campaigns, since every call changes
    /// them on the WB side.
    /// </summary>
    private async Task RunOperationAsync(
        string startText,
        Func<IProgress<string>, CancellationToken, Task<PromotionBulkOperationResult>> operation)
    {
        // With no token, or with work already running, nothing happens and Status stays unchanged.
        if (!CanRun) return;
        PromotionBulkOperationResult? result = null;
        await RunAsync(startText, async cancellationToken =>
        {
            // Progress<T> posts each message to the synchronization context captured when it is
            // created, so service progress updates Status there.
            result = await operation(new Progress<string>(message => Status = message), cancellationToken);
            return result.Summary;
        });
        // result stays null when the call failed or was cancelled; Status then keeps the error or
        // cancellation text set by RunAsync, and no reload happens.
        if (result is null) return;
        // At most three error messages are appended; with five errors, only the first three follow
        // the summary.
        var summary = result.Errors.Count == 0
            ? result.Summary
            : result.Summary + " " + string.Join(" ", result.Errors.Take(3));
        // The reload overwrites Status with counts, so the summary is set again after it. IsBusy
        // is already false here, so the reload is not refused.
        await LoadAsync();
        Status = summary;
    }

    private async Task RunAsync(string startText, Func<CancellationToken, Task<string>> work)
    {
        // A call made while busy or after disposal returns without touching Status.
        if (IsBusy || _disposed) return;
        IsBusy = true;
        // A new source is created for each run, so a Cancel from an earlier run does not carry
        // over.
        _cancellation = new CancellationTokenSource();
        Status = startText;
        try
        {
            // The text returned by the work replaces the start text; progress messages in between
            // also land in Status.
            Status = await work(_cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            Status = "Действие отменено.";
        }
        catch (Exception error)
        {
            Status = $"Ошибка: {error.Message}";
        }
        finally
        {
            // The source is disposed and cleared before IsBusy drops, so a Cancel after the run
            // finds null.
            _cancellation.Dispose();
            _cancellation = null;
            IsBusy = false;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Signals a running call; RunAsync disposes the source itself when that call unwinds.
        _cancellation?.Cancel();
        _service.Dispose();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns whether the value changed, which IsBusy uses to raise CanRun as well.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
