/*
 * Stores per-store Wildberries advertising automation settings inside the user preferences, keyed
 * by store id and campaign id. Every read and write passes through NormalizeAll. It drops entries
 * without a positive campaign id, gives a store to entries saved without one, and collapses
 * duplicates. Writes go through UserPreferencesService.UpdateAsync and save the list sorted by
 * store id, then campaign id. One semaphore serializes the gated methods of an instance.
 */
using System.Linq;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public sealed class WbAdvertisingAutomationStore
{
    private readonly UserPreferencesService _preferences;
    /// <summary>
    /// The semaphore is not reentrant, so a method holding it must not call GetAllAsync or another
    /// gated method, or it waits on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WbAdvertisingAutomationStore(UserPreferencesService preferences)
    {
        _preferences = preferences;
    }

    public async Task<IReadOnlyList<PromotionAutomationSetting>> GetAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            return NormalizeAll((await _preferences.LoadAsync()).PromotionAutomation);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes no lock of its own; it trims the id and filters the GetAllAsync result by ordinal,
    /// case-sensitive match.
    /// </summary>
    public async Task<IReadOnlyList<PromotionAutomationSetting>> GetForStoreAsync(string storeId)
    {
        var normalizedStoreId = storeId.Trim();
        var all = await GetAllAsync();
        return all.Where(setting => string.Equals(
            setting.StoreId,
            normalizedStoreId,
            StringComparison.Ordinal)).ToArray();
    }

    public async Task UpsertAsync(string storeId, PromotionAutomationSetting source)
    {
        var normalizedStoreId = storeId.Trim();
        // A blank store id or a campaign id of zero or less is rejected before preferences are
        // touched.
        if (normalizedStoreId.Length == 0 || source.CampaignId <= 0L)
        {
            throw new InvalidOperationException("Не указан магазин или рекламная кампания WB.");
        }

        await _gate.WaitAsync();
        try
        {
            await _preferences.UpdateAsync(preferences =>
            {
                // Drops any entry with the same store and campaign, then appends the normalized
                // source, so an upsert replaces rather than duplicates.
                var values = NormalizeAll(preferences.PromotionAutomation)
                    .Where(setting => setting.CampaignId != source.CampaignId ||
                                      !string.Equals(
                                          setting.StoreId,
                                          normalizedStoreId,
                                          StringComparison.Ordinal))
                    .Append(PromotionAutomationEngine.Normalize(
                        source,
                        normalizedStoreId))
                    .OrderBy(setting => setting.StoreId, StringComparer.Ordinal)
                    .ThenBy(setting => setting.CampaignId)
                    .ToArray();
                return preferences with { PromotionAutomation = values };
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UpdateRuntimeAsync(
        string storeId,
        long campaignId,
        Func<PromotionAutomationSetting, PromotionAutomationSetting> update)
    {
        await _gate.WaitAsync();
        try
        {
            await _preferences.UpdateAsync(preferences =>
            {
                var values = NormalizeAll(preferences.PromotionAutomation).ToList();
                var index = values.FindIndex(setting =>
                    setting.CampaignId == campaignId &&
                    string.Equals(setting.StoreId, storeId, StringComparison.Ordinal));
                // With no match the preferences come back unchanged and the callback is never
                // invoked.
                if (index < 0)
                {
                    return preferences;
                }

                // The callback result is normalized with the original store and campaign ids, then
                // the list is re-sorted.
                values[index] = PromotionAutomationEngine.Normalize(
                    update(values[index]),
                    storeId,
                    campaignId);
                return preferences with
                {
                    PromotionAutomation = values
                        .OrderBy(setting => setting.StoreId, StringComparer.Ordinal)
                        .ThenBy(setting => setting.CampaignId)
                        .ToArray()
                };
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    private static IReadOnlyList<PromotionAutomationSetting> NormalizeAll(
        IEnumerable<PromotionAutomationSetting> source)
    {
        // Used only for entries saved with a blank store id.
        var legacyStoreId = ResolveLegacyStoreId();
        return (source ?? Array.Empty<PromotionAutomationSetting>())
            .Where(setting => setting.CampaignId > 0)
            .Select(setting => PromotionAutomationEngine.Normalize(
                setting,
                string.IsNullOrWhiteSpace(setting.StoreId)
                    ? legacyStoreId
                    : setting.StoreId))
            .Where(setting => setting.StoreId.Length > 0)
            .GroupBy(setting => (setting.StoreId, setting.CampaignId))
            .Select(group => group.Last())
            .ToArray();
    }

    private static string ResolveLegacyStoreId()
    {
        var active = StoreCatalogService.GetActiveStore();
        if (active?.Marketplace == Domain.Marketplaces.MarketplaceKind.Wildberries)
        {
            return active.Id;
        }

        // Take(2) is enough to tell one Wildberries store from several; zero or several yield an
        // empty id.
        var wildberries = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace == Domain.Marketplaces.MarketplaceKind.Wildberries)
            .Take(2)
            .ToArray();
        return wildberries.Length == 1 ? wildberries[0].Id : "";
    }
}
