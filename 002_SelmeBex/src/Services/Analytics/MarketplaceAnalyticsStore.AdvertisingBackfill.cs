/*
 * Lists a store's Wildberries analytics periods whose matching raw snapshot has a schema version
 * below the advertising version, newest first. Access is serialized through the shared `_gate`,
 * and storage initialization is ensured before querying. One fresh connection and command are used
 * per call and disposed before the gate is released.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

public sealed partial class MarketplaceAnalyticsStore
{
    public async Task<IReadOnlyList<MarketplaceAnalyticsPeriod>> GetPeriodsWithoutAdvertisingDataAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);

        // The gate is taken before the try block, so a cancelled wait never releases a slot it did
        // not acquire.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);

            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The INNER JOIN drops periods that have no raw snapshot. A period is returned once
            // for each raw row with the same store and dates that qualifies, so several such rows
            // yield duplicates.
            command.CommandText = @"SELECT periods.store_name, periods.marketplace,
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
  AND raw.schema_version < $advertising_schema_version
ORDER BY periods.date_to DESC, periods.date_from DESC;";
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$wildberries", (int)MarketplaceKind.Wildberries);
            // Snapshots at version 2 or higher are treated as already holding advertising data and
            // are skipped.
            command.Parameters.AddWithValue("$advertising_schema_version", 2);

            var periods = new List<MarketplaceAnalyticsPeriod>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Reader indexes follow the SELECT column order. Null timestamps map to null, and
                // a null error maps to an empty string.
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
                    Error = reader.IsDBNull(8) ? string.Empty : reader.GetString(8)
                });
            }

            // An empty list is returned when nothing matches.
            return periods;
        }
        finally
        {
            _gate.Release();
        }
    }
}
