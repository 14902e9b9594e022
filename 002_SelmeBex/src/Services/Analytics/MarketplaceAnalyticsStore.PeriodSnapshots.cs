/*
 * Reads every stored analytics period for one shop from the SQLite table analytics_periods and
 * returns them as MarketplaceAnalyticsPeriod objects. The whole read runs while holding the shared
 * _gate semaphore, after EnsureInitializedCoreAsync and on a freshly opened connection; ParseDate
 * and ParseTimestamp convert the stored text columns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Общее SQLite-хранилище аналитики по всем магазинам. Хранит набор скачанных
/// периодов (<see cref="MarketplaceAnalyticsPeriod"/>).
/// </summary>
public sealed partial class MarketplaceAnalyticsStore
{
    public async Task<IReadOnlyList<MarketplaceAnalyticsPeriod>> GetPeriodSnapshotsAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        // If cancellation fires while waiting, the exception is thrown before the try block, so an
        // unacquired gate is never released.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Schema setup finishes before the SELECT runs, while the gate is still held.
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);

            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Rows come back in chronological order, sorted first by date_from and then by
            // date_to.
            command.CommandText =
                "SELECT store_name, marketplace, date_from, date_to, state,\n" +
                "       requested_at, started_at, completed_at, error\n" +
                "FROM analytics_periods\n" +
                "WHERE store_id = $store_id\n" +
                "ORDER BY date_from, date_to;";
            command.Parameters.AddWithValue("$store_id", storeId);

            // A shop with no rows gets an empty list, not null.
            var periods = new List<MarketplaceAnalyticsPeriod>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Marketplace and State are stored as integers and cast straight to their enums.
                // Null timestamps stay null, and a null error becomes "".
                periods.Add(new MarketplaceAnalyticsPeriod
                {
                    StoreId = storeId,
                    StoreName = reader.GetString(0),
                    Marketplace = (MarketplaceKind)reader.GetInt32(1),
                    From = ParseDate(reader.GetString(2)),
                    To = ParseDate(reader.GetString(3)),
                    State = (MarketplaceAnalyticsSyncState)reader.GetInt32(4),
                    RequestedAt = reader.IsDBNull(5) ? null : ParseTimestamp(reader.GetString(5)),
                    StartedAt = reader.IsDBNull(6) ? null : ParseTimestamp(reader.GetString(6)),
                    CompletedAt = reader.IsDBNull(7) ? null : ParseTimestamp(reader.GetString(7)),
                    Error = reader.IsDBNull(8) ? "" : reader.GetString(8),
                });
            }

            return periods;
        }
        finally
        {
            // Runs even when the query or parsing throws, so the gate is freed for other callers.
            _gate.Release();
        }
    }
}
