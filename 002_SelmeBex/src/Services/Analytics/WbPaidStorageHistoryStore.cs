/*
 * Keeps WB paid storage rows, and the date ranges they were downloaded for, in one SQLite file.
 * SaveAsync replaces a range inside one transaction and records that range as covered. LoadAsync
 * returns the rows and the overlapping covered ranges, which callers compare with the dates they
 * need. Both calls take the same one-slot semaphore, and the first connection opened creates the
 * directory and the tables. Dates are kept as yyyy-MM-dd text, so comparisons in SQL follow
 * calendar order.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Analytics;

/// <summary>WB paid storage rows of a range, with the sub-ranges that were downloaded.</summary>
public sealed record WbPaidStorageHistory
{
    public IReadOnlyList<PaidStorageRecord> Rows { get; init; } = [];

    /// <summary>
    /// Ranges are returned as stored, not clipped to the requested dates.
    /// </summary>
    public IReadOnlyList<MarketplaceHistoryPeriod> Coverage { get; init; } = [];
}

/// <summary>
/// Daily WB paid storage rows per store, plus the downloaded ranges, in SQLite. Saving a range
/// replaces every row of that range. All calls on one instance run under _gate.
/// </summary>
public sealed class WbPaidStorageHistoryStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Every public call holds this semaphore, so only one operation of this instance touches the
    /// database at a time, and the schema setup in OpenAsync never runs twice at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set after the tables are created; it is read and written only under _gate.
    /// </summary>
    private bool _initialized;

    public WbPaidStorageHistoryStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе платного хранения WB.", nameof(databasePath));
        // The full path also fixes where the directory is created on the first open.
        DatabasePath = Path.GetFullPath(databasePath);
        // ReadWriteCreate creates the database file when it is missing; DefaultTimeout is in
        // seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath { get; }

    public static WbPaidStorageHistoryStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>
    /// Replaces the store's rows dated from..to with rows and marks the range covered, all in one
    /// transaction: if any step throws, the transaction is disposed without a commit and the
    /// earlier rows stay.
    /// </summary>
    public async Task SaveAsync(string storeId, DateOnly from, DateOnly to, IReadOnlyCollection<PaidStorageRecord> rows,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using (var delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                // Deleting the whole range first means days that are absent from rows end up empty
                // rather than keeping older values.
                delete.CommandText = "DELETE FROM wb_paid_storage_rows WHERE store_id = $store_id AND date BETWEEN $from AND $to;";
                AddRange(delete, storeId, from, to);
                await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO wb_paid_storage_rows (store_id, date, supply_id, nm_id, vendor_code, size, warehouse, amount)
                    VALUES ($store_id, $date, $supply_id, $nm_id, $vendor_code, $size, $warehouse, $amount);
                    """;
                insert.Parameters.AddWithValue("$store_id", storeId);
                // The parameters are created once, and only their values change per row.
                var date = insert.Parameters.Add("$date", SqliteType.Text);
                var supply = insert.Parameters.Add("$supply_id", SqliteType.Integer);
                var nmId = insert.Parameters.Add("$nm_id", SqliteType.Integer);
                var vendorCode = insert.Parameters.Add("$vendor_code", SqliteType.Text);
                var size = insert.Parameters.Add("$size", SqliteType.Text);
                var warehouse = insert.Parameters.Add("$warehouse", SqliteType.Text);
                var amount = insert.Parameters.Add("$amount", SqliteType.Text);
                // Rows dated outside from..to are dropped, since the delete covered only that
                // range.
                foreach (var row in rows.Where(row => row.Date >= from && row.Date <= to))
                {
                    date.Value = Format(row.Date);
                    supply.Value = row.SupplyId;
                    nmId.Value = row.NmId;
                    // The columns are NOT NULL, so missing texts are stored as empty strings and
                    // are read back as empty strings, not null.
                    vendorCode.Value = row.VendorCode ?? "";
                    size.Value = row.Size ?? "";
                    warehouse.Value = row.Warehouse ?? "";
                    // The amount is kept as invariant text, so the decimal value is parsed back
                    // exactly rather than through a floating-point column.
                    amount.Value = row.WarehousePrice.ToString(CultureInfo.InvariantCulture);
                    await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            await using (var coverage = connection.CreateCommand())
            {
                coverage.Transaction = transaction;
                // The primary key with OR IGNORE keeps one row per exact range: saving Jan 1–8
                // twice leaves one row, while Jan 1–8 and Jan 5–12 stay as two overlapping rows.
                coverage.CommandText = "INSERT OR IGNORE INTO wb_paid_storage_coverage (store_id, date_from, date_to) VALUES ($store_id, $from, $to);";
                AddRange(coverage, storeId, from, to);
                await coverage.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Rows dated inside from..to and the downloaded ranges that overlap it.</summary>
    public async Task<WbPaidStorageHistory> LoadAsync(string storeId, DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            var rows = new List<PaidStorageRecord>();
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT date, supply_id, nm_id, vendor_code, size, warehouse, amount FROM wb_paid_storage_rows
                    WHERE store_id = $store_id AND date BETWEEN $from AND $to ORDER BY date, nm_id;
                    """;
                AddRange(command, storeId, from, to);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    rows.Add(new PaidStorageRecord
                    {
                        Date = DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                        SupplyId = reader.GetInt64(1),
                        NmId = reader.GetInt32(2),
                        VendorCode = reader.GetString(3),
                        Size = reader.GetString(4),
                        Warehouse = reader.GetString(5),
                        WarehousePrice = decimal.Parse(reader.GetString(6), CultureInfo.InvariantCulture)
                    });
            }
            var coverage = new List<MarketplaceHistoryPeriod>();
            await using (var command = connection.CreateCommand())
            {
                // Overlap test: for a request of Jan 10–20, a stored Jan 5–12 matches because Jan
                // 5 ≤ Jan 20 and Jan 12 ≥ Jan 10, while Jan 1–8 does not.
                command.CommandText = """
                    SELECT date_from, date_to FROM wb_paid_storage_coverage
                    WHERE store_id = $store_id AND date_from <= $to AND date_to >= $from ORDER BY date_from;
                    """;
                AddRange(command, storeId, from, to);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    coverage.Add(new MarketplaceHistoryPeriod(
                        DateOnly.ParseExact(reader.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                        DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
            return new WbPaidStorageHistory { Rows = rows, Coverage = coverage };
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The directory is created only until the schema has been set up once.
        if (!_initialized)
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (!_initialized)
        {
            await using var command = connection.CreateCommand();
            // IF NOT EXISTS lets the setup run against a file that already holds the tables; the
            // index on store_id and date serves the range filters of every query.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS wb_paid_storage_rows (
                    store_id TEXT NOT NULL, date TEXT NOT NULL, supply_id INTEGER NOT NULL, nm_id INTEGER NOT NULL,
                    vendor_code TEXT NOT NULL, size TEXT NOT NULL, warehouse TEXT NOT NULL, amount TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS ix_wb_paid_storage_rows ON wb_paid_storage_rows (store_id, date);
                CREATE TABLE IF NOT EXISTS wb_paid_storage_coverage (
                    store_id TEXT NOT NULL, date_from TEXT NOT NULL, date_to TEXT NOT NULL,
                    PRIMARY KEY (store_id, date_from, date_to));
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Set only after the script succeeds, so a failed setup is tried again on the next
            // open.
            _initialized = true;
        }
        // The caller owns the connection and disposes it.
        return connection;
    }

    /// <summary>
    /// Binds the three parameters shared by the delete, the coverage insert and both selects.
    /// </summary>
    private static void AddRange(SqliteCommand command, string storeId, DateOnly from, DateOnly to)
    {
        command.Parameters.AddWithValue("$store_id", storeId);
        command.Parameters.AddWithValue("$from", Format(from));
        command.Parameters.AddWithValue("$to", Format(to));
    }

    /// <summary>
    /// Zero-padded ISO text makes string order equal date order, which the BETWEEN and overlap
    /// comparisons rely on.
    /// </summary>
    private static string Format(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
