/*
 * Keeps per-store, per-campaign advertising control settings as one JSON array under a single key
 * in the SQLite settings store. UpdateAsync does a read-modify-write of the whole array while
 * holding a one-slot semaphore, so overlapping updates through this instance do not overwrite each
 * other. ReadAsync and ApplyStatesAsync read without the semaphore. ObserveAsync feeds campaign
 * states seen in a fetched list back into the matching settings through UpdateAsync, and
 * ApplyStatesAsync lays the stored states over a campaign list.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Advertising;

public sealed class OzonAdvertisingControlStore
{
    const string Key = "ozon-advertising-control-v1";
    readonly SqliteApplicationSettingsStore _database;
    readonly SemaphoreSlim _gate = new(1, 1);

    public OzonAdvertisingControlStore(SqliteApplicationSettingsStore database)
    {
        _database = database;
    }

    public async Task<IReadOnlyList<OzonAdvertisingControlSetting>> ReadAsync(
        CancellationToken token = default)
    {
        string? json = await _database.ReadAsync(Key, token);
        // A missing key or a JSON literal null both yield an empty list, so callers never get
        // null.
        return json is null
            ? []
            : JsonSerializer.Deserialize<OzonAdvertisingControlSetting[]>(json) ?? [];
    }

    public async Task UpdateAsync(
        string storeId,
        string campaignId,
        Func<OzonAdvertisingControlSetting, OzonAdvertisingControlSetting> update,
        CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(campaignId);
        // The semaphore is held from the read through the write, so a second update waits and then
        // reads the first one's result.
        await _gate.WaitAsync(token);
        try
        {
            List<OzonAdvertisingControlSetting> settings = (await ReadAsync(token)).ToList();
            // Settings are keyed by the store id and campaign id pair. A new entry is created with
            // only those two ids set when no entry matches.
            int index = settings.FindIndex(x => x.StoreId == storeId && x.CampaignId == campaignId);
            var current = index >= 0
                ? settings[index]
                : new OzonAdvertisingControlSetting { StoreId = storeId, CampaignId = campaignId };
            // The ids are forced back after the callback, so an update cannot move a setting to
            // another store or campaign.
            OzonAdvertisingControlSetting next = update(current) with
            {
                StoreId = storeId,
                CampaignId = campaignId
            };
            if (index < 0) settings.Add(next);
            else settings[index] = next;
            await _database.WriteAsync(Key, JsonSerializer.Serialize(settings),
                DateTimeOffset.UtcNow, token);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ObserveAsync(
        string storeId,
        IReadOnlyList<OzonAdCampaign> campaigns,
        DateTimeOffset observedAt,
        CancellationToken token)
    {
        IReadOnlyList<OzonAdvertisingControlSetting> settings = await ReadAsync(token);
        foreach (OzonAdvertisingControlSetting setting in settings.Where(x => x.StoreId == storeId))
        {
            if (setting.Kind == OzonAdvertisingControlKind.SelectedOrderProducts)
                continue;
            OzonAdCampaign? campaign = campaigns.FirstOrDefault(x => x.Id == setting.CampaignId);
            if (campaign is null) continue;
            // A state is taken only if observedAt is strictly later than the stored time: stored
            // 10:00 with observed 10:00 leaves it unchanged. Each matching setting costs a
            // separate full read and write.
            await UpdateAsync(storeId, campaign.Id, current => observedAt > current.StateObservedAt
                ? current with { State = campaign.State, StateObservedAt = observedAt }
                : current, token);
        }
    }

    public async Task<IReadOnlyList<OzonAdCampaign>> ApplyStatesAsync(
        string storeId,
        IReadOnlyList<OzonAdCampaign> campaigns,
        CancellationToken token)
    {
        IReadOnlyList<OzonAdvertisingControlSetting> settings = await ReadAsync(token);
        // Only non-empty states count. UpdateAsync keeps one entry per pair, which this
        // ToDictionary depends on, since a repeated campaign id would throw.
        Dictionary<string, OzonAdvertisingControlSetting> states = settings
            .Where(x => x.StoreId == storeId && x.State.Length > 0)
            .ToDictionary(x => x.CampaignId, StringComparer.Ordinal);
        // Order is kept. Campaigns with no stored state pass through unchanged.
        return campaigns.Select(campaign =>
                states.TryGetValue(campaign.Id, out OzonAdvertisingControlSetting? setting)
                    ? campaign with { State = setting.State }
                    : campaign)
            .ToArray();
    }
}
