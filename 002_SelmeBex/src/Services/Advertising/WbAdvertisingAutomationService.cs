/*
 * Runs automated keyword-cluster management for Wildberries advertising campaigns, either on a
 * schedule for due settings or on demand for one store or campaign. For each store it checks the
 * store and API token, loads fresh campaign data for all of that store's settings in one call,
 * then walks the settings one campaign at a time. Each campaign's cluster work goes to the cluster
 * service, and the outcome is written back through the store's runtime update. A single semaphore
 * serialises both entry points. Store-level failures are stamped on every setting in the group,
 * campaign-level failures only on that setting, and cancellation is always rethrown.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;

namespace SelmeBex.Services.Advertising;

public sealed class WbAdvertisingAutomationService : IDisposable
{
    private readonly WbAdvertisingAutomationStore _store;
    private readonly TokenVaultService _tokenVault;
    private readonly UserPreferencesService _preferences;
    private readonly WbApiClient _api;
    private readonly WbAdvertisingAutomationDataService _dataService;
    private readonly WbSearchClusterAutomationService _clusters;
    /// <summary>
    /// Has a single permit and is shared by the scheduled and manual paths, so two runs never
    /// process stores at the same time.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    public WbAdvertisingAutomationService(
        WbAdvertisingAutomationStore store,
        TokenVaultService tokenVault,
        UserPreferencesService preferences,
        WbApiClient api,
        WbAdvertisingAutomationDataService dataService,
        WbSearchClusterAutomationService clusters)
    {
        _store = store;
        _tokenVault = tokenVault;
        _preferences = preferences;
        _api = api;
        _dataService = dataService;
        _clusters = clusters;
    }

    public async Task RunDueAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // A zero timeout returns false at once if a run holds the gate, so a scheduled tick is
        // dropped rather than queued and the next tick tries again.
        if (!await _runGate.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            var preferences = await _preferences.LoadAsync();
            var checkIntervalMinutes = PromotionAutomationPolicy.NormalizeCheckIntervalMinutes(
                preferences.WbAdvertisingBidderIntervalMinutes);
            // Grouping by store means data loads once per store. For example, two due settings for
            // store A and one for store B give two ProcessStoreAsync calls.
            var due = (await _store.GetAllAsync())
                .Where(setting => PromotionAutomationEngine.IsDue(setting, now, checkIntervalMinutes))
                .GroupBy(setting => setting.StoreId);
            foreach (var group in due)
            {
                // Cancellation is checked only between stores; inside a store it is checked per
                // campaign.
                cancellationToken.ThrowIfCancellationRequested();
                await ProcessStoreAsync(group.Key, group.ToArray(), now, cancellationToken);
            }
        }
        finally
        {
            _runGate.Release();
        }
    }

    public async Task<WbAdvertisingAutomationRunResult> RunStoreNowAsync(
        string storeId,
        long? campaignId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the scheduled path, a manual run waits for any run in progress to finish instead
        // of skipping.
        await _runGate.WaitAsync(cancellationToken);
        try
        {
            // A null campaignId selects every enabled setting with cluster management turned on;
            // otherwise at most the matching campaign.
            var settings = (await _store.GetForStoreAsync(storeId))
                .Where(setting => setting.Enabled && setting.AutoClusterManagementEnabled)
                .Where(setting => campaignId is null || setting.CampaignId == campaignId.Value)
                .ToArray();
            // Returns without touching runtime fields. The message tells apart "no campaigns in
            // the store" from "this campaign is not enabled".
            if (settings.Length == 0)
            {
                return new WbAdvertisingAutomationRunResult
                {
                    Status = campaignId is null
                        ? "Нет включённых кампаний для автоматизации."
                        : "Сначала включите автоматизацию этой кампании.",
                };
            }

            return await ProcessStoreAsync(storeId, settings, DateTimeOffset.Now, cancellationToken);
        }
        finally
        {
            _runGate.Release();
        }
    }

    private async Task<WbAdvertisingAutomationRunResult> ProcessStoreAsync(
        string storeId,
        IReadOnlyCollection<PromotionAutomationSetting> settings,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // An unknown store id gives null, and null?.Marketplace is not Wildberries, so a missing
        // store and a store on another marketplace take the same error path.
        var store = StoreCatalogService.GetStores()
            .FirstOrDefault(item => string.Equals(item.Id, storeId, StringComparison.Ordinal));
        if (store?.Marketplace != MarketplaceKind.Wildberries)
        {
            await SetGroupErrorAsync(settings, now, "Магазин Wildberries не найден.");
            return new WbAdvertisingAutomationRunResult { Status = "Магазин Wildberries не найден." };
        }

        var token = _tokenVault.Load(storeId);
        if (string.IsNullOrWhiteSpace(token))
        {
            await SetGroupErrorAsync(settings, now, "Не сохранён API-токен Wildberries.");
            return new WbAdvertisingAutomationRunResult { Status = "Не сохранён API-токен Wildberries." };
        }

        var preferences = await _preferences.LoadAsync();
        WbAdvertisingAutomationData data;
        try
        {
            // Every campaign id in the group is passed at once, so one load serves all the
            // settings that follow.
            data = await _dataService.LoadAsync(
                store,
                token,
                preferences,
                settings.Select(setting => setting.CampaignId).ToArray(),
                now,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            await SetGroupErrorAsync(settings, now, ex.Message);
            return new WbAdvertisingAutomationRunResult
            {
                Status = $"Не удалось загрузить данные: {ex.Message}",
            };
        }

        // Campaigns missing from the load are simply absent keys. A duplicate id would make
        // ToDictionary throw outside the try blocks.
        var campaignsById = data.Campaigns.ToDictionary(campaign => campaign.Id);
        var checked_ = 0;
        var changed = 0;
        // Ordering by campaign id gives a stable processing order between runs.
        foreach (var setting in settings.OrderBy(setting => setting.CampaignId).ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            checked_++;
            try
            {
                campaignsById.TryGetValue(setting.CampaignId, out var campaign);
                if (await ProcessCampaignAsync(
                    token,
                    setting,
                    campaign,
                    now,
                    cancellationToken))
                {
                    changed++;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Keeps the previous LastAction and records only the error, so one failing
                // campaign does not stop the rest of the group.
                await UpdateRuntimeAsync(
                    setting,
                    now,
                    setting.LastAction,
                    ex.Message);
            }

            // Pauses three seconds between campaigns but not after the last one. Three campaigns
            // give two pauses, about six seconds, and the delay ends early on cancellation.
            if (checked_ < settings.Count)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            }
        }

        return new WbAdvertisingAutomationRunResult
        {
            CheckedCampaigns = checked_,
            ChangedCampaigns = changed,
            Status = $"Проверено кампаний: {checked_:N0}; " +
                     $"изменено: {changed:N0}.",
        };
    }

    /// <summary>
    /// Returns true only when the cluster service reports a change. Every branch writes a runtime
    /// update, so LastCheckedAt always advances.
    /// </summary>
    private async Task<bool> ProcessCampaignAsync(
        string token,
        PromotionAutomationSetting setting,
        PromotionCampaign? campaign,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (campaign is null)
        {
            await UpdateRuntimeAsync(setting, now, "Кампания не найдена в свежих данных WB.", "");
            return false;
        }

        // Only status 9 goes on to cluster work. Status 11 gets the paused message, and any other
        // value gets the not-active message.
        if (campaign.Status != 9)
        {
            await UpdateRuntimeAsync(
                setting,
                now,
                campaign.Status == 11
                    ? "Кампания стоит на паузе в WB."
                    : "Кампания пока не активна.",
                "");
            return false;
        }

        var clusterResult = await _clusters.ApplyAsync(
            token,
            campaign,
            setting,
            now,
            cancellationToken);
        // Known cluster keys are saved whenever the observed snapshot differs, even if no keyword
        // change was made, so the next run compares against them.
        if (clusterResult.SnapshotChanged)
        {
            await _store.UpdateRuntimeAsync(
                setting.StoreId,
                setting.CampaignId,
                current => current with
                {
                    KnownClusterKeys = clusterResult.ObservedClusterKeys,
                });
        }

        if (clusterResult.Changed)
        {
            await UpdateRuntimeAsync(
                setting,
                now,
                clusterResult.Status,
                "");
            return true;
        }

        // Falls back to a default "no changes needed" message when the cluster service returns a
        // blank status.
        await UpdateRuntimeAsync(
            setting,
            now,
            string.IsNullOrWhiteSpace(clusterResult.Status)
                ? "Изменений ключевых слов не требуется."
                : clusterResult.Status,
            "");
        return false;
    }

    /// <summary>
    /// Writes to all settings concurrently, keeps each one's LastAction and sets the same error on
    /// all of them.
    /// </summary>
    private Task SetGroupErrorAsync(
        IEnumerable<PromotionAutomationSetting> settings,
        DateTimeOffset now,
        string error) =>
        Task.WhenAll(settings.Select(setting =>
            UpdateRuntimeAsync(
                setting,
                now,
                setting.LastAction,
                error)));

    /// <summary>
    /// The with expression copies the current runtime record and replaces three fields. Passing an
    /// empty error clears any earlier LastError.
    /// </summary>
    private Task UpdateRuntimeAsync(
        PromotionAutomationSetting setting,
        DateTimeOffset now,
        string action,
        string error) =>
        _store.UpdateRuntimeAsync(
            setting.StoreId,
            setting.CampaignId,
            current => current with
            {
                LastCheckedAt = now,
                LastAction = action,
                LastError = error,
            });

    /// <summary>
    /// Disposes the data, cluster and API services along with the gate. The store, token vault and
    /// preferences services are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _dataService.Dispose();
        _clusters.Dispose();
        _api.Dispose();
        _runGate.Dispose();
    }
}

/// <summary>
/// CheckedCampaigns counts settings that were attempted, including ones that failed. The counts
/// stay zero when a run ends early with only a status message.
/// </summary>
public sealed record WbAdvertisingAutomationRunResult
{
    public int CheckedCampaigns { get; init; }
    public int ChangedCampaigns { get; init; }
    public string Status { get; init; } = "";
}
