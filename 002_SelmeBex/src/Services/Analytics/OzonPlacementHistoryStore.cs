/*
 * Keeps a SQLite cache of Ozon placement rows per store, day, SKU and warehouse, plus a list of
 * date ranges that were fully saved and a log of report requests by code. Every database call from
 * this instance passes through one single-slot semaphore. On first use it creates the schema, then
 * opens a short-lived connection of its own. SaveAsync replaces a whole date range in one
 * transaction: it deletes old rows and covered periods, inserts the filtered rows, then records
 * the period. Dates and timestamps are stored as fixed-width text, so SQL string comparisons
 * follow chronological order.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Persistence;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Persistent daily Ozon placement cache; period calculations read the indexed SQLite rows.
/// </summary>
public sealed class OzonPlacementHistoryStore
{
    /// <summary>
    /// Written into the state column when a request is recorded. LoadPendingRequestAsync filters on
    /// it, and CompleteRequestAsync replaces it with "done" or "failed".
    /// </summary>
    private const string PendingState = "pending";

    /// <summary>
    /// Built once in the constructor. Every operation opens a new connection from it and disposes
    /// that connection when it finishes.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes all database work on this instance, including the first-time schema creation, so
    /// _initialized is only read and written while the gate is held. Separate instances pointing at
    /// the same file are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after the schema script succeeds. If that script throws, the flag stays false and
    /// the next call runs the script again.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Rejects a blank path and resolves a relative path against the current directory. Nothing
    /// touches the disk here: ReadWriteCreate lets the first open create the file, and the
    /// directory and tables appear on the first operation.
    /// </summary>
    public OzonPlacementHistoryStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе отчёта о размещении Ozon.", nameof(databasePath));
        DatabasePath = Path.GetFullPath(databasePath);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Places the database file directly in the data store's root directory.
    /// </summary>
    public static OzonPlacementHistoryStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>
    /// Replaces everything stored for the store in the inclusive range [from, to] with the given
    /// rows, in one transaction. An empty collection therefore clears the range but still records
    /// it as a completed period with a row count of 0.
    /// </summary>
    public async Task SaveAsync(
        string storeId,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<OzonPlacementRecord> rows,
        DateTimeOffset completedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ValidateRange(storeId, from, to);
        // Rows dated outside the range or with a blank Sku are silently dropped. For example, with
        // a range covering days 1 to 3, a row dated day 4 is skipped and is not counted in
        // row_count.
        var inRange = rows
            .Where(row => row.Date >= from && row.Date <= to && !string.IsNullOrWhiteSpace(row.Sku))
            .ToArray();

        // The gate is taken before initialization so that schema creation and the save cannot
        // interleave with another call on this instance.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The delete, the inserts and the period record commit together. If anything throws
            // before CommitAsync, disposing the uncommitted transaction rolls it back, and the
            // previous data for the range stays intact.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            await using (var delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                // Rows are removed for every day in the range, but a stored period is removed only
                // if it lies fully inside [from, to]. A period that merely overlaps the range
                // keeps its coverage record, even though its rows inside the range are replaced.
                delete.CommandText = """
                    DELETE FROM ozon_placement_rows
                    WHERE store_id = $store_id AND date BETWEEN $date_from AND $date_to;
                    DELETE FROM ozon_placement_periods
                    WHERE store_id = $store_id
                      AND date_from >= $date_from AND date_to <= $date_to;
                    """;
                AddRange(delete, storeId, from, to);
                await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // The range was just emptied, so a key conflict can only come from two input rows
                // with the same date, SKU and warehouse after trimming. Such rows are summed
                // rather than overwritten, and the first offer_id is kept. For example, amounts
                // 10.5 and 4.5 for one key become a single row with amount 15.0.
                insert.CommandText = """
                    INSERT INTO ozon_placement_rows (
                        store_id, date, sku, warehouse, offer_id, quantity,
                        paid_quantity, volume_ml, paid_volume_ml, amount)
                    VALUES (
                        $store_id, $date, $sku, $warehouse, $offer_id, $quantity,
                        $paid_quantity, $volume_ml, $paid_volume_ml, $amount)
                    ON CONFLICT(store_id, date, sku, warehouse) DO UPDATE SET
                        quantity = quantity + excluded.quantity,
                        paid_quantity = paid_quantity + excluded.paid_quantity,
                        volume_ml = volume_ml + excluded.volume_ml,
                        paid_volume_ml = paid_volume_ml + excluded.paid_volume_ml,
                        amount = amount + excluded.amount;
                    """;
                insert.Parameters.AddWithValue("$store_id", storeId);
                // The parameters are created once and only their values change per row, so one
                // prepared command is reused for the whole batch.
                var date = insert.Parameters.Add("$date", SqliteType.Text);
                var sku = insert.Parameters.Add("$sku", SqliteType.Text);
                var warehouse = insert.Parameters.Add("$warehouse", SqliteType.Text);
                var offerId = insert.Parameters.Add("$offer_id", SqliteType.Text);
                var quantity = insert.Parameters.Add("$quantity", SqliteType.Integer);
                var paidQuantity = insert.Parameters.Add("$paid_quantity", SqliteType.Integer);
                var volume = insert.Parameters.Add("$volume_ml", SqliteType.Real);
                var paidVolume = insert.Parameters.Add("$paid_volume_ml", SqliteType.Real);
                var amount = insert.Parameters.Add("$amount", SqliteType.Real);
                foreach (var row in inRange)
                {
                    date.Value = Format(row.Date);
                    // The primary key is built from trimmed values, so " A" and "A" collapse into
                    // the same row and are summed.
                    sku.Value = row.Sku.Trim();
                    warehouse.Value = row.Warehouse.Trim();
                    offerId.Value = row.OfferId.Trim();
                    quantity.Value = row.Quantity;
                    paidQuantity.Value = row.PaidQuantity;
                    // Decimals are stored as SQLite REAL, which is a double, so they can come back
                    // with binary rounding. The readers round Amount back to two decimal places.
                    volume.Value = (double)row.VolumeMl;
                    paidVolume.Value = (double)row.PaidVolumeMl;
                    amount.Value = (double)row.Amount;
                    await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            await using (var period = connection.CreateCommand())
            {
                period.Transaction = transaction;
                // row_count is the number of filtered input rows, not the number of stored rows
                // after merging. Two duplicate-key inputs give a row_count of 2 but only one
                // stored row.
                period.CommandText = """
                    INSERT INTO ozon_placement_periods (
                        store_id, date_from, date_to, completed_at, row_count)
                    VALUES ($store_id, $date_from, $date_to, $completed_at, $row_count)
                    ON CONFLICT(store_id, date_from, date_to) DO UPDATE SET
                        completed_at = excluded.completed_at,
                        row_count = excluded.row_count;
                    """;
                AddRange(period, storeId, from, to);
                // Stored as UTC text in the fixed-width format produced by Format(DateTimeOffset).
                period.Parameters.AddWithValue("$completed_at", Format(completedAt));
                period.Parameters.AddWithValue("$row_count", inRange.Length);
                await period.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns every saved range for the store, ordered by start date. Ranges can overlap, because
    /// SaveAsync removes only the periods that lie fully inside a new range.
    /// </summary>
    public async Task<IReadOnlyList<OzonPlacementStoredPeriod>> LoadCoverageAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ValidateStore(storeId);
        return await ReadAsync(
            """
            SELECT date_from, date_to, completed_at
            FROM ozon_placement_periods
            WHERE store_id = $store_id
            ORDER BY date_from;
            """,
            command => command.Parameters.AddWithValue("$store_id", storeId),
            reader => new OzonPlacementStoredPeriod(
                ParseDate(reader.GetString(0)),
                ParseDate(reader.GetString(1)),
                ParseTimestamp(reader.GetString(2))),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sums amount per calendar month and SKU, taking the month from the first seven characters of
    /// the date ("yyyy-MM"), and returns each month as its first day. Only days inside [from, to]
    /// are included, so a range that starts mid-month yields a partial sum for that month. For
    /// example, amounts 1.25 and 2.5 on two days of one month give a single entry of 3.75.
    /// MAX(offer_id) picks the lexicographically largest offer ID when a SKU has several in the
    /// month.
    /// </summary>
    public async Task<IReadOnlyList<OzonPlacementSkuCost>> LoadMonthlyCostsAsync(
        string storeId,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        ValidateRange(storeId, from, to);
        return await ReadAsync(
            """
            SELECT substr(date, 1, 7) AS month, sku, MAX(offer_id), SUM(amount)
            FROM ozon_placement_rows
            WHERE store_id = $store_id AND date BETWEEN $date_from AND $date_to
            GROUP BY month, sku;
            """,
            command => AddRange(command, storeId, from, to),
            reader => new OzonPlacementSkuCost(
                DateOnly.ParseExact(
                    reader.GetString(0) + "-01",
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture),
                reader.GetString(1),
                reader.IsDBNull(2) ? "" : reader.GetString(2),
                decimal.Round((decimal)reader.GetDouble(3), 2)),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the stored, already-merged rows ordered by date, SKU and warehouse. Only Amount is
    /// rounded to two places; the volumes are returned as converted from double.
    /// </summary>
    public async Task<IReadOnlyList<OzonPlacementRecord>> LoadRowsAsync(
        string storeId,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        ValidateRange(storeId, from, to);
        return await ReadAsync(
            """
            SELECT date, sku, warehouse, offer_id, quantity, paid_quantity,
                   volume_ml, paid_volume_ml, amount
            FROM ozon_placement_rows
            WHERE store_id = $store_id AND date BETWEEN $date_from AND $date_to
            ORDER BY date, sku, warehouse;
            """,
            command => AddRange(command, storeId, from, to),
            reader => new OzonPlacementRecord
            {
                Date = ParseDate(reader.GetString(0)),
                Sku = reader.GetString(1),
                Warehouse = reader.GetString(2),
                OfferId = reader.GetString(3),
                Quantity = reader.GetInt32(4),
                PaidQuantity = reader.GetInt32(5),
                VolumeMl = (decimal)reader.GetDouble(6),
                PaidVolumeMl = (decimal)reader.GetDouble(7),
                Amount = decimal.Round((decimal)reader.GetDouble(8), 2)
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Logs a report request as pending, keyed by store and code. If the code is already logged for
    /// the store, the insert does nothing, so the original timestamps and state are kept, even if
    /// that state is "done" or "failed".
    /// </summary>
    public async Task RecordRequestAsync(
        string storeId,
        OzonPlacementPendingReport report,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ValidateRange(storeId, report.From, report.To);
        await ExecuteAsync(
            """
            INSERT INTO ozon_placement_requests (
                store_id, code, date_from, date_to, requested_at, state)
            VALUES ($store_id, $code, $date_from, $date_to, $requested_at, $state)
            ON CONFLICT(store_id, code) DO NOTHING;
            """,
            command =>
            {
                AddRange(command, storeId, report.From, report.To);
                command.Parameters.AddWithValue("$code", report.Code);
                command.Parameters.AddWithValue("$requested_at", Format(report.RequestedAt));
                command.Parameters.AddWithValue("$state", PendingState);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks a logged request as done or failed. An unknown store or code matches no row, so
    /// nothing changes and no error is raised.
    /// </summary>
    public async Task CompleteRequestAsync(
        string storeId,
        string code,
        bool succeeded,
        CancellationToken cancellationToken = default)
    {
        ValidateStore(storeId);
        await ExecuteAsync(
            """
            UPDATE ozon_placement_requests SET state = $state
            WHERE store_id = $store_id AND code = $code;
            """,
            command =>
            {
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$code", code);
                command.Parameters.AddWithValue("$state", succeeded ? "done" : "failed");
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the newest still-pending request made at or after since, or null if there is none.
    /// The comparison on requested_at is textual. It is chronological because the stored value and
    /// $since both come from Format(DateTimeOffset), which produces fixed-width UTC text.
    /// </summary>
    public async Task<OzonPlacementPendingReport?> LoadPendingRequestAsync(
        string storeId,
        DateTimeOffset since,
        CancellationToken cancellationToken = default)
    {
        ValidateStore(storeId);
        return (await ReadAsync(
            """
            SELECT code, date_from, date_to, requested_at
            FROM ozon_placement_requests
            WHERE store_id = $store_id AND state = $state
              AND requested_at >= $since
            ORDER BY requested_at DESC
            LIMIT 1;
            """,
            command =>
            {
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$state", PendingState);
                command.Parameters.AddWithValue("$since", Format(since));
            },
            reader => new OzonPlacementPendingReport(
                reader.GetString(0),
                ParseDate(reader.GetString(1)),
                ParseDate(reader.GetString(2)),
                ParseTimestamp(reader.GetString(3))),
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();
    }

    /// <summary>
    /// Counts requests in any state made at or after since. COUNT(*) always yields exactly one row,
    /// so FirstOrDefault returns the count, which is 0 when no request matches.
    /// </summary>
    public async Task<int> CountRequestsAsync(
        string storeId,
        DateTimeOffset since,
        CancellationToken cancellationToken = default)
    {
        ValidateStore(storeId);
        return (await ReadAsync(
            """
            SELECT COUNT(*) FROM ozon_placement_requests
            WHERE store_id = $store_id AND requested_at >= $since;
            """,
            command =>
            {
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$since", Format(since));
            },
            reader => reader.GetInt32(0),
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();
    }

    /// <summary>
    /// Shared read path: it takes the gate, ensures the schema, opens a fresh connection, binds the
    /// parameters and maps each row. All rows are copied into a list before the reader and
    /// connection are disposed and the gate is released, so callers never hold an open reader.
    /// </summary>
    private async Task<IReadOnlyList<T>> ReadAsync<T>(
        string sql,
        Action<SqliteCommand> bind,
        Func<SqliteDataReader, T> map,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            bind(command);
            var result = new List<T>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                result.Add(map(reader));
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The non-query counterpart of ReadAsync, with the same gate, initialization and per-call
    /// connection.
    /// </summary>
    private async Task ExecuteAsync(
        string sql,
        Action<SqliteCommand> bind,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            bind(command);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The caller must already hold _gate. The script creates the parent directory if needed and
    /// runs idempotent CREATE TABLE IF NOT EXISTS statements, so it is harmless on an existing
    /// database.
    /// </summary>
    private async Task EnsureInitializedCoreAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The key of ozon_placement_rows is also the conflict target of the upsert in SaveAsync.
        // WITHOUT ROWID keeps rows clustered by store and date, which matches the range scans in
        // the read queries. WAL mode is recorded in the database file itself.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS ozon_placement_rows (
                store_id TEXT NOT NULL,
                date TEXT NOT NULL,
                sku TEXT NOT NULL,
                warehouse TEXT NOT NULL,
                offer_id TEXT NOT NULL,
                quantity INTEGER NOT NULL,
                paid_quantity INTEGER NOT NULL,
                volume_ml REAL NOT NULL,
                paid_volume_ml REAL NOT NULL,
                amount REAL NOT NULL,
                PRIMARY KEY (store_id, date, sku, warehouse)
            ) WITHOUT ROWID;

            CREATE TABLE IF NOT EXISTS ozon_placement_periods (
                store_id TEXT NOT NULL,
                date_from TEXT NOT NULL,
                date_to TEXT NOT NULL,
                completed_at TEXT NOT NULL,
                row_count INTEGER NOT NULL,
                PRIMARY KEY (store_id, date_from, date_to)
            );

            CREATE TABLE IF NOT EXISTS ozon_placement_requests (
                store_id TEXT NOT NULL,
                code TEXT NOT NULL,
                date_from TEXT NOT NULL,
                date_to TEXT NOT NULL,
                requested_at TEXT NOT NULL,
                state TEXT NOT NULL,
                PRIMARY KEY (store_id, code)
            );
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Marking this only after ExecuteNonQueryAsync succeeds means a failed or cancelled script
        // is retried on the next call.
        _initialized = true;
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Binds the three parameter names shared by every range query and command in this class, using
    /// the same date text format that the rows are stored in.
    /// </summary>
    private static void AddRange(SqliteCommand command, string storeId, DateOnly from, DateOnly to)
    {
        command.Parameters.AddWithValue("$store_id", storeId);
        command.Parameters.AddWithValue("$date_from", Format(from));
        command.Parameters.AddWithValue("$date_to", Format(to));
    }

    private static void ValidateStore(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("Не указан магазин.", nameof(storeId));
    }

    /// <summary>
    /// from equal to to is allowed and means a single day, because every range check uses an
    /// inclusive BETWEEN or inclusive bounds.
    /// </summary>
    private static void ValidateRange(string storeId, DateOnly from, DateOnly to)
    {
        ValidateStore(storeId);
        if (from > to)
            throw new ArgumentOutOfRangeException(nameof(from), "Начало периода позже окончания.");
    }

    /// <summary>
    /// Zero-padded ISO text, so string comparisons in SQL (BETWEEN, &gt;=) and substr(date, 1, 7)
    /// work as date operations.
    /// </summary>
    private static string Format(DateOnly value) =>
        value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts to UTC and always writes seven fractional digits and a Z suffix. The fixed width is
    /// what makes the textual &gt;= on requested_at chronological.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

    private static DateOnly ParseDate(string value) =>
        DateOnly.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Stored values carry a Z, so the result is a UTC offset-zero value. AssumeUniversal only
    /// matters for text that has no designator.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
