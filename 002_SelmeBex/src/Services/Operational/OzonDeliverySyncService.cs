/*
 * Fetches Ozon delivery reports per store through a resumable create-then-poll cycle, with
 * progress kept in OzonDeliveryStore. RefreshAsync runs one refresh per store id at a time and
 * handles fbo, then fbs. For each scheme it skips a fresh snapshot, requests a report when needed,
 * polls for the result, and then saves the snapshot with the code cleared.
 */
using System.Collections.Concurrent;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Operational;

/// <summary>
/// Minimal Ozon resume state machine.
/// </summary>
public sealed class OzonDeliverySyncService
{
    /// <summary>
    /// One semaphore per store id, created on first use and never removed, so refreshes of the same
    /// store queue while different stores run in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates =
        new(StringComparer.Ordinal);
    private readonly OzonDeliveryReportApi _api;
    private readonly OzonDeliveryStore _store;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Creates the service.
    /// </summary>
    public OzonDeliverySyncService(
        OzonDeliveryReportApi api,
        OzonDeliveryStore store,
        TimeProvider clock)
    {
        _api = api;
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// Refreshes each of FBO and FBS that has no fresh success.
    /// </summary>
    public async Task RefreshAsync(
        StoreProfile profile,
        string key,
        CancellationToken token)
    {
        SemaphoreSlim gate = _gates.GetOrAdd(profile.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            foreach (string scheme in new[] { "fbo", "fbs" })
            {
                DateTimeOffset now = _clock.GetUtcNow();
                OzonDeliveryReportState state = await _store.ReadAsync(
                    profile.Id,
                    scheme,
                    token).ConfigureAwait(false);
                OzonDeliverySnapshot? snapshot = state.Snapshot;
                // CapturedAt is copied from RequestedAt below, so freshness counts from the
                // request; a report requested at 10:00 UTC is skipped until 12:00.
                if (snapshot is not null && now - snapshot.CapturedAt < TimeSpan.FromHours(2))
                {
                    continue;
                }

                // A code older than one day is replaced by a new request, while a younger one is
                // reused. Saving the code before polling lets a deferred run resume it.
                if (state.PendingCode is null ||
                    now - state.RequestedAt > TimeSpan.FromDays(1))
                {
                    string code = await _api.CreateAsync(
                        profile.ClientId,
                        key,
                        scheme,
                        now,
                        token).ConfigureAwait(false);
                    state = state with
                    {
                        PendingCode = code,
                        RequestedAt = now
                    };
                    await _store.SaveAsync(profile.Id, scheme, state, now, token)
                        .ConfigureAwait(false);
                }

                IReadOnlyList<OzonDeliveredSale>? sales = null;
                // Up to 12 reads, each empty read followed by a 3-second pause, so about 36
                // seconds of waiting before deferring.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    sales = await _api.ReadAsync(
                        profile.ClientId,
                        key,
                        state.PendingCode,
                        token).ConfigureAwait(false);
                    if (sales is not null) break;
                    await Task.Delay(
                        TimeSpan.FromSeconds(3),
                        token).ConfigureAwait(false);
                }
                if (sales is null)
                {
                    // The pending code stays saved for a later call to resume. Throwing here also
                    // leaves any later scheme in this call unprocessed.
                    throw new AdvertisingRequestDeferredException(
                        now.AddMinutes(1),
                        "Ozon формирует отчёт вручений. Продолжим загрузку позже.");
                }
                // To is the request day in UTC+3, so a request at 22:30 UTC falls on the next
                // calendar day.
                OzonDeliverySnapshot next = new()
                {
                    From = OzonDeliveryReportApi.HistoryFrom,
                    To = DateOnly.FromDateTime(state.RequestedAt
                        .ToOffset(TimeSpan.FromHours(3)).DateTime),
                    CapturedAt = state.RequestedAt,
                    Sales = sales
                };
                await _store.SaveAsync(
                    profile.Id,
                    scheme,
                    state with { PendingCode = null, Snapshot = next },
                    _clock.GetUtcNow(),
                    token).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}
