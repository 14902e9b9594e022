using System.Globalization;
using System.Linq;

using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Services;
using SelmeBex.Domain.Supplies;


using Microsoft.Data.Sqlite;

using SelmeBex.Infrastructure;
using SelmeBex.Domain.Inventory;

namespace SelmeBex.Services.Analytics;

public sealed partial class MarketplaceAnalyticsStore
{
    /// <summary>
    /// Stored payloads are read with case-insensitive property names, so a casing change in JSON
    /// keys still binds.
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
        // Only Wildberries periods are accepted; any other marketplace throws before the gate is
        // taken.
        if (period.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new InvalidOperationException("Дозагрузка складских заказов предназначена только для Wildberries.");
        }

        // The gate serializes all access to the store. It is released in finally even when a step
        // throws.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // One transaction covers the payload rewrite and the period state change. If any step
            // throws, disposal without commit rolls both back.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            MarketplaceRawAnalyticsSnapshot snapshot;
            await using (var select = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite needs the command's Transaction set while the connection
                // has an open transaction.
                select.Transaction = (SqliteTransaction)transaction;
                select.CommandText = """
                    SELECT payload_json
                    FROM marketplace_raw_snapshots
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(select, period.StoreId, period.From, period.To);
                // A missing row gives null here. It is rejected together with an empty or
                // whitespace payload.
                var payload = await select.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
                if (string.IsNullOrWhiteSpace(payload))
                {
                    throw new InvalidOperationException("Не найден SQLite-снимок для дозагрузки складских заказов.");
                }

                // A JSON null payload deserializes to null and is reported as unreadable data.
                snapshot = System.Text.Json.JsonSerializer.Deserialize<MarketplaceRawAnalyticsSnapshot>(payload, JsonOptions)
                    ?? throw new System.IO.InvalidDataException("Не удалось прочитать SQLite-снимок для дозагрузки складских заказов.");
            }
            // The with-expression keeps every other payload field. The warehouse orders are
            // replaced as a whole, not merged, so an empty collection clears them. Schema version
            // 3 is written whatever version was stored.
            var updated = snapshot with
            {
                SchemaVersion = 3,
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
                update.Parameters.AddWithValue("$schema_version", updated.SchemaVersion);
                update.Parameters.AddWithValue("$payload_json", System.Text.Json.JsonSerializer.Serialize(updated, JsonOptions));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = (SqliteTransaction)transaction;
                // The period becomes Succeeded and its start time and error are cleared, whatever
                // state it had. If no row matches, zero rows change and no error is raised.
                update.CommandText = """
                    UPDATE analytics_periods
                    SET state = $succeeded, started_at = NULL,
                        completed_at = $completed_at, error = ''
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(update, period.StoreId, period.From, period.To);
                update.Parameters.AddWithValue("$succeeded", (int)AnalyticsPeriodState.Succeeded);
                update.Parameters.AddWithValue("$completed_at", Format(completedAt));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        // Listeners are notified only after a commit, and after the gate is released. A failure
        // anywhere above skips the notification.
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
            var snapshots = await ReadPeriodsAsync(
                    connection,
                    storeId,
                    request: null,
                    requireSucceeded: true,
                    cancellationToken)
                .ConfigureAwait(false);
            // The result has succeeded Wildberries periods that have a stored payload and a raw
            // schema version from 1 up to CurrentSchemaVersion minus one. Version 0 and rows
            // already at the current version are left out. Because OrderBy is stable, the order
            // returned by ReadPeriodsAsync is kept.
            return snapshots
                .Select((item, index) => new
                {
                    Snapshot = item,
                    RequestOrder = index,
                    PayloadPresent = !string.IsNullOrWhiteSpace(item.Snapshot.RawSnapshotPayloadJson)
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

    public async Task CompleteWarehouseSaleBackfillAsync(
        MarketplaceAnalyticsPeriod period,
        IReadOnlyCollection<MarketplaceWarehouseSaleSnapshot> warehouseSales,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(period);
        ArgumentNullException.ThrowIfNull(warehouseSales);
        if (period.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new InvalidOperationException("Дозагрузка складских продаж предназначена только для Wildberries.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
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
                var payload = await select.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
                if (string.IsNullOrWhiteSpace(payload))
                {
                    throw new InvalidOperationException("Не найден SQLite-снимок для дозагрузки складских продаж.");
                }

                snapshot = System.Text.Json.JsonSerializer.Deserialize<MarketplaceRawAnalyticsSnapshot>(payload, JsonOptions)
                    ?? throw new System.IO.InvalidDataException("Не удалось прочитать SQLite-снимок для дозагрузки складских продаж.");
            }
            // Warehouse sales are replaced as a whole, not merged. Schema version 4 is always
            // written, which lifts the period out of the ReadWarehouseSaleBackfillPeriodsAsync
            // list when 4 is the current version.
            var updated = snapshot with
            {
                SchemaVersion = 4,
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
                update.Parameters.AddWithValue("$schema_version", updated.SchemaVersion);
                update.Parameters.AddWithValue("$payload_json", System.Text.Json.JsonSerializer.Serialize(updated, JsonOptions));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = (SqliteTransaction)transaction;
                update.CommandText = """
                    UPDATE analytics_periods
                    SET state = $succeeded, started_at = NULL,
                        completed_at = $completed_at, error = ''
                    WHERE store_id = $store_id AND date_from = $date_from
                      AND date_to = $date_to;
                    """;
                AddPeriodParameters(update, period.StoreId, period.From, period.To);
                update.Parameters.AddWithValue("$succeeded", (int)AnalyticsPeriodState.Succeeded);
                update.Parameters.AddWithValue("$completed_at", Format(completedAt));
                await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        PublishChanged(period);
    }

    /// <summary>
    /// Task.Run moves the paged read off the calling thread.
    /// </summary>
    public Task<MarketplaceRawAnalyticsSnapshot> ReadWbFinancialHistoryAsync(
        StoreProfile store,
        CancellationToken cancellationToken = default)
        => Task.Run(() => ReadWbFinancialHistoryCoreAsync(store, cancellationToken), cancellationToken);

    private async Task<MarketplaceRawAnalyticsSnapshot> ReadWbFinancialHistoryCoreAsync(
        StoreProfile store,
        CancellationToken cancellationToken)
    {
        const int PageSize = 1000;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken);
            var history = new WbFinancialHistory();
            for (var offset = 0; ; offset += PageSize)
            {
                // The inner join keeps, for each report date, only rows from that date's latest
                // import (MAX imported_at), so older imports of the same day never appear.
                // Ordering by report_date and nm_id keeps paging stable between pages.
                const string SqlTemplate = """
                    SELECT row.nm_id, row.report_date, row.total_price,
                           row.discount_percent, row.spp_percent,
                           row.buyer_price, row.forecast_buyer_price,
                           row.average_spp, row.forecast_average_spp
                    FROM wb_financial_catalog_daily_products row
                    INNER JOIN (
                        SELECT store_id, report_date, MAX(imported_at) AS imported_at
                        FROM wb_financial_catalog_daily_products
                        WHERE store_id = $store_id
                              AND report_date >= $from AND report_date <= $to
                        GROUP BY store_id, report_date
                    ) latest
                        ON latest.store_id = row.store_id
                           AND latest.report_date = row.report_date
                           AND latest.imported_at = row.imported_at
                    WHERE row.store_id = $store_id
                          AND (($product_filter = 0 AND row.nm_id = $product_nm_id)
                               OR ($product_filter <> 0 AND row.category = $product_switch))
                    ORDER BY row.report_date, row.nm_id
                    LIMIT $limit OFFSET $offset;
                    """;
                await using var command = connection.CreateCommand();
                command.CommandText = SqlTemplate;
                command.Parameters.AddWithValue("$store_id", store.Id);
                // The date range comes from WorkingRange of today's local date. Both ends are
                // written as invariant yyyy-MM-dd text so the string comparison in SQL follows
                // date order.
                var summaryRange = WildberriesSalesFunnelSummaryTimeZone.WorkingRange(DateOnly.FromDateTime(DateTime.Now));
                command.Parameters.AddWithValue("$from", summaryRange.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$to", summaryRange.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // These parameters select either a single nm_id ($product_filter = 0) or a
                // category (any other value).
                WildberriesSalesFunnelHistory.AddProductFilterParameters(command);
                command.Parameters.AddWithValue("$limit", PageSize);
                command.Parameters.AddWithValue("$offset", offset);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                var count = 0;
                while (await reader.ReadAsync(cancellationToken))
                {
                    count++;
                    // A report date that cannot be parsed stops the whole read instead of skipping
                    // the row.
                    if (!DateOnly.TryParse(
                        reader.GetString(1),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var date))
                    {
                        throw new InvalidDataException("Локальная история WB содержит некорректную дату отчета.");
                    }
                    // Arguments are taken by reader ordinal, not in SELECT order: ordinal 7 is
                    // passed before 6. Keep the ordinals in step with the SELECT list when columns
                    // change. NULL columns become null. Non-null REAL values are read as double
                    // and then cast to decimal.
                    history.Append(new WbFinancialCatalogDay(
                        reader.GetInt32(0),
                        date,
                        reader.IsDBNull(2) ? null : (decimal)reader.GetDouble(2),
                        null,
                        reader.IsDBNull(3) ? null : (decimal)reader.GetDouble(3),
                        SelmeBex.Domain.Marketplaces.WbSellerAnalyticsFinancialMath.FromListedPrice(
                            reader.IsDBNull(4) ? null : (decimal)reader.GetDouble(4),
                            reader.IsDBNull(2) ? null : (decimal)reader.GetDouble(2),
                            reader.IsDBNull(3) ? null : (decimal)reader.GetDouble(3)),
                        reader.IsDBNull(5) ? null : (decimal)reader.GetDouble(5),
                        true,
                        reader.IsDBNull(7) ? null : (decimal)reader.GetDouble(7),
                        true,
                        reader.IsDBNull(6) ? null : (decimal)reader.GetDouble(6),
                        true,
                        reader.IsDBNull(8) ? null : (decimal)reader.GetDouble(8),
                        true));
                }
                // A short page ends paging. For example, 2500 matching rows are read as pages of
                // 1000, 1000 and 500. Exactly 2000 rows cost one more query that returns nothing.
                if (count < PageSize)
                {
                    break;
                }
            }

            // The result carries only the financial history, no Ozon inputs, the current schema
            // version and a UTC retrieval time.
            return new MarketplaceRawAnalyticsSnapshot(
                MarketplaceRawAnalyticsSnapshot.CurrentSchemaVersion,
                MarketplaceKind.Wildberries,
                store.Id,
                Array.Empty<OzonProfitabilityInput>(),
                WbFinancialHistory: history,
                SourceRetrievedAt: DateTimeOffset.UtcNow);
        }
        finally
        {
            _gate.Release();
        }
    }
}
