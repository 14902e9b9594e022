/*
 * Keeps the list of marketplace store profiles and the id of the active one in app settings, with
 * the list stored as JSON under one key and the id under another. Every read goes through
 * GetAllStores, which deserializes the list, drops entries with no id or name, keeps one entry per
 * id and normalizes fields. Each change reads the whole list, edits it and writes it back through
 * SaveStores. It then raises StoresChanged, and ActiveStoreChanged where the active id changed,
 * both with a null sender. ReadSetting also reads the Windows local settings value under the same
 * key and passes it to DurableAppDataStore with the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services;

public static class StoreCatalogService
{
    /// <summary>
    /// Both keys name entries that already hold saved data, so renaming them would make existing
    /// stores and the active choice unreachable.
    /// </summary>
    private const string StoresKey = "SytaBex.Wildberries.Stores";
    private const string ActiveStoreIdKey = "SytaBex.Wildberries.ActiveStoreId";

    private static readonly JsonSerializerOptions JsonOptions = new();
    /// <summary>
    /// Set after the first exception from Windows local settings; from then on ReadSetting skips
    /// that lookup and passes a null legacy value.
    /// </summary>
    private static bool _legacySettingsUnavailable;

    public static event EventHandler? StoresChanged;
    public static event EventHandler? ActiveStoreChanged;

    /// <summary>
    /// Profiles for any other marketplace stay in the saved list but are hidden from callers, from
    /// selection and from active-store resolution.
    /// </summary>
    public static IReadOnlyList<StoreProfile> GetStores() => GetAllStores()
        .Where(static store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
        .ToArray();

    /// <summary>
    /// Returns every valid profile, including marketplaces that GetStores hides, so that saves
    /// rewrite hidden profiles instead of losing them. A list that cannot be read counts as empty,
    /// except when it is read to save a store, so that the save does not overwrite it.
    /// </summary>
    private static IReadOnlyList<StoreProfile> GetAllStores(bool forSave = false)
    {
        try
        {
            var json = ReadSetting(StoresKey);
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<StoreProfile>();

            // Ids are compared ordinally, so "a" and "A" are different stores. Groups keep the
            // order in which each id first appears.
            return (JsonSerializer.Deserialize<List<StoreProfile>>(json, JsonOptions) ?? [])
                .Where(static store => !string.IsNullOrWhiteSpace(store.Id) && !string.IsNullOrWhiteSpace(store.Name))
                .GroupBy(static store => store.Id, StringComparer.Ordinal)
                .Select(static group =>
                {
                    // With duplicate ids the later entry wins: entries ("a", "Old") then ("a", "
                    // New ") give one store "a" named "New".
                    var store = group.Last();
                    // Normalization happens on every read, so a returned profile can differ from
                    // the stored JSON until the next save writes it back. Currency falls back to
                    // RUB, an unsupported detected currency becomes "", and history years are
                    // checked against today's date.
                    return store with
                    {
                        Name = store.Name.Trim(),
                        CurrencyCode = StoreCurrencyPolicy.NormalizeOrDefault(store.CurrencyCode, "RUB"),
                        DetectedCurrencyCode = StoreCurrencyPolicy.IsSupported(store.DetectedCurrencyCode)
                            ? StoreCurrencyPolicy.Normalize(store.DetectedCurrencyCode)
                            : "",
                        HistoryYears = MarketplaceHistoryPolicy.NormalizeYears(store.HistoryYears, store.Marketplace, DateOnly.FromDateTime(DateTime.Today))
                    };
                })
                .ToArray();
        }
        catch when (!forSave)
        {
            // The exception is rethrown when forSave is true, so a list that cannot be read makes
            // SaveStore fail instead of being overwritten with a list holding only the new store.
            return Array.Empty<StoreProfile>();
        }
    }

    public static StoreProfile? GetActiveStore()
    {
        var stores = GetStores();
        if (stores.Count == 0) return null;

        // If the saved id is missing or points to a hidden or deleted store, the first visible
        // store is used. That choice is written back without raising ActiveStoreChanged.
        var activeId = ReadSetting(ActiveStoreIdKey);
        var active = stores.FirstOrDefault(store => string.Equals(store.Id, activeId, StringComparison.Ordinal))
                     ?? stores[0];

        if (!string.Equals(active.Id, activeId, StringComparison.Ordinal))
            WriteSetting(ActiveStoreIdKey, active.Id);

        return active;
    }

    public static StoreProfile SaveStore(
        string id,
        string name,
        DateTimeOffset? tokenExpiresAt,
        MarketplaceKind marketplace = MarketplaceKind.Wildberries,
        string? clientId = null,
        string? campaignId = null,
        string? performanceClientId = null,
        string? currencyCode = null,
        int historyYears = 2,
        bool useAutomaticCurrency = true,
        string? detectedCurrencyCode = null,
        string? taxSystem = null,
        double? taxRatePercent = null,
        double? vatRatePercent = null)
    {
        var normalizedId = id.Trim();
        if (normalizedId.Length == 0)
            throw new ArgumentException("Не указан идентификатор магазина.", nameof(id));
        // Only this marketplace is rejected; the others are saved.
        if (marketplace == MarketplaceKind.YandexMarket)
            throw new NotSupportedException("Яндекс Маркет пока отключён. Добавьте магазин Wildberries или Ozon.");

        var stores = GetAllStores(forSave: true).ToList();
        var normalizedName = StoreNamePolicy.NormalizeUnique(name, normalizedId, stores);

        // The profile's currency, token and tax fields are set in the with block that follows.
        var savedStore = new StoreProfile
        {
            Id = normalizedId,
            Name = normalizedName,
            Marketplace = marketplace,
            HistoryYears = MarketplaceHistoryPolicy.NormalizeYears(historyYears, marketplace, DateOnly.FromDateTime(DateTime.Today))
        } with
        {
            // The three tax fields are all null when taxSystem is blank. Otherwise the system
            // falls back to UsnIncome and both rates are normalized even when null was passed.
            ClientId = clientId?.Trim() ?? "",
            CampaignId = campaignId?.Trim() ?? "",
            PerformanceClientId = performanceClientId?.Trim() ?? "",
            CurrencyCode = StoreCurrencyPolicy.NormalizeOrDefault(currencyCode, "RUB"),
            DetectedCurrencyCode = StoreCurrencyPolicy.IsSupported(detectedCurrencyCode)
                ? StoreCurrencyPolicy.Normalize(detectedCurrencyCode)
                : "",
            UseAutomaticCurrency = useAutomaticCurrency,
            TokenExpiresAt = tokenExpiresAt,
            TaxSystem = string.IsNullOrWhiteSpace(taxSystem)
                ? null
                : StoreTaxationPolicy.Normalize(taxSystem, TaxSystemOption.UsnIncome).ToString(),
            TaxRatePercent = string.IsNullOrWhiteSpace(taxSystem)
                ? null
                : StoreTaxationPolicy.NormalizeRatePercent(taxRatePercent),
            VatRatePercent = string.IsNullOrWhiteSpace(taxSystem)
                ? null
                : StoreTaxationPolicy.NormalizeVatRatePercent(vatRatePercent)
        };

        // An existing id is replaced in place and keeps its position. A new id goes to the end,
        // which matters because the first store is the fallback active store.
        var index = stores.FindIndex(store => string.Equals(store.Id, normalizedId, StringComparison.Ordinal));
        if (index >= 0) stores[index] = savedStore;
        else stores.Add(savedStore);

        // Read before writing so that ActiveStoreChanged fires only when the saved store was not
        // already active. A save always makes the saved store active.
        var previousActiveId = ReadSetting(ActiveStoreIdKey);
        SaveStores(stores);
        WriteSetting(ActiveStoreIdKey, savedStore.Id);
        StoresChanged?.Invoke(null, EventArgs.Empty);
        if (!string.Equals(previousActiveId, savedStore.Id, StringComparison.Ordinal))
            ActiveStoreChanged?.Invoke(null, EventArgs.Empty);
        return savedStore;
    }

    public static StoreProfile RenameStore(string id, string name)
    {
        var normalizedId = id.Trim();
        if (normalizedId.Length == 0)
            throw new ArgumentException("Не указан идентификатор магазина.", nameof(id));

        // Without forSave, an unreadable list counts as empty and ends in the "not found"
        // exception. Stores hidden by GetStores can still be renamed.
        var stores = GetAllStores().ToList();
        var index = stores.FindIndex(store => string.Equals(store.Id, normalizedId, StringComparison.Ordinal));
        if (index < 0)
            throw new InvalidOperationException("Выбранный магазин не найден.");

        var normalizedName = StoreNamePolicy.NormalizeUnique(name, normalizedId, stores);
        var existing = stores[index];
        // An unchanged name returns early, with no write and no event.
        if (string.Equals(existing.Name, normalizedName, StringComparison.Ordinal))
            return existing;

        var renamed = existing with { Name = normalizedName };
        stores[index] = renamed;
        SaveStores(stores);

        StoresChanged?.Invoke(null, EventArgs.Empty);
        return renamed;
    }

    public static bool UpdateDetectedCurrency(string id, string currencyCode)
    {
        var normalizedId = id.Trim();
        var normalizedCurrency = StoreCurrencyPolicy.Normalize(currencyCode);
        // An empty id or an unsupported currency returns false without reading the list.
        if (normalizedId.Length == 0 || !StoreCurrencyPolicy.IsSupported(normalizedCurrency)) return false;

        var stores = GetAllStores().ToList();
        var index = stores.FindIndex(store => string.Equals(store.Id, normalizedId, StringComparison.Ordinal));
        // The case-insensitive compare means a difference only in letter case causes no write.
        if (index < 0 || string.Equals(stores[index].DetectedCurrencyCode, normalizedCurrency, StringComparison.OrdinalIgnoreCase))
            return false;

        stores[index] = stores[index] with { DetectedCurrencyCode = normalizedCurrency };
        SaveStores(stores);
        StoresChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    public static bool UpdateTaxation(string id, TaxSystemOption taxSystem, double taxRatePercent, double vatRatePercent)
    {
        var normalizedId = id.Trim();
        if (normalizedId.Length == 0) return false;

        var stores = GetAllStores().ToList();
        var index = stores.FindIndex(store => string.Equals(store.Id, normalizedId, StringComparison.Ordinal));
        if (index < 0) return false;

        var existing = stores[index];
        var updated = existing with
        {
            TaxSystem = taxSystem.ToString(),
            TaxRatePercent = StoreTaxationPolicy.NormalizeRatePercent(taxRatePercent),
            VatRatePercent = StoreTaxationPolicy.NormalizeVatRatePercent(vatRatePercent)
        };
        // Record equality compares member values, so rates that normalize to the stored values
        // cause no write and no event.
        if (existing == updated) return false;

        stores[index] = updated;
        SaveStores(stores);
        StoresChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    public static bool SelectStore(string id)
    {
        // Only visible stores can be selected. The id is not trimmed and must match exactly.
        var store = GetStores().FirstOrDefault(store => string.Equals(store.Id, id, StringComparison.Ordinal));
        if (store is null) return false;

        if (string.Equals(ReadSetting(ActiveStoreIdKey), store.Id, StringComparison.Ordinal))
            return false;

        WriteSetting(ActiveStoreIdKey, store.Id);
        ActiveStoreChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    public static bool DeleteStore(string id)
    {
        var stores = GetAllStores().ToList();
        // The id is not trimmed here, unlike in SaveStore and RenameStore.
        if (stores.RemoveAll(store => string.Equals(store.Id, id, StringComparison.Ordinal)) == 0)
            return false;

        var previousActiveId = ReadSetting(ActiveStoreIdKey);
        SaveStores(stores);

        // When the active store is deleted, the first remaining store becomes active. If that
        // store is hidden, GetActiveStore later moves to the first visible one and writes that id.
        if (stores.Count == 0)
            RemoveSetting(ActiveStoreIdKey);
        else if (string.Equals(previousActiveId, id, StringComparison.Ordinal))
            WriteSetting(ActiveStoreIdKey, stores[0].Id);

        StoresChanged?.Invoke(null, EventArgs.Empty);
        if (string.Equals(previousActiveId, id, StringComparison.Ordinal))
            ActiveStoreChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    private static void SaveStores(IReadOnlyCollection<StoreProfile> stores)
    {
        // An empty list removes the key instead of writing "[]"; GetAllStores treats a missing
        // value as empty.
        if (stores.Count == 0)
        {
            RemoveSetting(StoresKey);
            return;
        }

        WriteSetting(StoresKey, JsonSerializer.Serialize(stores, JsonOptions));
    }

    private static string? ReadSetting(string key)
    {
        string? legacyValue = null;
        if (!_legacySettingsUnavailable)
        {
            // Any exception here turns off further legacy lookups for the rest of the process.
            try { legacyValue = Windows.Storage.ApplicationData.Current.LocalSettings.Values[key]?.ToString(); }
            catch { _legacySettingsUnavailable = true; }
        }

        // A store instance is created on each call, and the same is done in WriteSetting and
        // RemoveSetting.
        return DurableAppDataStore.CreateDefault().GetSetting(key, legacyValue);
    }

    private static void WriteSetting(string key, string value)
        => DurableAppDataStore.CreateDefault().SetSetting(key, value);

    private static void RemoveSetting(string key)
        => DurableAppDataStore.CreateDefault().RemoveSetting(key);
}
