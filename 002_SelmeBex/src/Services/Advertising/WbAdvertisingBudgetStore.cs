/*
 * Keeps, per store, the latest observed balance and daily budget limit of each campaign as JSON
 * strings in the settings store, under one key per store and kind. Each save reads the stored map,
 * merges the incoming samples by campaign id, keeping whichever sample has the later ObservedAt,
 * and writes the whole map back. Campaigns missing from an incoming map keep their stored entry.
 * Within one instance, a single semaphore serializes this read-merge-write, while reads are not
 * gated.
 */
using System.Text.Json;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Долгосрочная SQLite-история remainsDayBudget. Новые наблюдения дополняют предыдущие,
/// более поздние заменяют более ранние.
/// </summary>
public sealed class WbAdvertisingBudgetStore
{
    private readonly SqliteApplicationSettingsStore _settings;
    /// <summary>
    /// One gate is shared by both save methods, so a balance save and a limit save wait for each
    /// other even though they write different keys.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public WbAdvertisingBudgetStore(SqliteApplicationSettingsStore settings) => _settings = settings;

    public async Task<IReadOnlyDictionary<long, WbCampaignBalance>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        var json = await _settings.ReadAsync(Key(storeId), cancellationToken);
        // A missing key and a stored JSON null both yield an empty map. Malformed JSON makes
        // Deserialize throw.
        return json is null
            ? new Dictionary<long, WbCampaignBalance>()
            : JsonSerializer.Deserialize<Dictionary<long, WbCampaignBalance>>(json)
              ?? new Dictionary<long, WbCampaignBalance>();
    }

    public async Task SaveAsync(
        string storeId,
        IReadOnlyDictionary<long, WbCampaignBalance> balances,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // ReadAsync takes no lock, so calling it while holding the non-reentrant gate cannot
            // deadlock. The copy turns the read-only result into a mutable map.
            var existing = new Dictionary<long, WbCampaignBalance>(
                await ReadAsync(storeId, cancellationToken));
            // If the stored sample was observed at 10:00, an incoming 09:00 sample is dropped. An
            // incoming 10:00 sample replaces it, because ties go to the new sample.
            foreach (var (campaignId, sample) in balances)
                if (!existing.TryGetValue(campaignId, out var old) || old.ObservedAt <= sample.ObservedAt)
                    existing[campaignId] = sample;
            // The settings timestamp is the save time, not any sample's ObservedAt.
            await _settings.WriteAsync(Key(storeId),
                JsonSerializer.Serialize(existing), DateTimeOffset.UtcNow,
                cancellationToken);
        }
        finally { _gate.Release(); }
    }

    private static string Key(string storeId)
    {
        // A null, empty or whitespace store id throws before any read or write. Inside the save
        // methods this happens within try, so finally still releases the gate.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        return "advertising.wb.balances." + storeId;
    }

    /// <summary>
    /// Долгосрочная история дневных ограничений из поля <c>limit</c>.
    /// Храним последнее наблюдённое значение и не затираем его временным
    /// отсутствием ответа.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, WbCampaignDailyLimit>> ReadDailyLimitsAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        var json = await _settings.ReadAsync(
            DailyLimitsKey(storeId), cancellationToken);
        return json is null
            ? new Dictionary<long, WbCampaignDailyLimit>()
            : JsonSerializer.Deserialize<Dictionary<long, WbCampaignDailyLimit>>(json)
              ?? new Dictionary<long, WbCampaignDailyLimit>();
    }

    public async Task SaveDailyLimitsAsync(
        string storeId,
        IReadOnlyDictionary<long, WbCampaignDailyLimit> limits,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var existing = new Dictionary<long, WbCampaignDailyLimit>(
                await ReadDailyLimitsAsync(storeId, cancellationToken));
            foreach (var (campaignId, sample) in limits)
                if (!existing.TryGetValue(campaignId, out var old) ||
                    old.ObservedAt <= sample.ObservedAt)
                    existing[campaignId] = sample;

            await _settings.WriteAsync(DailyLimitsKey(storeId),
                JsonSerializer.Serialize(existing), DateTimeOffset.UtcNow,
                cancellationToken);
        }
        finally { _gate.Release(); }
    }

    private static string DailyLimitsKey(string storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        // This prefix differs from the balances prefix, so the two histories of one store never
        // share a key.
        return "advertising.wb.daily-limits." + storeId;
    }
}

/// <summary>
/// Наблюдённое ограничение дневного бюджета рекламной кампании WB. <paramref name="Enabled"/>
/// — явное состояние из API (поля нет ⇒ <c>null</c>).
/// </summary>
public sealed record WbCampaignDailyLimit(
    bool? Enabled, long DailyLimit, long SpentToday, string Currency,
    bool CarryOverEnabled, bool Valid, long RequiredLimit,
    DateTimeOffset ObservedAt, string Error = "");
