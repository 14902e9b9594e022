/*
 * Keeps each store's Ozon delivery report state as JSON in the settings store, one row per store
 * and scheme. Reads turn a missing row into an empty state, and saves write the whole record.
 * ReadSnapshotsAsync gathers the fbo snapshot, then the fbs snapshot, where each exists. Key
 * checks the store id and scheme before any settings access.
 */
using System.Text.Json;
using SelmeBex.Domain.Operational;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Operational;

/// <summary>
/// One settings row per store and scheme.
/// </summary>
public sealed class OzonDeliveryStore
{
    private readonly SqliteApplicationSettingsStore _settings;
    /// <summary>
    /// Creates the store.
    /// </summary>
    public OzonDeliveryStore(SqliteApplicationSettingsStore settings) =>
        _settings = settings;

    /// <summary>
    /// Reads one scheme state.
    /// </summary>
    public async Task<OzonDeliveryReportState> ReadAsync(
        string storeId,
        string scheme,
        CancellationToken token)
    {
        string? raw = await _settings.ReadAsync(Key(storeId, scheme), token)
            .ConfigureAwait(false);
        // A missing row and a stored JSON null both give an empty state, which RefreshAsync treats
        // as needing a new report.
        return raw is null
            ? new OzonDeliveryReportState()
            : JsonSerializer.Deserialize<OzonDeliveryReportState>(raw)
                ?? new OzonDeliveryReportState();
    }

    /// <summary>
    /// Saves one scheme state.
    /// </summary>
    public Task SaveAsync(
        string storeId,
        string scheme,
        OzonDeliveryReportState state,
        DateTimeOffset now,
        CancellationToken token) =>
        _settings.WriteAsync(
            Key(storeId, scheme),
            JsonSerializer.Serialize(state),
            now,
            token);

    /// <summary>
    /// Reads both schemes for the delivery endpoint.
    /// </summary>
    public async Task<IReadOnlyList<OzonDeliverySnapshot>> ReadSnapshotsAsync(
        string storeId,
        CancellationToken token)
    {
        List<OzonDeliverySnapshot> snapshots = [];
        // A scheme with no finished import is skipped, so the list holds zero to two snapshots.
        foreach (string scheme in new[] { "fbo", "fbs" })
        {
            OzonDeliverySnapshot? item = (await ReadAsync(storeId, scheme, token)
                .ConfigureAwait(false)).Snapshot;
            if (item is not null)
            {
                snapshots.Add(item);
            }
        }
        return snapshots;
    }

    private static string Key(string storeId, string scheme)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        // Only lowercase "fbo" and "fbs" pass; any other value throws before a key is formed.
        if (scheme is not ("fbo" or "fbs"))
        {
            throw new ArgumentException("Unknown delivery scheme.", nameof(scheme));
        }
        // For store "s1" and scheme "fbs" the key is ozon-delivered-sales-v1:s1:fbs.
        return $"ozon-delivered-sales-v1:{storeId}:{scheme}";
    }
}
