/*
 * Lists one store's Wildberries analytics periods that have a raw snapshot with a schema version
 * of at least 2 but below 3. The query runs while the shared _gate is held, after initialization,
 * and each row becomes a MarketplaceAnalyticsPeriod.
 */
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

public sealed partial class MarketplaceAnalyticsStore
{
    public async Task<IReadOnlyList<MarketplaceAnalyticsPeriod>> GetPeriodsMissingWarehouseDataAsync(
        string storeId,
        CancellationToken cancellationToken)
    {
        // Invalid ids fail before the gate is taken, so nothing needs releasing.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);

        // The wait is outside try, so a cancelled wait never releases a gate it did not get.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Initialization is awaited while the gate is held, before any connection opens.
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);

            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The join needs the snapshot's store and both dates to match exactly. A version 2
            // snapshot qualifies, while versions 1 and 3 do not. Rows come newest date_to first,
            // with ties ordered by later date_from.
            command.CommandText = """
                SELECT periods.store_name, periods.marketplace,
                       periods.date_from, periods.date_to, periods.state,
                       periods.requested_at, periods.started_at,
                       periods.completed_at, periods.error
                FROM analytics_periods periods
                INNER JOIN marketplace_raw_snapshots raw
                    ON raw.store_id = periods.store_id
                   AND raw.date_from = periods.date_from
                   AND raw.date_to = periods.date_to
                WHERE periods.store_id = $store_id
                  AND periods.marketplace = $wildberries
                  AND raw.schema_version >= $advertising_schema_version
                  AND raw.schema_version < $warehouse_schema_version
                ORDER BY periods.date_to DESC, periods.date_from DESC;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$wildberries", (int)MarketplaceKind.Wildberries);
            command.Parameters.AddWithValue("$advertising_schema_version", 2);
            command.Parameters.AddWithValue("$warehouse_schema_version", 3);

            var periods = new List<MarketplaceAnalyticsPeriod>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column indexes follow the SELECT order. Null timestamps stay null, and a null
                // error becomes an empty string.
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

            // This is an empty list when nothing matches.
            return periods;
        }
        finally
        {
            // This runs even when the query throws or is cancelled.
            _gate.Release();
        }
    }
}
