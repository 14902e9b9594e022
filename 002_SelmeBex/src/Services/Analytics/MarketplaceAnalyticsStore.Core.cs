/*
 * Keeps every store's analytics periods, their raw snapshots and the product catalogs in one
 * SQLite file, and drives each period through a small queue. RequestAsync upserts a Pending row
 * and raises WorkQueued, ClaimNextAsync moves that row to Running only while it is still Pending,
 * and CompleteAsync or FailAsync finishes it and then raises Changed. ReadAsync merges every
 * stored snapshot overlapping a range and adds data from the optional history stores. Each
 * database call waits on _gate, creates the schema on first use and opens its own short-lived
 * connection. Events are raised only after the gate is released.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// The analytics queue and raw snapshots of every store: periods are requested (Pending), claimed
/// by the sync executor (Running) and completed with a raw snapshot (Succeeded) or an error
/// (Failed). Every call on one instance runs under _gate.
/// </summary>
public sealed partial class MarketplaceAnalyticsStore
{
    /// <summary>
    /// Built once in the constructor; every operation opens a fresh connection from it and disposes
    /// it before returning.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// A one-slot semaphore serializes this instance's database work across awaits, which a lock
    /// statement cannot span; each method releases it in finally, so an exception or cancellation
    /// does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read and set only while _gate is held, so the schema script runs once per instance; if that
    /// script throws, the flag stays false and the next call tries again.
    /// </summary>
    private bool _initialized;

    public MarketplaceAnalyticsStore(string databasePath)
    {
        // Rejects null, empty and whitespace paths with a Russian message before any path
        // handling.
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе аналитики.", nameof(databasePath));
        // Resolved against the current directory once, so later calls are not affected if the
        // working directory changes; EnsureInitializedCoreAsync creates this path's parent
        // directory.
        DatabasePath = Path.GetFullPath(databasePath);
        // Shared cache lets the per-call connections to the same file share one cache, and
        // DefaultTimeout sets the command timeout in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// The database file sits directly in the durable data root under a fixed name.
    /// </summary>
    public static MarketplaceAnalyticsStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>WB paid storage is not part of the stored payload; it lives in this history.</summary>
    public WbPaidStorageHistoryStore? PaidStorageHistory { get; set; }

    /// <summary>
    /// Optional; when it is null, ReadAsync returns Ozon inputs exactly as the composer produced
    /// them.
    /// </summary>
    public OzonPlacementHistoryStore? OzonPlacementHistory { get; set; }

    public WbSalesFunnelHistoryStore? SalesFunnelHistory { get; set; }

    /// <summary>Raised after a period's stored data changed.</summary>
    public event EventHandler<MarketplaceAnalyticsChangedEventArgs>? Changed;

    /// <summary>Raised after a period was queued, so the background coordinator looks for work.</summary>
    public event Action? WorkQueued;

    /// <summary>
    /// Public so other components can announce a range change; handlers run synchronously on the
    /// caller's thread, with this store as sender.
    /// </summary>
    public void NotifyChanged(string storeId, DateOnly from, DateOnly to) =>
        Changed?.Invoke(this, new MarketplaceAnalyticsChangedEventArgs { StoreId = storeId, From = from, To = to });

    /// <summary>
    /// Used by CompleteAsync and FailAsync only after the gate is released and any commit is done,
    /// so handlers that read back see the new state.
    /// </summary>
    private void PublishChanged(MarketplaceAnalyticsPeriod period) => NotifyChanged(period.StoreId, period.From, period.To);

    /// <summary>
    /// Queues the period unless it is already queued, running or fresh. A finished period is queued
    /// again when forced, or when refreshInterval has passed since it finished; a failed one also
    /// when retryFailed is set (the background sync passes).
    /// </summary>
    public async Task RequestAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        DateTimeOffset requestedAt,
        bool forceRefresh = false,
        TimeSpan? refreshInterval = null,
        CancellationToken cancellationToken = default,
        bool retryFailed = false)
    {
        // Normalizes a reversed range, so a request for the 10th to the 1st is stored under the
        // key 1st to 10th and matches later lookups.
        if (from > to) (from, to) = (to, from);
        // Decided under the gate, but WorkQueued fires only after release, so a handler that calls
        // back into this store does not wait on a gate its own caller still holds.
        bool queued;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // State Missing means there is no row for this exact store and date pair; an
            // overlapping range with different bounds does not count.
            var current = await TryGetBookkeepingAsync(connection, store.Id, from, to, cancellationToken).ConfigureAwait(false);
            // Pending and Running are never queued twice. Failed is queued only with retryFailed,
            // or else it falls through to the last arm like Succeeded. Example: completed at
            // 10:00, requested at 16:00, interval 6 hours gives 6h >= 6h, so it is queued; with no
            // interval and no force it is not; a row with no CompletedAt is queued whenever any
            // interval is given.
            queued = current.State switch
            {
                MarketplaceAnalyticsSyncState.Missing => true,
                MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running => false,
                MarketplaceAnalyticsSyncState.Failed when retryFailed => true,
                _ => forceRefresh || (refreshInterval is { } interval
                    && (current.CompletedAt is not { } completedAt || requestedAt - completedAt >= interval))
            };
            if (queued)
            {
                await using var command = connection.CreateCommand();
                // On conflict only the name, state, requested_at and started_at change;
                // completed_at, error and the marketplace column keep their old values, and the
                // existing raw snapshot row is untouched, so readers keep seeing the previous data
                // while the refresh is pending.
                command.CommandText = """
                    INSERT INTO analytics_periods (store_id, store_name, marketplace, date_from, date_to, state,
                                                   requested_at, started_at, completed_at, error)
                    VALUES ($store_id, $store_name, $marketplace, $date_from, $date_to, $pending, $requested_at, NULL, NULL, '')
                    ON CONFLICT(store_id, date_from, date_to) DO UPDATE SET
                        store_name = excluded.store_name, state = excluded.state,
                        requested_at = excluded.requested_at, started_at = NULL;
                    """;
                AddPeriodParameters(command, store.Id, from, to);
                command.Parameters.AddWithValue("$store_name", store.Name);
                command.Parameters.AddWithValue("$marketplace", (int)store.Marketplace);
                // States and marketplaces are stored as enum integers, so renumbering either enum
                // changes the meaning of rows already on disk.
                command.Parameters.AddWithValue("$pending", (int)MarketplaceAnalyticsSyncState.Pending);
                // Timestamps are stored as UTC round-trip text and dates as yyyy-MM-dd, via the
                // Format overloads below.
                command.Parameters.AddWithValue("$requested_at", Format(requestedAt));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
        // Raised only when a row was actually inserted or reset, so a refused request does not
        // wake the coordinator.
        if (queued) WorkQueued?.Invoke();
    }

    /// <summary>Moves the pending period to Running; null when it is not pending.</summary>
    public async Task<MarketplaceAnalyticsPeriod?> ClaimNextAsync(
        DateTimeOffset startedAt, string storeId, DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The state = pending condition makes this a compare-and-set: if two callers race, or
            // the row is already Running, Succeeded or Failed, only one update affects a row. Any
            // earlier error text is cleared when work starts.
            command.CommandText = """
                UPDATE analytics_periods SET state = $running, started_at = $started_at, error = ''
                WHERE store_id = $store_id AND date_from = $date_from AND date_to = $date_to AND state = $pending;
                """;
            AddPeriodParameters(command, storeId, from, to);
            command.Parameters.AddWithValue("$running", (int)MarketplaceAnalyticsSyncState.Running);
            command.Parameters.AddWithValue("$pending", (int)MarketplaceAnalyticsSyncState.Pending);
            command.Parameters.AddWithValue("$started_at", Format(startedAt));
            // Zero rows means the period is missing or not pending, so the caller gets null and
            // must not run it.
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0) return null;
            // Read back on the same connection so the caller gets the full stored row, including
            // requested_at and the stored name.
            return await TryGetBookkeepingAsync(connection, storeId, from, to, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Saves the period's raw snapshot and marks it Succeeded in one transaction. WB paid storage
    /// rows, which the payload does not keep, go to the paid storage history.
    /// </summary>
    public async Task CompleteAsync(
        MarketplaceAnalyticsPeriod period,
        MarketplaceRawAnalyticsSnapshot snapshot,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The cast is needed because the command's Transaction property takes a
            // SqliteTransaction, and Microsoft.Data.Sqlite requires every command on a connection
            // with an open transaction to be enlisted in it.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Replaces any previous snapshot stored under the exact same store and date key;
                // snapshots with other bounds stay as they are.
                command.CommandText = """
                    INSERT INTO marketplace_raw_snapshots (store_id, date_from, date_to, schema_version, payload_json)
                    VALUES ($store_id, $date_from, $date_to, $schema_version, $payload_json)
                    ON CONFLICT(store_id, date_from, date_to) DO UPDATE SET
                        schema_version = excluded.schema_version, payload_json = excluded.payload_json;
                    """;
                AddPeriodParameters(command, period.StoreId, period.From, period.To);
                command.Parameters.AddWithValue("$schema_version", snapshot.SchemaVersion);
                // The whole record is serialized with the shared JsonOptions; DeserializeRaw reads
                // it back with the same options.
                command.Parameters.AddWithValue("$payload_json", JsonSerializer.Serialize(snapshot, JsonOptions));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // The state update has no condition on the current state, so a period re-queued while
            // it was running is still marked Succeeded here.
            await SetStateAsync(connection, transaction, period, MarketplaceAnalyticsSyncState.Succeeded, completedAt, "", cancellationToken).ConfigureAwait(false);
            // If anything before this commit throws, disposing the uncommitted transaction rolls
            // it back, so the snapshot and the state change are written together or not at all.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        // Runs outside the gate and outside the transaction. If this save throws, the period is
        // already Succeeded in the database, but Changed is not raised because the exception
        // escapes first.
        if (PaidStorageHistory is { } paidStorage && snapshot.WbPaidStorage.Count > 0)
            await paidStorage.SaveAsync(period.StoreId, period.From, period.To, snapshot.WbPaidStorage, cancellationToken).ConfigureAwait(false);
        // Raised for both WB and Ozon periods, whether or not any history store is attached.
        PublishChanged(period);
    }

    /// <summary>
    /// Marks the period Failed with failedAt stored in completed_at; any raw snapshot stored
    /// earlier for the key stays, so ReadAsync keeps returning the older data.
    /// </summary>
    public async Task FailAsync(MarketplaceAnalyticsPeriod period, string error, DateTimeOffset failedAt, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // Uses the same SetStateAsync as CompleteAsync, which needs a transaction to enlist
            // its command.
            await SetStateAsync(connection, transaction, period, MarketplaceAnalyticsSyncState.Failed, failedAt, error, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        PublishChanged(period);
    }

    /// <summary>
    /// The period's own state with a raw snapshot composed from every stored snapshot overlapping
    /// the range; RawSnapshot is null when nothing is stored for it.
    /// </summary>
    public async Task<MarketplaceAnalyticsPeriod> ReadAsync(StoreProfile store, DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        // Both values are read under the gate; the composing and history lookups below run after
        // release, so slow work there does not block other store calls.
        MarketplaceAnalyticsPeriod bookkeeping;
        IReadOnlyList<MarketplaceAnalyticsStoredSnapshot> stored;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // For a key with no row this returns a Missing period, which the final with-expression
            // fills with the profile's name and marketplace.
            bookkeeping = await TryGetBookkeepingAsync(connection, store.Id, from, to, cancellationToken).ConfigureAwait(false);
            // requireSucceeded is false, so snapshots whose periods are now Pending, Running or
            // Failed still feed the composed result.
            stored = await ReadPeriodsAsync(connection, store.Id, new MarketplaceHistoryPeriod(from, to), false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        // An empty list leaves RawSnapshot null; otherwise every overlapping snapshot, including
        // ones with different bounds, is merged into the requested range.
        var raw = stored.Count == 0 ? null : MarketplaceRawAnalyticsRangeComposer.Compose(store, from, to, stored);
        // For WB the paid storage rows always come from the history store, replacing whatever the
        // composed snapshot carried; with no snapshot or no history store nothing changes.
        if (raw is not null && store.Marketplace == MarketplaceKind.Wildberries && PaidStorageHistory is { } paidStorage)
            raw = raw with { WbPaidStorage = (await paidStorage.LoadAsync(store.Id, from, to, cancellationToken).ConfigureAwait(false)).Rows };
        // Ozon storage not tied to a product is spread over SKUs by the placement report.
        if (raw is not null && store.Marketplace == MarketplaceKind.Ozon && OzonPlacementHistory is { } placement)
            raw = raw with
            {
                OzonInputs = OzonPlacementStorageAllocator.Allocate(raw.OzonInputs,
                    await placement.LoadMonthlyCostsAsync(store.Id, from, to, cancellationToken).ConfigureAwait(false))
            };
        // The stored name wins unless it is empty, while the marketplace is always taken from the
        // current profile rather than the stored column.
        return bookkeeping with
        {
            StoreName = string.IsNullOrEmpty(bookkeeping.StoreName) ? store.Name : bookkeeping.StoreName,
            Marketplace = store.Marketplace,
            RawSnapshot = raw
        };
    }

    /// <summary>
    /// Each range goes through ReadAsync separately, taking and releasing the gate each time, so a
    /// write can land between two ranges; an empty input gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceAnalyticsPeriod>> ReadPeriodsAsync(
        StoreProfile store, IEnumerable<MarketplaceHistoryPeriod> ranges, CancellationToken cancellationToken = default)
    {
        var result = new List<MarketplaceAnalyticsPeriod>();
        foreach (var range in ranges)
            result.Add(await ReadAsync(store, range.From, range.To, cancellationToken).ConfigureAwait(false));
        return result;
    }

    /// <summary>Every stored period of the store with its state, ordered by start date.</summary>
    public async Task<IReadOnlyList<MarketplaceAnalyticsPeriodState>> ReadPeriodStatesAsync(string storeId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The LEFT JOIN keeps periods that have no snapshot yet; the last column is true only
            // when a snapshot row with the same exact key exists.
            command.CommandText = """
                SELECT periods.date_from, periods.date_to, periods.state, raw.store_id IS NOT NULL
                FROM analytics_periods periods
                LEFT JOIN marketplace_raw_snapshots raw
                    ON raw.store_id = periods.store_id AND raw.date_from = periods.date_from AND raw.date_to = periods.date_to
                WHERE periods.store_id = $store_id
                ORDER BY periods.date_from, periods.date_to;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            var result = new List<MarketplaceAnalyticsPeriodState>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var from = ParseDate(reader.GetString(0));
                var to = ParseDate(reader.GetString(1));
                // The snapshot range is null for periods without stored data, letting callers tell
                // an empty Succeeded or Pending row from one with data.
                result.Add(new MarketplaceAnalyticsPeriodState(from, to, (MarketplaceAnalyticsSyncState)reader.GetInt32(2),
                    reader.GetBoolean(3) ? new MarketplaceHistoryPeriod(from, to) : null));
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Catalogs are one row per store, replaced wholesale on each save.
    /// </summary>
    public async Task<MarketplaceAnalyticsCatalogSnapshot?> ReadCatalogAsync(string storeId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT updated_at, payload_json FROM marketplace_catalogs WHERE store_id = $store_id;";
            command.Parameters.AddWithValue("$store_id", storeId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // No row means no catalog was saved for this store yet, so the result is null instead
            // of an empty catalog.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
            return new MarketplaceAnalyticsCatalogSnapshot
            {
                StoreId = storeId,
                UpdatedAt = ParseTimestamp(reader.GetString(0)),
                Products = JsonSerializer.Deserialize<OzonProductCatalogItem[]>(reader.GetString(1), JsonOptions) ?? []
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DateTimeOffset?> ReadCatalogUpdatedAtAsync(string storeId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT updated_at FROM marketplace_catalogs WHERE store_id = $store_id;";
            command.Parameters.AddWithValue("$store_id", storeId);
            // ExecuteScalar yields null when the store has no row, so the type pattern fails and
            // the method returns null.
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string value
                ? ParseTimestamp(value)
                : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveCatalogAsync(string storeId, IReadOnlyList<OzonProductCatalogItem> products, DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Upsert on the store key: a second save replaces both the timestamp and the whole
            // product list.
            command.CommandText = """
                INSERT INTO marketplace_catalogs (store_id, updated_at, payload_json) VALUES ($store_id, $updated_at, $payload_json)
                ON CONFLICT(store_id) DO UPDATE SET updated_at = excluded.updated_at, payload_json = excluded.payload_json;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$updated_at", Format(updatedAt));
            command.Parameters.AddWithValue("$payload_json", JsonSerializer.Serialize(products, JsonOptions));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stored periods with a raw snapshot, newest end date first. A request range keeps only
    /// snapshots that overlap it; requireSucceeded keeps only succeeded periods.
    /// </summary>
    private static async Task<IReadOnlyList<MarketplaceAnalyticsStoredSnapshot>> ReadPeriodsAsync(
        SqliteConnection connection,
        string storeId,
        MarketplaceHistoryPeriod? request,
        bool requireSucceeded,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Overlap is inclusive: a snapshot from the 1st to the 10th matches a request from the
        // 10th to the 20th because 1st <= 20th and 10th >= 10th. Dates are fixed-width yyyy-MM-dd
        // text, so SQLite's text comparison orders them like dates.
        command.CommandText = """
            SELECT periods.store_name, periods.marketplace, periods.date_from, periods.date_to, periods.state,
                   periods.requested_at, periods.started_at, periods.completed_at, periods.error,
                   raw.schema_version, raw.payload_json
            FROM marketplace_raw_snapshots raw
            INNER JOIN analytics_periods periods
                ON raw.store_id = periods.store_id AND raw.date_from = periods.date_from AND raw.date_to = periods.date_to
            WHERE raw.store_id = $store_id
              AND ($all = 1 OR (raw.date_from <= $date_to AND raw.date_to >= $date_from))
              AND ($require_succeeded = 0 OR periods.state = $succeeded)
            ORDER BY periods.date_to DESC, periods.date_from DESC;
            """;
        // With no request the date parameters get default values, which are ignored because $all
        // is 1.
        AddPeriodParameters(command, storeId, request?.From ?? default, request?.To ?? default);
        command.Parameters.AddWithValue("$all", request is null ? 1 : 0);
        command.Parameters.AddWithValue("$require_succeeded", requireSucceeded ? 1 : 0);
        command.Parameters.AddWithValue("$succeeded", (int)MarketplaceAnalyticsSyncState.Succeeded);
        var result = new List<MarketplaceAnalyticsStoredSnapshot>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Nullable timestamp columns become null, and a null error becomes the empty string.
            var period = new MarketplaceAnalyticsPeriod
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
                Error = reader.IsDBNull(8) ? "" : reader.GetString(8)
            };
            // The schema version and the raw payload text are passed on with DeserializeRaw, which
            // turns the JSON into a snapshot.
            result.Add(new MarketplaceAnalyticsStoredSnapshot(period, reader.GetInt32(9), reader.GetString(10), DeserializeRaw));
        }
        return result;
    }

    /// <summary>Stored Ozon snapshots are rebuilt from their finance payloads on every read.</summary>
    private static MarketplaceRawAnalyticsSnapshot DeserializeRaw(string json) =>
        OzonSnapshotRebuilder.Rebuild(JsonSerializer.Deserialize<MarketplaceRawAnalyticsSnapshot>(json, JsonOptions)
            ?? throw new InvalidDataException("Не удалось прочитать SQLite-снимок аналитики."));

    /// <summary>
    /// Writes state, timestamp and error without checking the previous state; FailAsync also stores
    /// its failure time in completed_at, which RequestAsync later measures refreshInterval from.
    /// </summary>
    private static async Task SetStateAsync(SqliteConnection connection, SqliteTransaction transaction, MarketplaceAnalyticsPeriod period,
        MarketplaceAnalyticsSyncState state, DateTimeOffset completedAt, string error, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE analytics_periods SET state = $state, completed_at = $completed_at, error = $error
            WHERE store_id = $store_id AND date_from = $date_from AND date_to = $date_to;
            """;
        AddPeriodParameters(command, period.StoreId, period.From, period.To);
        command.Parameters.AddWithValue("$state", (int)state);
        command.Parameters.AddWithValue("$completed_at", Format(completedAt));
        command.Parameters.AddWithValue("$error", error);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the tables once. Periods left Running by a previous process go back to Pending, so
    /// they are picked up again.
    /// </summary>
    private async Task EnsureInitializedCoreAsync(CancellationToken cancellationToken)
    {
        // Checked only by callers that already hold _gate, so two calls cannot both run the schema
        // script on one instance.
        if (_initialized) return;
        // Creates the parent folder of the database file, since SQLite creates the file but not
        // missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // One command runs all statements in order; the final UPDATE returns periods left Running
        // by a previous process to Pending and clears their start time, so ClaimNextAsync can take
        // them again.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS analytics_periods (
                store_id TEXT NOT NULL, store_name TEXT NOT NULL, marketplace INTEGER NOT NULL,
                date_from TEXT NOT NULL, date_to TEXT NOT NULL, state INTEGER NOT NULL,
                requested_at TEXT, started_at TEXT, completed_at TEXT, error TEXT NOT NULL DEFAULT '',
                PRIMARY KEY (store_id, date_from, date_to));
            CREATE TABLE IF NOT EXISTS marketplace_raw_snapshots (
                store_id TEXT NOT NULL, date_from TEXT NOT NULL, date_to TEXT NOT NULL,
                schema_version INTEGER NOT NULL, payload_json TEXT NOT NULL,
                PRIMARY KEY (store_id, date_from, date_to));
            CREATE TABLE IF NOT EXISTS marketplace_catalogs (
                store_id TEXT NOT NULL PRIMARY KEY, updated_at TEXT NOT NULL, payload_json TEXT NOT NULL);
            UPDATE analytics_periods SET state = $pending, started_at = NULL WHERE state = $running;
            """;
        command.Parameters.AddWithValue("$pending", (int)MarketplaceAnalyticsSyncState.Pending);
        command.Parameters.AddWithValue("$running", (int)MarketplaceAnalyticsSyncState.Running);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Set only after the whole script succeeded.
        _initialized = true;
    }

    /// <summary>
    /// The caller owns and disposes the returned connection; each one is opened before it is handed
    /// back.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Every statement keyed by period binds these three parameters, so the key text is always
    /// formatted the same way.
    /// </summary>
    private static void AddPeriodParameters(SqliteCommand command, string storeId, DateOnly from, DateOnly to)
    {
        command.Parameters.AddWithValue("$store_id", storeId);
        command.Parameters.AddWithValue("$date_from", Format(from));
        command.Parameters.AddWithValue("$date_to", Format(to));
    }

    /// <summary>
    /// Fixed invariant format, so keys match exactly and text comparisons in SQL sort
    /// chronologically.
    /// </summary>
    private static string Format(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converted to UTC before formatting, so equal instants stored from different offsets get
    /// identical text; ParseTimestamp reads it back with a zero offset.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// ParseExact accepts only the format Format(DateOnly) writes and throws on anything else.
    /// </summary>
    private static DateOnly ParseDate(string value) => DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
