/*
 * Finds a store's Wildberries analytics periods whose raw snapshot has a schema version of at
 * least 3 and below 4, and returns them newest first. The whole query runs while holding the
 * shared _gate semaphore, which the finally block releases even when a step throws. Each row's
 * stored text dates and timestamps are turned back into values by ParseDate and ParseTimestamp.
 */
using System.Threading;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Analytics;

public sealed partial class MarketplaceAnalyticsStore
{
    public async Task<IReadOnlyList<MarketplaceAnalyticsPeriod>> ListPeriodsAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace storeId throws here, before the gate is taken, so nothing
        // has to be released.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Initialization is awaited inside the gate, before any connection is opened.
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The inner join drops any period with no raw snapshot for the same store and date
            // range. With the bounds below, a snapshot at version 3 is listed, but one at version
            // 2 or 4 is not. Sorting by date_to and then date_from, both descending, puts the
            // latest-ending period first.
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
  AND raw.schema_version >= $warehouse_orders_schema_version
  AND raw.schema_version < $warehouse_sales_schema_version
ORDER BY periods.date_to DESC, periods.date_from DESC;
""";
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$wildberries", (int)MarketplaceKind.Wildberries);
            command.Parameters.AddWithValue(
                "$warehouse_orders_schema_version",
                3);
            command.Parameters.AddWithValue(
                "$warehouse_sales_schema_version",
                4);
            var result = new List<MarketplaceAnalyticsPeriod>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Null timestamps stay null, but a null error becomes an empty string. StoreId
                // comes from the argument, not from the row.
                result.Add(new MarketplaceAnalyticsPeriod
                {
                    StoreId = storeId,
                    StoreName = reader.GetString(0),
                    Marketplace = (MarketplaceKind)reader.GetInt32(1),
                    From = ParseDate(reader.GetString(2)),
                    To = ParseDate(reader.GetString(3)),
                    State = (MarketplaceAnalyticsSyncState)reader.GetInt32(4),
                    RequestedAt = reader.IsDBNull(5)
                        ? null
                        : ParseTimestamp(reader.GetString(5)),
                    StartedAt = reader.IsDBNull(6)
                        ? null
                        : ParseTimestamp(reader.GetString(6)),
                    CompletedAt = reader.IsDBNull(7)
                        ? null
                        : ParseTimestamp(reader.GetString(7)),
                    Error = reader.IsDBNull(8) ? "" : reader.GetString(8)
                });
            }
            // When no row matches, the list is returned empty rather than null.
            return result;
        }
        finally { _gate.Release(); }
    }
}
