/*
 * Backs a settings screen that edits marketplace store profiles, their API secrets, currency and
 * taxation, plus app-wide preferences, and exposes all of it as bindable properties with change
 * notifications. Store data flows from StoreCatalogService into the form through
 * RefreshActiveStore and LoadStore. It flows back out through PersistCurrentStore, while tokens
 * and Performance secrets go to TokenVaultService keyed by store id. Two flags, _isLoadingStore
 * and _isLoadingTaxation, mark programmatic loads so that setters skip side effects such as
 * reselecting a store or suggesting a tax rate. InitializeAsync must run before the per-store
 * auto-save methods do anything, and Dispose detaches the handler that keeps the synchronization
 * status list current.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Security;
using SelmeBex.Services;
using SelmeBex.Services.Synchronization;
using SelmeBex.Services.Security;

namespace SelmeBex.ViewModels;

/// <summary>
/// Implements INotifyPropertyChanged for binding, and IDisposable only to unsubscribe from the
/// ApiSynchronizationStatusService.Changed event that the constructor subscribes to.
/// </summary>
public sealed class SettingsViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly UserPreferencesService _preferencesService;
    private readonly TokenVaultService _tokenVault;
    private readonly ApiSynchronizationStatusService _synchronizationStatusService;
    private readonly InitialStoreSyncProgressService _initialSyncProgressService;
    /// <summary>
    /// Captured in the constructor so that status events can be handled on the context that built
    /// the view model; when it is null, refreshes run on whatever thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    /// <summary>
    /// Set by the first InitializeAsync call. Later calls only refresh synchronization statuses,
    /// and SaveSelectedStoreCurrency and SaveSelectedStoreTaxation refuse to run until it is true.
    /// </summary>
    private bool _initialized;
    private bool _isChangingApiKey;
    /// <summary>
    /// Id of the store the form is editing. Null means a save creates a new store with a fresh id,
    /// and it also decides whether an empty form is a no-op in PersistCurrentStore.
    /// </summary>
    private string? _editingStoreId;
    /// <summary>
    /// Describes the token stored in the vault for the selected store, not the text currently in
    /// Token; it is recomputed by RefreshStoredApiKeyStatus.
    /// </summary>
    private StoreApiKeyStatus _apiKeyStatus = StoreApiKeyStatus.Empty;
    private StoreProfile? _selectedStore;
    private string _storeName = string.Empty;
    /// <summary>
    /// True while RefreshActiveStore or BeginAddStore assigns SelectedStore, so the setter neither
    /// calls StoreCatalogService.SelectStore nor reloads the form. It also blocks the currency
    /// auto-save.
    /// </summary>
    private bool _isLoadingStore;
    private int _marketplaceIndex;
    private bool _useAutomaticCurrency = true;
    private int _currencyIndex;
    /// <summary>
    /// Holds either an empty value or a code that StoreCurrencyPolicy supports, normalized by
    /// SetDetectedCurrency.
    /// </summary>
    private string _detectedCurrencyCode = string.Empty;
    private string _clientId = string.Empty;
    private string _campaignId = string.Empty;
    private string _performanceClientId = string.Empty;
    private string _performanceClientSecret = string.Empty;
    private string _token = string.Empty;
    /// <summary>
    /// Zero-based position in HistoryYearOptions, so the default 1 means two years of history.
    /// </summary>
    private int _historyYearsIndex = 1;
    private bool _saveToken = true;
    private int _storeTaxSystemIndex;
    private double _storeTaxRatePercent = 6;
    private double _storeVatRatePercent = 20;
    /// <summary>
    /// Raised by SetStoreTaxation so that setting the tax system index during a load keeps the
    /// stored rate instead of replacing it with a suggested one.
    /// </summary>
    private bool _isLoadingTaxation;
    /// <summary>
    /// These three fallbacks hold taxation from user preferences. They are used for new stores and
    /// for stores that lack their own values, and they are filled in InitializeAsync.
    /// </summary>
    private TaxSystemOption _fallbackTaxSystem;
    private double _fallbackTaxRatePercent = 6;
    private double _fallbackVatRatePercent = 20;
    private bool _includePaidStorage = true;
    private double _buyerCommunicationSyncIntervalMinutes = 15;
    /// <summary>
    /// Starts from the theme already applied, so the first binding shows it without calling
    /// AppThemeService.Set again.
    /// </summary>
    private int _themeIndex = (int)AppThemeService.Current;
    private bool _isSaving;
    private string _status = "Настройки ещё не сохранены.";
    private string _tokenExpirationText = "После вставки токена здесь появится дата окончания его действия.";

    public SettingsViewModel(
        UserPreferencesService preferencesService,
        TokenVaultService tokenVault,
        ApiSynchronizationStatusService synchronizationStatusService,
        InitialStoreSyncProgressService initialSyncProgressService)
    {
        _preferencesService = preferencesService;
        _tokenVault = tokenVault;
        _synchronizationStatusService = synchronizationStatusService;
        _initialSyncProgressService = initialSyncProgressService;
        // Read here, so the view model must be constructed on the thread whose context should
        // receive the status refreshes.
        _uiContext = SynchronizationContext.Current;
        // While subscribed, the service's event holds a reference to this instance until Dispose
        // detaches the handler.
        _synchronizationStatusService.Changed += SynchronizationStatusService_Changed;
    }

    public bool IsChangingApiKey
    {
        get => _isChangingApiKey;
        private set => SetField(ref _isChangingApiKey, value);
    }
    /// <summary>
    /// Depends on both IsSaving and SelectedStore, so it is raised from both setters and from
    /// RefreshStoredApiKeyStatus.
    /// </summary>
    public bool CanChangeApiKey => !IsSaving && SelectedStore is not null;

    public string ApiKeyStatusText => _apiKeyStatus.Text;
    /// <summary>
    /// These flags stay false without a selected store even when _apiKeyStatus carries a severity,
    /// so an empty selection shows no badge.
    /// </summary>
    public bool IsApiKeyStatusSuccess => SelectedStore is not null && _apiKeyStatus.IsSuccess;
    public bool IsApiKeyStatusWarning => SelectedStore is not null && _apiKeyStatus.IsWarning;
    public bool IsApiKeyStatusCritical => SelectedStore is not null && _apiKeyStatus.IsCritical;

    /// <summary>
    /// Reloads the selected store from its saved profile, which discards unsaved edits. It also
    /// forces SaveToken on so the new key is kept in the vault on save. It does nothing without a
    /// selection.
    /// </summary>
    public void BeginChangeApiKey()
    {
        if (SelectedStore is not { } store)
        {
            return;
        }

        IsChangingApiKey = true;
        LoadStore(store);
        SaveToken = true;
        UpdateTokenExpirationText();
        Status = store.Marketplace == MarketplaceKind.Ozon
            ? "Измените название, API-Key Ozon или ключи рекламы."
            : "Измените название или вставьте новый токен WB.";
    }

    /// <summary>
    /// Leaves edit mode and reloads the list and form from the catalog, discarding whatever was
    /// typed.
    /// </summary>
    public void CancelChangeApiKey()
    {
        IsChangingApiKey = false;
        RefreshActiveStore();
    }

    /// <summary>
    /// Evaluates the vault token of the selected store together with its ClientId, not the unsaved
    /// Token text; with no selection the status is Empty. Every property derived from _apiKeyStatus
    /// is then notified.
    /// </summary>
    private void RefreshStoredApiKeyStatus()
    {
        _apiKeyStatus = SelectedStore is { } store
            ? StoreApiKeyStatusPolicy.Evaluate(store.Marketplace, _tokenVault.Load(store.Id), store.ClientId)
            : StoreApiKeyStatus.Empty;
        OnPropertyChanged(nameof(ApiKeyStatusText));
        OnPropertyChanged(nameof(IsApiKeyStatusSuccess));
        OnPropertyChanged(nameof(IsApiKeyStatusWarning));
        OnPropertyChanged(nameof(IsApiKeyStatusCritical));
        OnPropertyChanged(nameof(CanChangeApiKey));
    }

    public ObservableCollection<StoreProfile> Stores { get; } = [];
    public ObservableCollection<ApiSynchronizationStatusRow> ApiSynchronizationStatuses { get; } = [];
    /// <summary>
    /// Changes to the collection do not raise these two properties, so RefreshActiveStore notifies
    /// them after it rebuilds Stores.
    /// </summary>
    public bool HasStores => Stores.Count > 0;
    public bool HasNoStores => !HasStores;
    public IReadOnlyList<string> CurrencyCodes { get; } = StoreCurrencyPolicy.SelectableCodes;
    public IReadOnlyList<string> TaxSystemTitles { get; } = StoreTaxationPolicy.SystemTitles;

    public string StoreName
    {
        get => _storeName;
        set => SetField(ref _storeName, value);
    }

    public int MarketplaceIndex
    {
        get => _marketplaceIndex;
        set
        {
            // Clamps to the two marketplace indexes, so 5 becomes 1 and -1 becomes 0. A
            // marketplace change can lower HistoryYearsMaximum: with HistoryYearsIndex 1 (two
            // years) and a new maximum of 1, the index drops to 0. The token text is recomputed
            // because UpdateTokenExpirationText branches on the marketplace.
            if (SetField(ref _marketplaceIndex, Math.Clamp(value, 0, 1)))
            {
                OnPropertyChanged(nameof(CurrentMarketplace));
                OnPropertyChanged(nameof(HistoryYearsMaximum));
                OnPropertyChanged(nameof(HistoryYearOptions));
                if (HistoryYears > HistoryYearsMaximum)
                {
                    HistoryYearsIndex = HistoryYearsMaximum - 1;
                }
                UpdateTokenExpirationText();
            }
        }
    }

    public int CurrencyIndex
    {
        get => _currencyIndex;
        set
        {
            // Clamped to the CurrencyCodes range so that CurrencyStatusText and the save methods
            // can index the list directly.
            if (SetField(ref _currencyIndex, Math.Clamp(value, 0, CurrencyCodes.Count - 1)))
            {
                OnPropertyChanged(nameof(CurrencyStatusText));
            }
        }
    }

    public bool UseAutomaticCurrency
    {
        get => _useAutomaticCurrency;
        set
        {
            if (!SetField(ref _useAutomaticCurrency, value))
            {
                return;
            }

            // Switching to manual preselects the detected code when there is one. Switching back
            // to automatic leaves CurrencyIndex as it is.
            if (!value && StoreCurrencyPolicy.IsSupported(_detectedCurrencyCode))
            {
                CurrencyIndex = FindCurrencyIndex(_detectedCurrencyCode);
            }

            OnPropertyChanged(nameof(CanSelectCurrency));
            OnPropertyChanged(nameof(CurrencyStatusText));
        }
    }

    public bool CanSelectCurrency => HasStores && !UseAutomaticCurrency;

    public string CurrencyStatusText
    {
        get
        {
            // In automatic mode, the selected code is the one the text names as in use until a
            // currency is detected.
            var selectedCode = CurrencyCodes[CurrencyIndex];
            if (UseAutomaticCurrency)
            {
                return StoreCurrencyPolicy.IsSupported(_detectedCurrencyCode)
                    ? $"Определено по финансовому API: {_detectedCurrencyCode}. " +
                        "Финансовые суммы для расчётов пересчитываются в RUB."
                    : $"Валюта определится после получения финансового отчёта. До этого используется {selectedCode}.";
            }

            var detectedText = StoreCurrencyPolicy.IsSupported(_detectedCurrencyCode)
                ? $" API определил {_detectedCurrencyCode}."
                : string.Empty;
            return $"Выбрано вручную: {selectedCode}.{detectedText} " +
                "Явная валюта в финансовом API всегда проверяется, чтобы не смешивать суммы.";
        }
    }

    /// <summary>
    /// Casts the index straight to MarketplaceKind, so the enum order must match the 0 and 1
    /// indexes that the checks in this class rely on.
    /// </summary>
    public MarketplaceKind CurrentMarketplace => (MarketplaceKind)MarketplaceIndex;

    public string ClientId
    {
        get => _clientId;
        set => SetField(ref _clientId, value);
    }

    public string CampaignId
    {
        get => _campaignId;
        set => SetField(ref _campaignId, value);
    }

    public string PerformanceClientId
    {
        get => _performanceClientId;
        set => SetField(ref _performanceClientId, value);
    }

    public string PerformanceClientSecret
    {
        get => _performanceClientSecret;
        set => SetField(ref _performanceClientSecret, value);
    }

    public StoreProfile? SelectedStore
    {
        get => _selectedStore;
        set
        {
            if (!SetField(ref _selectedStore, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanRenameStore));
            OnPropertyChanged(nameof(CanDeleteStore));
            OnPropertyChanged(nameof(CanChangeApiKey));
            // A user selection records the store as active in the catalog and loads it into the
            // form. Assignments made under _isLoadingStore, and clearing to null, skip both steps.
            if (!_isLoadingStore && value is not null)
            {
                StoreCatalogService.SelectStore(value.Id);
                LoadStore(value);
            }
        }
    }

    public string Token
    {
        get => _token;
        set
        {
            if (SetField(ref _token, value))
            {
                UpdateTokenExpirationText();
            }
        }
    }

    /// <summary>
    /// Gives one entry per selectable year; for example, a maximum of 3 gives 1, 2, 3. It is
    /// rebuilt on each read and raised when MarketplaceIndex changes.
    /// </summary>
    public IReadOnlyList<int> HistoryYearOptions =>
        Enumerable.Range(1, HistoryYearsMaximum).ToArray();

    public int HistoryYearsIndex
    {
        get => _historyYearsIndex;
        // Clamped against the current marketplace maximum, so index 4 with a maximum of 3 becomes
        // 2.
        set => SetField(ref _historyYearsIndex, Math.Clamp(value, 0, HistoryYearsMaximum - 1));
    }

    public int HistoryYears => HistoryYearsIndex + 1;

    /// <summary>
    /// Evaluated on each read for today's date and the current marketplace index.
    /// </summary>
    public int HistoryYearsMaximum => MarketplaceHistoryPolicy.GetMaximumSelectableYears(
        (MarketplaceKind)MarketplaceIndex, DateOnly.FromDateTime(DateTime.Today));

    public bool SaveToken
    {
        get => _saveToken;
        set => SetField(ref _saveToken, value);
    }

    public int StoreTaxSystemIndex
    {
        get => _storeTaxSystemIndex;
        set
        {
            // Clamped to the title list. A user-driven change replaces the tax rate with the
            // policy's suggestion for the new system, while loads through SetStoreTaxation keep
            // the stored rate.
            var normalized = Math.Clamp(value, 0, StoreTaxationPolicy.SystemTitles.Count - 1);
            if (!SetField(ref _storeTaxSystemIndex, normalized))
            {
                return;
            }

            if (!_isLoadingTaxation)
            {
                StoreTaxRatePercent = StoreTaxationPolicy.SuggestRatePercent(
                    StoreTaxationPolicy.FromIndex(normalized));
            }
            OnPropertyChanged(nameof(StoreTaxationHint));
        }
    }

    public double StoreTaxRatePercent
    {
        get => _storeTaxRatePercent;
        set => SetField(ref _storeTaxRatePercent, value);
    }

    public double StoreVatRatePercent
    {
        get => _storeVatRatePercent;
        set => SetField(ref _storeVatRatePercent, value);
    }

    /// <summary>
    /// Chooses the hint by the calculation mode of the selected system; it is raised whenever
    /// StoreTaxSystemIndex changes.
    /// </summary>
    public string StoreTaxationHint =>
        StoreTaxationPolicy.FromIndex(StoreTaxSystemIndex).ToCalculationMode()
            == TaxCalculationMode.IncomeMinusExpenses
            ? "Для Д−Р из налоговой базы вычитаются себестоимость и внешние расходы."
            : "Налог считается по данным этого магазина: у каждого кабинета своя система.";

    public bool IncludePaidStorage
    {
        get => _includePaidStorage;
        set => SetField(ref _includePaidStorage, value);
    }

    public double BuyerCommunicationSyncIntervalMinutes
    {
        get => _buyerCommunicationSyncIntervalMinutes;
        set => SetField(ref _buyerCommunicationSyncIntervalMinutes, value);
    }

    public int ThemeIndex
    {
        get => _themeIndex;
        set
        {
            // Clamped to 0 or 1 and applied at once through AppThemeService.Set, without waiting
            // for a save.
            var normalized = Math.Clamp(value, 0, 1);
            if (SetField(ref _themeIndex, normalized))
            {
                AppThemeService.Set((AppThemePreference)normalized);
            }
        }
    }

    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            // Every Can* property depends on IsSaving, so each one is raised here when the flag
            // flips.
            if (SetField(ref _isSaving, value))
            {
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(CanRenameStore));
                OnPropertyChanged(nameof(CanDeleteStore));
                OnPropertyChanged(nameof(CanChangeApiKey));
            }
        }
    }

    public bool CanSave => !IsSaving;

    public bool CanRenameStore => !IsSaving && SelectedStore is not null;
    public bool CanDeleteStore => !IsSaving && SelectedStore is not null;

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public string TokenExpirationText
    {
        get => _tokenExpirationText;
        private set => SetField(ref _tokenExpirationText, value);
    }

    /// <summary>
    /// Changed only through SetWbTokenExpirationValidity, which raises the notification.
    /// </summary>
    public bool HasValidWbTokenExpiration { get; private set; }

    /// <summary>
    /// The first call loads preferences, sets and applies the taxation fallbacks, copies app-wide
    /// options, then builds the store list and form. The fallbacks are set before
    /// RefreshActiveStore so that a store lacking its own taxation loads them. Later calls only
    /// refresh the synchronization list.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            RefreshSynchronizationStatuses();
            return;
        }

        // Set before the await, so a second call made while loading takes the early-return branch
        // instead of loading twice.
        _initialized = true;
        var preferences = await _preferencesService.LoadAsync();
        ThemeIndex = (int)AppThemeService.Current;
        _fallbackTaxSystem = StoreTaxationPolicy.FromIndex(preferences.ResolveTaxSystemIndex());
        _fallbackTaxRatePercent = StoreTaxationPolicy.NormalizeRatePercent(preferences.TaxRatePercent);
        _fallbackVatRatePercent = StoreTaxationPolicy.NormalizeVatRatePercent(preferences.VatRatePercent);
        ResetStoreTaxation();
        IncludePaidStorage = preferences.IncludePaidStorage;
        SaveToken = preferences.SaveToken;
        BuyerCommunicationSyncIntervalMinutes = preferences.BuyerCommunicationSyncIntervalMinutes;
        RefreshSynchronizationStatuses();
        RefreshActiveStore();
        // Status reflects the loaded Token. A token whose expiry cannot be read fails
        // TryGetExpiration and falls through to the loaded message.
        if (Token.Length == 0)
        {
            Status = "Укажите персональный токен WB во вкладке «Токен WB».";
        }
        else if (WbTokenInspector.TryGetExpiration(Token, out var expiresAt)
            && WbTokenInspector.IsExpired(expiresAt))
        {
            Status = "Токен просрочен. Данные не собираются — обновите токен.";
        }
        else
        {
            Status = "Настройки загружены.";
        }
    }

    public void SetStatus(string status) => Status = status;

    /// <summary>
    /// Rebuilds Stores from the catalog and reselects the active store by ordinal id match, under
    /// _isLoadingStore so the setter does not write the selection back. LoadStore is then called
    /// explicitly because the setter skips its reload while that flag is set.
    /// </summary>
    public void RefreshActiveStore()
    {
        var stores = StoreCatalogService.GetStores();
        var activeStore = StoreCatalogService.GetActiveStore();

        _isLoadingStore = true;
        try
        {
            Stores.Clear();
            foreach (var store in stores)
            {
                Stores.Add(store);
            }

            // A null active store, or one whose id is not in the rebuilt list, leaves nothing
            // selected.
            SelectedStore = activeStore is null
                ? null
                : Stores.FirstOrDefault(store => string.Equals(store.Id, activeStore.Id, StringComparison.Ordinal));
        }
        finally
        {
            _isLoadingStore = false;
        }

        if (SelectedStore is not null)
        {
            LoadStore(SelectedStore);
        }
        else
        {
            // With no store selected, the form is cleared and Token falls back to the vault entry
            // that has no store id.
            _editingStoreId = null;
            StoreName = string.Empty;
            SetDetectedCurrency(string.Empty);
            UseAutomaticCurrency = true;
            CurrencyIndex = 0;
            ClientId = string.Empty;
            CampaignId = string.Empty;
            PerformanceClientId = string.Empty;
            PerformanceClientSecret = string.Empty;
            Token = _tokenVault.Load() ?? string.Empty;
            RefreshStoredApiKeyStatus();
        }

        // Raised unconditionally because rebuilding Stores does not notify these derived
        // properties.
        OnPropertyChanged(nameof(CanRenameStore));
        OnPropertyChanged(nameof(CanDeleteStore));
        OnPropertyChanged(nameof(CanChangeApiKey));
        OnPropertyChanged(nameof(HasStores));
        OnPropertyChanged(nameof(HasNoStores));
        OnPropertyChanged(nameof(CanSelectCurrency));
    }

    /// <summary>
    /// Clears the selection and fills the form with defaults for a new store. A null
    /// _editingStoreId makes the next save create a new id, and the name is the first unused one
    /// from SuggestStoreName.
    /// </summary>
    public void BeginAddStore(MarketplaceKind marketplace = MarketplaceKind.Wildberries)
    {
        _isLoadingStore = true;
        try
        {
            SelectedStore = null;
        }
        finally
        {
            _isLoadingStore = false;
        }

        IsChangingApiKey = false;
        _editingStoreId = null;
        StoreName = SuggestStoreName(marketplace);
        // Set before Token and HistoryYearsIndex so that their expiry text and clamping use the
        // new marketplace.
        MarketplaceIndex = (int)marketplace;
        SetDetectedCurrency(string.Empty);
        UseAutomaticCurrency = true;
        CurrencyIndex = 0;
        ClientId = string.Empty;
        CampaignId = string.Empty;
        PerformanceClientId = string.Empty;
        PerformanceClientSecret = string.Empty;
        Token = string.Empty;
        // Called explicitly because the Token and MarketplaceIndex setters refresh the text only
        // when their values change.
        UpdateTokenExpirationText();
        // Index 1 requests two years; the setter clamps it down if the new marketplace allows
        // fewer.
        HistoryYearsIndex = 1;
        SaveToken = true;
        ResetStoreTaxation();
        Status = marketplace == MarketplaceKind.Wildberries
            ? "Введите персональный токен WB."
            : "Введите Client-Id и API-Key Ozon.";
        OnPropertyChanged(nameof(CanRenameStore));
        OnPropertyChanged(nameof(CanDeleteStore));
        OnPropertyChanged(nameof(CanChangeApiKey));
    }

    /// <summary>
    /// Returns false without a selection or while saving. Catalog failures are reported through
    /// Status and also return false. IsSaving brackets the call so the UI disables other store
    /// actions meanwhile.
    /// </summary>
    public bool RenameSelectedStore(string name)
    {
        if (!CanRenameStore || SelectedStore is not { } store)
        {
            return false;
        }

        try
        {
            IsSaving = true;
            var renamed = StoreCatalogService.RenameStore(store.Id, name);
            RefreshActiveStore();
            Status = $"Магазин переименован в «{renamed.Name}».";
            return true;
        }
        catch (Exception error)
        {
            Status = $"Не удалось переименовать магазин: {error.Message}";
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Removes both vault secrets for the store before deleting its catalog entry. It then reloads
    /// the list, which selects whatever the catalog now reports as active. Status uses the store
    /// captured before deletion.
    /// </summary>
    public void DeleteSelectedStore()
    {
        if (IsSaving || SelectedStore is not { } store)
        {
            return;
        }

        _tokenVault.Delete(store.Id);
        _tokenVault.DeleteOzonPerformanceSecret(store.Id);
        StoreCatalogService.DeleteStore(store.Id);
        RefreshActiveStore();
        Status = $"Магазин «{store.Name}» удалён.";
    }

    /// <summary>
    /// Performs a full save: it validates, reads the WB expiry (throwing for an expired token),
    /// persists the store if the form holds one, then writes app-wide preferences. Any exception
    /// ends in an error Status, and steps already completed are not undone.
    /// </summary>
    public async Task SaveAsync()
    {
        if (IsSaving)
        {
            return;
        }

        try
        {
            IsSaving = true;
            Validate();
            var tokenExpiresAt = ReadTokenExpiration();
            var savedStore = PersistCurrentStore(tokenExpiresAt);
            // Validate has already ensured the interval is a whole number from 5 to 1440, so
            // Convert.ToInt32 does no rounding here.
            await _preferencesService.UpdateAsync(current => current with
            {
                IncludePaidStorage = IncludePaidStorage,
                SaveToken = SaveToken,
                TokenExpiresAt = tokenExpiresAt,
                BuyerCommunicationSyncIntervalMinutes =
                    Convert.ToInt32(BuyerCommunicationSyncIntervalMinutes)
            });

            // When no store was saved, the token goes to the vault entry without a store id. That
            // entry is removed when saving is off or the token is blank.
            if (savedStore is null)
            {
                if (SaveToken && !string.IsNullOrWhiteSpace(Token))
                {
                    _tokenVault.Save(Token);
                }
                else
                {
                    _tokenVault.Delete();
                }
            }

            Status = BuildSavedStatus("Настройки сохранены.", savedStore, tokenExpiresAt);
        }
        catch (Exception error)
        {
            Status = $"Ошибка: {error.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Store-only save used while adding a store or changing a key. An empty form is an error here
    /// rather than a no-op, and app preferences are not written. The Status wording depends on
    /// IsChangingApiKey, which is read before it is cleared.
    /// </summary>
    public bool SaveCurrentStore()
    {
        if (IsSaving)
        {
            return false;
        }

        try
        {
            IsSaving = true;
            Validate();
            var tokenExpiresAt = ReadTokenExpiration();
            var savedStore = PersistCurrentStore(tokenExpiresAt)
                ?? throw new InvalidOperationException("Не заполнены данные магазина.");
            var action = IsChangingApiKey
                ? $"Магазин «{savedStore.Name}» сохранён."
                : $"Магазин «{savedStore.Name}» подключён.";
            IsChangingApiKey = false;
            Status = BuildSavedStatus(action, savedStore, tokenExpiresAt);
            return true;
        }
        catch (Exception error)
        {
            Status = $"Ошибка: {error.Message}";
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Currency auto-save: writes the form's currency code and mode while taking every other value
    /// from the stored profile, so unsaved edits elsewhere in the form are not included. The guards
    /// keep it from firing during initialization, store loads or another save.
    /// </summary>
    public bool SaveSelectedStoreCurrency()
    {
        if (!_initialized || _isLoadingStore || IsSaving || SelectedStore is not { } store)
        {
            return false;
        }

        try
        {
            IsSaving = true;
            StoreCatalogService.SaveStore(
                store.Id,
                store.Name,
                store.TokenExpiresAt,
                store.Marketplace,
                store.ClientId,
                store.CampaignId,
                store.PerformanceClientId,
                CurrencyCodes[CurrencyIndex],
                store.HistoryYears,
                UseAutomaticCurrency,
                store.DetectedCurrencyCode,
                store.TaxSystem,
                store.TaxRatePercent,
                store.VatRatePercent);
            RefreshActiveStore();
            Status = "Изменения валюты сохранены автоматически.";
            return true;
        }
        catch (Exception error)
        {
            Status = $"Не удалось сохранить валюту: {error.Message}";
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Taxation auto-save. Besides the shared guards, it returns false silently while
    /// SetStoreTaxation is loading or when either rate is NaN. Out-of-range rates caught by
    /// ValidateTaxation are reported through Status.
    /// </summary>
    public bool SaveSelectedStoreTaxation()
    {
        if (!_initialized
            || _isLoadingStore
            || _isLoadingTaxation
            || IsSaving
            || double.IsNaN(StoreTaxRatePercent)
            || double.IsNaN(StoreVatRatePercent)
            || SelectedStore is not { } store)
        {
            return false;
        }

        try
        {
            IsSaving = true;
            ValidateTaxation();
            StoreCatalogService.UpdateTaxation(
                store.Id,
                StoreTaxationPolicy.FromIndex(StoreTaxSystemIndex),
                StoreTaxRatePercent,
                StoreVatRatePercent);
            RefreshActiveStore();
            Status = $"Налогообложение магазина «{store.Name}» сохранено.";
            return true;
        }
        catch (Exception error)
        {
            Status = $"Не удалось сохранить налогообложение: {error.Message}";
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Returns null when no token will be stored or the marketplace index is not 0. Validate runs
    /// first and rejects unreadable WB tokens, so GetExpiration receives one it can read. An
    /// expired token throws, which stops the save before PersistCurrentStore writes anything.
    /// </summary>
    private DateTimeOffset? ReadTokenExpiration()
    {
        if (!SaveToken || string.IsNullOrWhiteSpace(Token) || MarketplaceIndex != 0)
        {
            return null;
        }

        var expiresAt = WbTokenInspector.GetExpiration(Token);
        if (WbTokenInspector.IsExpired(expiresAt))
        {
            throw new InvalidOperationException(
                $"Этот токен просрочен {expiresAt.ToLocalTime():dd.MM.yyyy}. " +
                "Создайте новый токен WB и вставьте его сюда.");
        }

        return expiresAt;
    }

    /// <summary>
    /// Returns null and writes nothing when no store is being edited and both name and token are
    /// blank. Otherwise it stores or removes the token and Performance secret in the vault under
    /// the store id, then saves the profile. With SaveToken off, both secrets are deleted even for
    /// an existing store.
    /// </summary>
    private StoreProfile? PersistCurrentStore(DateTimeOffset? tokenExpiresAt)
    {
        if (_editingStoreId is null && string.IsNullOrWhiteSpace(StoreName) && string.IsNullOrWhiteSpace(Token))
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(StoreName))
        {
            throw new InvalidOperationException("Укажите название магазина.");
        }

        var isNew = _editingStoreId is null;
        // New stores get a 32-character hexadecimal id from the Guid N format.
        var storeId = _editingStoreId ?? Guid.NewGuid().ToString("N");
        if (SaveToken && !string.IsNullOrWhiteSpace(Token))
        {
            _tokenVault.Save(storeId, Token);
        }
        else
        {
            _tokenVault.Delete(storeId);
        }

        if (SaveToken && !string.IsNullOrWhiteSpace(PerformanceClientSecret))
        {
            _tokenVault.SaveOzonPerformanceSecret(storeId, PerformanceClientSecret);
        }
        else
        {
            _tokenVault.DeleteOzonPerformanceSecret(storeId);
        }

        // Taxation is passed as the name of the enum value returned by FromIndex; currency and
        // history come from the clamped form indexes.
        var store = StoreCatalogService.SaveStore(
            storeId,
            StoreName,
            tokenExpiresAt,
            (MarketplaceKind)MarketplaceIndex,
            ClientId,
            CampaignId,
            PerformanceClientId,
            CurrencyCodes[CurrencyIndex],
            HistoryYears,
            UseAutomaticCurrency,
            _detectedCurrencyCode,
            StoreTaxationPolicy.FromIndex(StoreTaxSystemIndex).ToString(),
            StoreTaxRatePercent,
            StoreVatRatePercent);
        // On a first save of a store, the vault entry without a store id is removed and the store
        // is included in initial synchronization progress.
        if (isNew)
        {
            _tokenVault.DeleteLegacy();
            _initialSyncProgressService.Include(store);
        }
        // Remembering the returned id makes later saves update this store instead of creating
        // another.
        _editingStoreId = store.Id;
        RefreshActiveStore();
        return store;
    }

    /// <summary>
    /// Appends the expiry and history sentences only when their values exist. For example, a store
    /// with HistoryYears 2 adds the two-year limit and the earliest available date computed for
    /// today.
    /// </summary>
    private static string BuildSavedStatus(
        string prefix,
        StoreProfile? savedStore,
        DateTimeOffset? tokenExpiresAt)
    {
        var tokenStatus = tokenExpiresAt is null
            ? string.Empty
            : $" Токен действует до {tokenExpiresAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}.";
        var historyStatus = savedStore is null
            ? string.Empty
            : $" История ограничена {savedStore.HistoryYears} г.; " +
              $"доступна с {MarketplaceHistoryPolicy.GetStoreEarliestDate(savedStore, DateOnly.FromDateTime(DateTime.Today)):dd.MM.yyyy}.";
        return prefix + tokenStatus + historyStatus;
    }

    /// <summary>
    /// Runs every check that can reject the form, throwing InvalidOperationException whose message
    /// the callers place in Status; taxation is checked first.
    /// </summary>
    private void Validate()
    {
        ValidateTaxation();
        if (HistoryYears is < 1 || HistoryYears > HistoryYearsMaximum)
        {
            throw new InvalidOperationException(
                $"Глубина истории должна быть целым числом от 1 до {HistoryYearsMaximum:N0} лет " +
                "для выбранного маркетплейса.");
        }

        // The interval must be a whole number of minutes in 5..1440. For example, 15 passes, 15.5
        // fails the truncation test, and 4 and 1441 fail the range. NaN is rejected explicitly
        // because the range pattern does not match it.
        if (double.IsNaN(BuyerCommunicationSyncIntervalMinutes)
            || BuyerCommunicationSyncIntervalMinutes != Math.Truncate(BuyerCommunicationSyncIntervalMinutes)
            || BuyerCommunicationSyncIntervalMinutes is < 5 or > 1440)
        {
            throw new InvalidOperationException(
                $"Частота обновления коммуникаций должна быть от {5} до {1440:N0} минут.");
        }

        // A named or already existing store with SaveToken on needs a key; with SaveToken off, the
        // key may be empty.
        if ((!string.IsNullOrWhiteSpace(StoreName) || _editingStoreId is not null) && SaveToken)
        {
            if (string.IsNullOrWhiteSpace(Token))
            {
                throw new InvalidOperationException("Введите API-ключ магазина.");
            }
        }

        // For index 0, a stored token must yield a readable expiry that has not passed.
        if (MarketplaceIndex == 0 && SaveToken && !string.IsNullOrWhiteSpace(Token))
        {
            var inspection = WbTokenInspector.Inspect(Token);
            if (!inspection.IsReadable || inspection.ExpiresAt is null)
            {
                throw new InvalidOperationException(
                    "Не удалось прочитать срок действия токена WB. Вставьте токен целиком.");
            }

            if (inspection.IsExpired)
            {
                throw new InvalidOperationException(
                    $"Токен WB просрочен {inspection.ExpiresAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}.");
            }
        }

        if (MarketplaceIndex == 1 && string.IsNullOrWhiteSpace(ClientId))
        {
            throw new InvalidOperationException("Для Ozon укажите Client-Id.");
        }
        // The two Performance fields must be both filled or both blank; exactly one filled throws.
        if (MarketplaceIndex == 1
            && string.IsNullOrWhiteSpace(PerformanceClientId)
            != string.IsNullOrWhiteSpace(PerformanceClientSecret))
        {
            throw new InvalidOperationException(
                "Для рекламы Ozon заполните оба поля Performance API: Client ID и Client Secret.");
        }
    }

    /// <summary>
    /// Both rates must lie in 0..100. NaN is tested separately because relational patterns never
    /// match NaN.
    /// </summary>
    private void ValidateTaxation()
    {
        if (StoreTaxRatePercent is < 0 or > 100
            || StoreVatRatePercent is < 0 or > 100
            || double.IsNaN(StoreTaxRatePercent)
            || double.IsNaN(StoreVatRatePercent))
        {
            throw new InvalidOperationException(
                "Ставки налога и НДС должны быть от 0 до 100%.");
        }
    }

    /// <summary>
    /// Sets the expiry text and HasValidWbTokenExpiration from Token and the marketplace. Only
    /// index 0 tokens are inspected; for other indexes validity is false and the text only reflects
    /// whether a key is entered. The WB branch checks blank, unreadable, missing expiry, then
    /// expired, so validity is true only for a readable expiry that has not passed.
    /// </summary>
    private void UpdateTokenExpirationText()
    {
        if (MarketplaceIndex != 0)
        {
            SetWbTokenExpirationValidity(false);
            TokenExpirationText = string.IsNullOrWhiteSpace(Token)
                ? "Введите API-ключ Ozon."
                : "API-ключ будет храниться в защищённом хранилище Windows. У Ozon дата окончания в ключе не закодирована.";
            return;
        }

        var inspection = WbTokenInspector.Inspect(Token);
        if (string.IsNullOrWhiteSpace(Token))
        {
            TokenExpirationText = "После вставки токена здесь появится дата окончания его действия.";
            SetWbTokenExpirationValidity(false);
            return;
        }

        if (!inspection.IsReadable)
        {
            TokenExpirationText = "Срок действия не удалось прочитать. Проверьте, что токен вставлен целиком.";
            SetWbTokenExpirationValidity(false);
            return;
        }

        if (inspection.ExpiresAt is not { } expiresAt)
        {
            TokenExpirationText = "В токене WB не найден срок действия.";
            SetWbTokenExpirationValidity(false);
            return;
        }

        TokenExpirationText = inspection.IsExpired
            ? $"Токен просрочен {expiresAt.ToLocalTime():dd.MM.yyyy HH:mm}. Данные не собираются."
            : $"Токен действует до {expiresAt.ToLocalTime():dd.MM.yyyy HH:mm}.";
        SetWbTokenExpirationValidity(!inspection.IsExpired);
    }

    /// <summary>
    /// Raises the notification only on an actual change, since this auto-property has no SetField
    /// backing.
    /// </summary>
    private void SetWbTokenExpirationValidity(bool isValid)
    {
        if (HasValidWbTokenExpiration == isValid)
        {
            return;
        }

        HasValidWbTokenExpiration = isValid;
        OnPropertyChanged(nameof(HasValidWbTokenExpiration));
    }

    /// <summary>
    /// Copies a stored profile into the form and marks it as the store being edited.
    /// MarketplaceIndex is set before Token and HistoryYearsIndex so that expiry text and clamping
    /// use the store's marketplace. The detected currency is set before UseAutomaticCurrency, and
    /// CurrencyIndex is then set explicitly from the stored code.
    /// </summary>
    private void LoadStore(StoreProfile store)
    {
        _editingStoreId = store.Id;
        StoreName = store.Name;
        MarketplaceIndex = (int)store.Marketplace;
        SetDetectedCurrency(store.DetectedCurrencyCode);
        UseAutomaticCurrency = store.UseAutomaticCurrency;
        CurrencyIndex = FindCurrencyIndex(
            store.UseAutomaticCurrency ? store.EffectiveCurrencyCode : store.CurrencyCode);
        ClientId = store.ClientId;
        CampaignId = store.CampaignId;
        PerformanceClientId = store.PerformanceClientId;
        PerformanceClientSecret = _tokenVault.LoadOzonPerformanceSecret(store.Id) ?? string.Empty;
        Token = _tokenVault.Load(store.Id) ?? string.Empty;
        // NormalizeYears returns a year count and the index is one less, so 3 years becomes index
        // 2.
        HistoryYearsIndex = MarketplaceHistoryPolicy.NormalizeYears(
            store.HistoryYears, store.Marketplace, DateOnly.FromDateTime(DateTime.Today)) - 1;
        LoadStoreTaxation(store);
        // Runs last so the status reflects this store's vault token and ClientId.
        RefreshStoredApiKeyStatus();
    }

    /// <summary>
    /// The tax system passes through StoreTaxationPolicy.Normalize together with the fallback
    /// system, and a null rate falls back to the preference rate.
    /// </summary>
    private void LoadStoreTaxation(StoreProfile store)
    {
        var taxSystem = StoreTaxationPolicy.Normalize(store.TaxSystem, _fallbackTaxSystem);
        var taxRate = store.TaxRatePercent ?? _fallbackTaxRatePercent;
        var vatRate = store.VatRatePercent ?? _fallbackVatRatePercent;
        SetStoreTaxation(taxSystem, taxRate, vatRate);
    }

    private void ResetStoreTaxation()
    {
        SetStoreTaxation(_fallbackTaxSystem, _fallbackTaxRatePercent, _fallbackVatRatePercent);
    }

    /// <summary>
    /// Applies the values under _isLoadingTaxation so the index change does not overwrite the given
    /// rate with a suggestion. Both rates are normalized before assignment.
    /// </summary>
    private void SetStoreTaxation(TaxSystemOption taxSystem, double taxRatePercent, double vatRatePercent)
    {
        _isLoadingTaxation = true;
        try
        {
            StoreTaxSystemIndex = StoreTaxationPolicy.ToIndex(taxSystem);
            StoreTaxRatePercent = StoreTaxationPolicy.NormalizeRatePercent(taxRatePercent);
            StoreVatRatePercent = StoreTaxationPolicy.NormalizeVatRatePercent(vatRatePercent);
        }
        finally
        {
            _isLoadingTaxation = false;
        }
    }

    /// <summary>
    /// Maps a code to its position in CurrencyCodes after normalizing it with RUB as the default.
    /// When no entry matches, FirstOrDefault yields a default tuple whose position is 0, so the
    /// first code is chosen.
    /// </summary>
    private int FindCurrencyIndex(string currencyCode)
    {
        var normalized = StoreCurrencyPolicy.NormalizeOrDefault(currencyCode, "RUB");
        return Math.Clamp(
            CurrencyCodes
                .Select((code, position) => (code, position))
                .FirstOrDefault(item => string.Equals(
                    item.code, normalized, StringComparison.OrdinalIgnoreCase)).position,
            0,
            CurrencyCodes.Count - 1);
    }

    /// <summary>
    /// Codes the policy does not support are stored as empty. CurrencyStatusText is raised only
    /// when the stored value actually changes.
    /// </summary>
    private void SetDetectedCurrency(string currencyCode)
    {
        var normalized = StoreCurrencyPolicy.IsSupported(currencyCode)
            ? StoreCurrencyPolicy.Normalize(currencyCode)
            : string.Empty;
        if (string.Equals(_detectedCurrencyCode, normalized, StringComparison.Ordinal))
        {
            return;
        }

        _detectedCurrencyCode = normalized;
        OnPropertyChanged(nameof(CurrencyStatusText));
    }

    /// <summary>
    /// Returns the bare marketplace name if no listed store uses it; otherwise it appends the first
    /// free number counting from 2. Names are compared case-insensitively in the current culture,
    /// so with the name and the name plus 2 taken, it returns the name plus 3.
    /// </summary>
    private string SuggestStoreName(MarketplaceKind marketplace)
    {
        var marketplaceName = marketplace == MarketplaceKind.Ozon ? "Ozon" : "Wildberries";
        var existingNames = Stores.Select(store => store.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!existingNames.Contains(marketplaceName))
        {
            return marketplaceName;
        }

        var position = 2;
        while (true)
        {
            var candidate = $"{marketplaceName} {position:N0}";
            if (!existingNames.Contains(candidate))
            {
                return candidate;
            }

            position++;
        }
    }

    /// <summary>
    /// Refreshes immediately when no context was captured. Otherwise it posts the refresh to the
    /// captured context, so the collection changes on the thread that built the view model.
    /// </summary>
    private void SynchronizationStatusService_Changed(
        object? sender,
        ApiSynchronizationStatusChangedEventArgs args)
    {
        if (_uiContext is null)
        {
            RefreshSynchronizationStatuses();
            return;
        }

        _uiContext.Post(_ => RefreshSynchronizationStatuses(), null);
    }

    /// <summary>
    /// Rebuilds the list from the current set of statuses the service returns, wrapping each status
    /// in a row.
    /// </summary>
    private void RefreshSynchronizationStatuses()
    {
        ApiSynchronizationStatuses.Clear();
        foreach (var status in _synchronizationStatusService.GetAll())
        {
            ApiSynchronizationStatuses.Add(new ApiSynchronizationStatusRow(status));
        }
    }

    /// <summary>
    /// Assigns the value and raises PropertyChanged for the calling property only when the default
    /// comparer sees a difference. Callers use the returned flag to raise dependent properties.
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

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only detaches the status handler subscribed in the constructor.
    /// </summary>
    public void Dispose()
    {
        _synchronizationStatusService.Changed -= SynchronizationStatusService_Changed;
    }
}
