/*
 * Attaches Wildberries warehouse order or sale history to a period's stored raw snapshot in
 * SQLite, and lists the succeeded periods whose raw snapshot has an older schema version. Each
 * backfill method takes the shared _gate, then reads the period's JSON payload by store, date_from
 * and date_to. It replaces one array and the schema version on a copy, writes the payload back,
 * and marks the matching analytics_periods row succeeded, all in one transaction. PublishChanged
 * runs only after the commit succeeds and the gate is released.
 */
using System.Globalization;
using System.Linq;

using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Supplies;


using Microsoft.Data.Sqlite;


namespace SelmeBex.Services.Analytics;

public sealed partial class MarketplaceAnalyticsStore
{
    /// <summary>
    /// Case-insensitive matching lets payloads deserialize even when their property names differ in
    /// casing from the snapshot type; the same options are used for writing back.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Updates persisted warehouse-order history without marking regular periods stale.</summary>
    public async Task CompleteWarehouseOrderBackfillAsync(
        MarketplaceAnalyticsPeriod period,
        IReadOnlyCollection<MarketplaceWarehouseOrderSnapshot> warehouseOrders,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(period);
        ArgumentNullException.ThrowIfNull(warehouseOrders);
        // The marketplace check runs before the gate is taken, so a rejected period never waits on
        // the lock or opens a connection.
        if (period.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new InvalidOperationException("Дозагрузка складских заказов предназначена только для Wildberries.");
        }

        // Every path out of the try, including the exceptions thrown below, releases the gate in
        // finally.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The payload rewrite and the period state change share this transaction. An exception
            // before CommitAsync disposes it uncommitted, so neither change persists.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            MarketplaceRawAnalyticsSnapshot snapshot;
            await using (var select = connection.CreateCommand())
            {
                // BeginTransactionAsync returns the base DbTransaction type, while
                // SqliteCommand.Transaction needs the SQLite type, hence the cast.
                select.Transaction = (SqliteTransaction)transaction;
                select.CommandText = """
                    SELECT payload_json
                    FROM marketplace_raw_snapshots
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(select, period.StoreId, period.From, period.To);
                // The `as string` cast turns a missing row or a NULL column into null.
                // Whitespace-only payloads are treated the same way and abort the backfill.
                var payload = await select.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
                if (string.IsNullOrWhiteSpace(payload))
                {
                    throw new InvalidOperationException("Не найден SQLite-снимок для дозагрузки складских заказов.");
                }

                // Deserialize yields null for a payload that is the JSON literal null, which is
                // reported as unreadable data rather than a missing snapshot.
                snapshot = System.Text.Json.JsonSerializer.Deserialize<MarketplaceRawAnalyticsSnapshot>(payload, JsonOptions)
                    ?? throw new System.IO.InvalidDataException("Не удалось прочитать SQLite-снимок для дозагрузки складских заказов.");
            }
            // The `with` copy keeps every other field of the stored snapshot. ToArray detaches the
            // stored list from the caller's collection.
            var updated = snapshot with
            {
                SchemaVersion = MarketplaceRawAnalyticsSnapshot.WarehouseOrdersSchemaVersion,
                WbWarehouseOrders = warehouseOrders.ToArray()
            };
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = (SqliteTransaction)transaction;
                update.CommandText = """
                    UPDATE marketplace_raw_snapshots
                    SET schema_version = $schema_version,
                        payload_json = $payload_json
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(update, period.StoreId, period.From, period.To);
                // The schema_version column is written from the same value as the payload's
                // SchemaVersion, so the column and the JSON stay equal.
                update.Parameters.AddWithValue("$schema_version", updated.SchemaVersion);
                update.Parameters.AddWithValue("$payload_json", System.Text.Json.JsonSerializer.Serialize(updated, JsonOptions));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = (SqliteTransaction)transaction;
                // Completing the backfill leaves the period succeeded with started_at cleared, an
                // empty error and the caller's completion time.
                update.CommandText = """
                    UPDATE analytics_periods
                    SET state = $succeeded, started_at = NULL,
                        completed_at = $completed_at, error = ''
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(update, period.StoreId, period.From, period.To);
                update.Parameters.AddWithValue("$succeeded", (int)MarketplaceAnalyticsSyncState.Succeeded);
                update.Parameters.AddWithValue("$completed_at", Format(completedAt));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // The commit is the last step inside the lock, so other gate holders never see the
            // snapshot without the matching period state.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        // Subscribers are notified outside the lock, and only when every step above completed
        // without throwing.
        PublishChanged(period);
    }

    public async Task<IReadOnlyList<MarketplaceAnalyticsPeriod>> ReadWarehouseSaleBackfillPeriodsAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // With requireSucceeded set, only periods whose last sync succeeded come back, each
            // with its raw schema version and payload.
            var snapshots = await ReadPeriodsAsync(
                    connection,
                    storeId,
                    request: null,
                    requireSucceeded: true,
                    cancellationToken)
                .ConfigureAwait(false);
            // Each item's position from ReadPeriodsAsync is captured before filtering. The stable
            // OrderBy on it keeps that order. A period qualifies only if it is a Wildberries
            // period with a non-blank payload and a stored version above 0 and below
            // CurrentSchemaVersion. A version of 0 or one equal to the current version is skipped.
            return snapshots
                .Select((item, index) => new
                {
                    Snapshot = item,
                    RequestOrder = index,
                    PayloadPresent = !string.IsNullOrWhiteSpace(item.RawSnapshotPayloadJson)
                })
                .Where(item => item.PayloadPresent
                            && item.Snapshot.Period.Marketplace == MarketplaceKind.Wildberries
                            && item.Snapshot.RawSchemaVersion > 0
                            && item.Snapshot.RawSchemaVersion < MarketplaceRawAnalyticsSnapshot.CurrentSchemaVersion)
                .OrderBy(item => item.RequestOrder)
                .Select(item => item.Snapshot.Period)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Mirrors the warehouse order backfill step for step, but replaces WbWarehouseSales and stamps
    /// WarehouseSalesSchemaVersion instead.
    /// </summary>
    public async Task CompleteWarehouseSaleBackfillAsync(
        MarketplaceAnalyticsPeriod period,
        IReadOnlyCollection<MarketplaceWarehouseSaleSnapshot> warehouseSales,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(period);
        ArgumentNullException.ThrowIfNull(warehouseSales);
        // As with orders, non-Wildberries periods are rejected before the gate is taken.
        if (period.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new InvalidOperationException("Дозагрузка складских продаж предназначена только для Wildberries.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Reading, rewriting and state update again share one transaction, so a failure in any
            // of them leaves both tables untouched.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            MarketplaceRawAnalyticsSnapshot snapshot;
            await using (var select = connection.CreateCommand())
            {
                select.Transaction = (SqliteTransaction)transaction;
                select.CommandText = """
                    SELECT payload_json
                    FROM marketplace_raw_snapshots
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(select, period.StoreId, period.From, period.To);
                // No stored row, NULL or a blank payload all end here with an exception, and the
                // uncommitted transaction is discarded.
                var payload = await select.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
                if (string.IsNullOrWhiteSpace(payload))
                {
                    throw new InvalidOperationException("Не найден SQLite-снимок для дозагрузки складских продаж.");
                }

                snapshot = System.Text.Json.JsonSerializer.Deserialize<MarketplaceRawAnalyticsSnapshot>(payload, JsonOptions)
                    ?? throw new System.IO.InvalidDataException("Не удалось прочитать SQLite-снимок для дозагрузки складских продаж.");
            }
            // Only the sales array and schema version change. Warehouse orders and all other data
            // already in the stored snapshot carry over unchanged.
            var updated = snapshot with
            {
                SchemaVersion = MarketplaceRawAnalyticsSnapshot.WarehouseSalesSchemaVersion,
                WbWarehouseSales = warehouseSales.ToArray()
            };
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = (SqliteTransaction)transaction;
                update.CommandText = """
                    UPDATE marketplace_raw_snapshots
                    SET schema_version = $schema_version,
                        payload_json = $payload_json
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(update, period.StoreId, period.From, period.To);
                // The column version is taken from the updated record, matching what is serialized
                // into payload_json.
                update.Parameters.AddWithValue("$schema_version", updated.SchemaVersion);
                update.Parameters.AddWithValue("$payload_json", System.Text.Json.JsonSerializer.Serialize(updated, JsonOptions));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = (SqliteTransaction)transaction;
                // The period is marked succeeded with a cleared error and start time, the same as
                // after an order backfill.
                update.CommandText = """
                    UPDATE analytics_periods
                    SET state = $succeeded, started_at = NULL,
                        completed_at = $completed_at, error = ''
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(update, period.StoreId, period.From, period.To);
                update.Parameters.AddWithValue("$succeeded", (int)MarketplaceAnalyticsSyncState.Succeeded);
                update.Parameters.AddWithValue("$completed_at", Format(completedAt));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // Committing inside the lock keeps the payload and period state changes atomic for
            // other gate holders.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        // The change notification fires only after a successful commit and after the gate is
        // released.
        PublishChanged(period);
    }
}
