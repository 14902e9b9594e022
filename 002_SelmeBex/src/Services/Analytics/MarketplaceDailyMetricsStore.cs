/*
 * Keeps per-product, per-day marketplace metrics in a local SQLite file, plus a side table of
 * availability flags keyed the same way. In that side table an empty product id marks a whole-day
 * record written for a batch period. Every public method first waits on the one-slot semaphore,
 * then creates the schema lazily the first time, then opens its own fresh connection. Writes go
 * through UpsertAsync in a single transaction: when a batch is given it first clears the batch's
 * date range and stamps each day, then upserts each metric row together with its per-product
 * availability. Reads return either the metrics of a date range joined with their availability, or
 * the day-level coverage records.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Analytics;

public sealed class MarketplaceDailyMetricsStore
{
    /// <summary>
    /// Built once in the constructor; each operation opens and disposes its own connection with it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Read and set only while _gate is held, and set only after both schema scripts succeed, so a
    /// failed setup is retried on the next call.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Serializes every public operation of this instance, schema setup included; other instances
    /// or processes on the same file rely only on SQLite's own locking and the 30-second command
    /// timeout.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MarketplaceDailyMetricsStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе дневных метрик.", nameof(databasePath));
        // Resolved once, so a relative path is fixed against the current directory at construction
        // and later directory changes do not move the database.
        DatabasePath = Path.GetFullPath(databasePath);
        // ReadWriteCreate creates the database file when it is absent, but not its directory,
        // which EnsureInitializedCoreAsync creates.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared,
            ForeignKeys = true, DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// The database file sits directly in the data store's root directory.
    /// </summary>
    public static MarketplaceDailyMetricsStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>
    /// SaveBatchAsync passes batch.Rows as metrics together with the batch, so in batch mode the
    /// same rows are validated by ReplaceBatchRangeAsync and then upserted here.
    /// </summary>
    public async Task UpsertAsync(string storeId, MarketplaceKind marketplace, IReadOnlyCollection<MarketplaceDailyMetric> metrics,
        DateTimeOffset updatedAt, CancellationToken cancellationToken = default, MarketplaceDailyMetricsBatch? batch = null)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("Не указан магазин.", nameof(storeId));
        // Acquired before the try block, so a wait cancelled here never reaches the Release in
        // finally.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // One transaction for the range delete and all inserts: any exception disposes it
            // uncommitted, rolling back the delete as well.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The range delete must run before the inserts, otherwise it would remove the rows
            // this call is about to write.
            if (batch is not null)
                await ReplaceBatchRangeAsync(connection, transaction, storeId, marketplace, batch, updatedAt, cancellationToken);
            // The conflict target is the primary key, so writing the same store, marketplace,
            // product and date again overwrites every value instead of adding to it.
            command.CommandText = """
INSERT INTO marketplace_daily_metrics (
    store_id, marketplace, product_id, date,
    product_name, opens, carts, orders, units,
    buyouts, returns, cancellations, revenue, updated_at)
VALUES (
    $store_id, $marketplace, $product_id, $date,
    $product_name, $opens, $carts, $orders, $units,
    $buyouts, $returns, $cancellations, $revenue, $updated_at)
ON CONFLICT(store_id, marketplace, product_id, date) DO UPDATE SET
    product_name = excluded.product_name,
    opens = excluded.opens,
    carts = excluded.carts,
    orders = excluded.orders,
    units = excluded.units,
    buyouts = excluded.buyouts,
    returns = excluded.returns,
    cancellations = excluded.cancellations,
    revenue = excluded.revenue,
    updated_at = excluded.updated_at;
""";
            // Parameters are created once and reused for every row; only their values change
            // inside the loop.
            var storeParameter = command.Parameters.Add("$store_id", SqliteType.Text);
            var marketplaceParameter = command.Parameters.Add("$marketplace", SqliteType.Integer);
            var productParameter = command.Parameters.Add("$product_id", SqliteType.Text);
            var dateParameter = command.Parameters.Add("$date", SqliteType.Text);
            var nameParameter = command.Parameters.Add("$product_name", SqliteType.Text);
            var opensParameter = command.Parameters.Add("$opens", SqliteType.Integer);
            var cartsParameter = command.Parameters.Add("$carts", SqliteType.Integer);
            var ordersParameter = command.Parameters.Add("$orders", SqliteType.Integer);
            var unitsParameter = command.Parameters.Add("$units", SqliteType.Integer);
            var buyoutsParameter = command.Parameters.Add("$buyouts", SqliteType.Integer);
            var returnsParameter = command.Parameters.Add("$returns", SqliteType.Integer);
            var cancellationsParameter = command.Parameters.Add("$cancellations", SqliteType.Integer);
            var revenueParameter = command.Parameters.Add("$revenue", SqliteType.Text);
            var updatedAtParameter = command.Parameters.Add("$updated_at", SqliteType.Text);
            // These three values are the same for every row, so they are set once outside the
            // loop.
            storeParameter.Value = storeId;
            marketplaceParameter.Value = (int)marketplace;
            // Stored as a UTC round-trip string, so an offset of +03:00 is shifted to +00:00
            // before formatting.
            updatedAtParameter.Value = updatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            foreach (var metric in metrics)
            {
                // Rows with a blank product id, a default date or no movement are skipped silently
                // and get no availability record. In batch mode their earlier data is already
                // deleted, so they simply disappear from that range.
                if (string.IsNullOrWhiteSpace(metric.ProductId) || metric.Date == default || !metric.HasMovement) continue;
                productParameter.Value = metric.ProductId;
                // Zero-padded year-month-day text, so the range comparisons in SQL order dates
                // correctly.
                dateParameter.Value = Format(metric.Date);
                // The column is NOT NULL, so a missing name is stored as an empty string.
                nameParameter.Value = metric.ProductName ?? "";
                opensParameter.Value = metric.Opens;
                cartsParameter.Value = metric.Carts;
                ordersParameter.Value = metric.Orders;
                unitsParameter.Value = metric.Units;
                buyoutsParameter.Value = metric.Buyouts;
                returnsParameter.Value = metric.Returns;
                cancellationsParameter.Value = metric.Cancellations;
                // Revenue is kept as invariant-culture text to preserve decimal precision;
                // ParseDecimal reads it back.
                revenueParameter.Value = metric.Revenue.ToString(CultureInfo.InvariantCulture);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // The per-product availability is written right after its metric row, inside the
                // same transaction.
                await WriteAvailabilityAsync(connection, transaction, storeId, marketplace, metric.ProductId, metric.Date, metric.Availability, updatedAt, cancellationToken);
            }
            // Nothing written by this call becomes visible until this commit.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Both bounds are inclusive and from equal to to reads a single day. Rows come back ordered by
    /// date, then product id.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceDailyMetric>> LoadAsync(string storeId, MarketplaceKind marketplace,
        DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("Не указан магазин.", nameof(storeId));
        if (from > to)
            throw new ArgumentException("Начало периода дневных метрик не может быть позже конца.");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The correlated subquery takes the product's own availability record; when there is
            // none, COALESCE yields 0, which the reader casts to DailyMetricAvailability.
            command.CommandText = """
SELECT product_id, date, product_name,
       opens, carts, orders, units,
       buyouts, returns, cancellations, revenue,
       COALESCE((SELECT a.availability FROM marketplace_daily_metric_sources a
         WHERE a.store_id=d.store_id AND a.marketplace=d.marketplace
           AND a.product_id=d.product_id AND a.date=d.date), 0)
FROM marketplace_daily_metrics d
WHERE store_id = $store_id
  AND marketplace = $marketplace
  AND date >= $date_from
  AND date <= $date_to
ORDER BY date, product_id;
""";
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$marketplace", (int)marketplace);
            command.Parameters.AddWithValue("$date_from", Format(from));
            command.Parameters.AddWithValue("$date_to", Format(to));
            var result = new List<MarketplaceDailyMetric>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var metric = new MarketplaceDailyMetric
                {
                    StoreId = storeId,
                    Marketplace = marketplace,
                    ProductId = reader.GetString(0),
                    Date = ParseDate(reader.GetString(1)),
                    ProductName = reader.GetString(2),
                    Opens = reader.GetInt32(3),
                    Carts = reader.GetInt32(4),
                    Orders = reader.GetInt32(5),
                    Units = reader.GetInt32(6),
                    Buyouts = reader.GetInt32(7),
                    Returns = reader.GetInt32(8),
                    Cancellations = reader.GetInt32(9),
                    Revenue = ParseDecimal(reader.GetString(10)),
                    Availability = (DailyMetricAvailability)reader.GetInt32(11)
                };
                // Stored rows that show no movement are filtered out again on read.
                if (metric.HasMovement) result.Add(metric);
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The caller must already hold _gate; the flag check and the flag assignment are unprotected
    /// otherwise.
    /// </summary>
    private async Task EnsureInitializedCoreAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        // SQLite creates a missing file but not a missing directory, so the folder is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Both statements are idempotent, so running them against an existing database changes
        // nothing. The index serves the range filters used by LoadAsync and by the batch delete.
        command.CommandText = """
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;

CREATE TABLE IF NOT EXISTS marketplace_daily_metrics (
    store_id TEXT NOT NULL,
    marketplace INTEGER NOT NULL,
    product_id TEXT NOT NULL,
    date TEXT NOT NULL,
    product_name TEXT NOT NULL,
    opens INTEGER NOT NULL,
    carts INTEGER NOT NULL,
    orders INTEGER NOT NULL,
    units INTEGER NOT NULL,
    buyouts INTEGER NOT NULL,
    returns INTEGER NOT NULL,
    cancellations INTEGER NOT NULL,
    revenue TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY (store_id, marketplace, product_id, date)
);

CREATE INDEX IF NOT EXISTS ix_marketplace_daily_metrics_range
    ON marketplace_daily_metrics(store_id, marketplace, date);
""";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The availability table is created in a separate step; _initialized is set only after
        // both steps succeed.
        await EnsureAvailabilitySchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        _initialized = true;
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private static string Format(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static DateOnly ParseDate(string value) => DateOnly.Parse(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Unparseable revenue text reads back as 0 instead of throwing.
    /// </summary>
    private static decimal ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    // Единственная операционная семантика строки: оперативная страница снимает период целиком,
    // ранее записанные SKU внутри него удаляются с метриками и признаками доступности.
    public Task SaveBatchAsync(string storeId, MarketplaceKind marketplace, MarketplaceDailyMetricsBatch batch, DateTimeOffset updatedAt, CancellationToken token = default)
        => UpsertAsync(storeId, marketplace, batch.Rows, updatedAt, token, batch);

    /// <summary>
    /// Reads only the day-level records with an empty product id, which are written by
    /// ReplaceBatchRangeAsync, so days never covered by a batch return no row.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceDailyCoverage>> ReadCoverageAsync(string storeId, MarketplaceKind marketplace,
        DateOnly from, DateOnly to, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(token).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(token).ConfigureAwait(false);
            using var cmd = connection.CreateCommand();
            cmd.CommandText = """
SELECT date, availability, updated_at FROM marketplace_daily_metric_sources
WHERE store_id=$store AND marketplace=$market AND product_id=''
  AND date >= $from AND date <= $to ORDER BY date
""";
            cmd.Parameters.AddWithValue("$store", storeId);
            cmd.Parameters.AddWithValue("$market", (int)marketplace);
            cmd.Parameters.AddWithValue("$from", Format(from));
            cmd.Parameters.AddWithValue("$to", Format(to));
            var rows = new List<MarketplaceDailyCoverage>();
            await using var reader = await cmd.ExecuteReaderAsync(token).ConfigureAwait(false);
            while (await reader.ReadAsync(token).ConfigureAwait(false))
                rows.Add(new(ParseDate(reader.GetString(0)), (DailyMetricAvailability)reader.GetInt32(1),
                    DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture)));
            return rows;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Same key as the metrics table; an empty product id holds the availability of a whole batch
    /// day.
    /// </summary>
    private static async Task EnsureAvailabilitySchemaAsync(SqliteConnection connection, CancellationToken token)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS marketplace_daily_metric_sources (
    store_id TEXT NOT NULL, marketplace INTEGER NOT NULL, product_id TEXT NOT NULL,
    date TEXT NOT NULL, availability INTEGER NOT NULL, updated_at TEXT NOT NULL,
    PRIMARY KEY(store_id, marketplace, product_id, date));
""";
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }
    /// <summary>
    /// Validates the batch, deletes both tables over its inclusive range, then writes one day-level
    /// availability record for every day. For example, a range of three days yields three records
    /// with an empty product id. Per-product availability inside the range is deleted too and comes
    /// back only for rows UpsertAsync writes afterwards.
    /// </summary>
    private static async Task ReplaceBatchRangeAsync(SqliteConnection connection, SqliteTransaction transaction,
        string storeId, MarketplaceKind marketplace, MarketplaceDailyMetricsBatch batch, DateTimeOffset at, CancellationToken token)
    {
        // A default start date or an end before the start is rejected, while a single-day range is
        // allowed.
        if (batch.From == default || batch.To < batch.From) throw new ArgumentException("Не задан период оперативной загрузки.");
        // Validation runs before the delete; because the exception is thrown inside the
        // transaction, stored data stays unchanged.
        if (batch.Rows.Any(row => row.Date < batch.From || row.Date > batch.To || string.IsNullOrWhiteSpace(row.ProductId)))
            throw new ArgumentException("Оперативная загрузка содержит строку без SKU или вне своего периода.");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // BETWEEN includes both ends, matching the loop below.
        command.CommandText = """
DELETE FROM marketplace_daily_metrics WHERE store_id=$store AND marketplace=$market AND date BETWEEN $from AND $to;
DELETE FROM marketplace_daily_metric_sources WHERE store_id=$store AND marketplace=$market AND date BETWEEN $from AND $to;
""";
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$market", (int)marketplace);
        command.Parameters.AddWithValue("$from", Format(batch.From));
        command.Parameters.AddWithValue("$to", Format(batch.To));
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        for (var date = batch.From; date <= batch.To; date = date.AddDays(1))
            await WriteAvailabilityAsync(connection, transaction, storeId, marketplace, "", date, batch.Availability, at, token)
                .ConfigureAwait(false);
    }
    /// <summary>
    /// The positional VALUES list relies on the table's column order: store, marketplace, product,
    /// date, availability, updated_at. An existing record keeps its key and gets the new flags and
    /// timestamp.
    /// </summary>
    private static async Task WriteAvailabilityAsync(SqliteConnection connection, SqliteTransaction transaction,
        string storeId, MarketplaceKind marketplace, string productId, DateOnly date,
        DailyMetricAvailability availability, DateTimeOffset at, CancellationToken token)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO marketplace_daily_metric_sources VALUES($store,$market,$product,$date,$flags,$at)
ON CONFLICT(store_id,marketplace,product_id,date) DO UPDATE SET availability=excluded.availability, updated_at=excluded.updated_at
""";
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$market", (int)marketplace);
        command.Parameters.AddWithValue("$product", productId);
        command.Parameters.AddWithValue("$date", Format(date));
        command.Parameters.AddWithValue("$flags", (int)availability);
        // Same UTC round-trip format as updated_at in the metrics table.
        command.Parameters.AddWithValue("$at", at.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }
}
