/*
 * Keeps a SQLite table of seller prices with at most one row per store, product and calendar day,
 * and reads it back grouped by product. RecordAsync and LoadAsync each hold a one-slot semaphore
 * for their whole run, so calls on one instance never overlap, and each first calls
 * EnsureInitializedAsync to create the directory, table and index. Every call opens its own
 * unpooled connection. Timestamps, dates and prices are stored as invariant-culture text and
 * parsed back on load.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Operational;

namespace SelmeBex.Services.Catalog;

public sealed class MarketplaceSellerPriceHistoryStore
{
    /// <summary>
    /// Built once from the full path of the database file; with pooling off, each call works on a
    /// fresh connection that closes when the call ends.
    /// </summary>
    private readonly string _connectionString;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read and set only inside the gate, so the schema step runs until its first success per
    /// instance; a failed attempt leaves it false and is retried next call.
    /// </summary>
    private bool _initialized;

    public MarketplaceSellerPriceHistoryStore(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(databasePath),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 30
        }.ToString();
    }

    public async Task RecordAsync(
        string storeId,
        IReadOnlyCollection<MarketplaceCatalogProduct> products,
        DateTimeOffset capturedAt,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("Не указан магазин.", nameof(storeId));
        ArgumentNullException.ThrowIfNull(products);
        // All is true on an empty collection, so an empty list or one with no positive price
        // writes nothing and never takes the gate.
        if (products.All(item => item.CurrentPrice <= 0)) return;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // One transaction covers the batch, so the rows of a call are committed together or
            // not at all.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The conflict clause keeps the latest capture of each day: a later observed_at
            // replaces time and price, an earlier or equal one is ignored.
            command.CommandText =
                """
                INSERT INTO marketplace_seller_price_history
                    (store_id, product_id, observed_at, observed_date, price)
                VALUES ($store, $product, $at, $date, $price)
                ON CONFLICT(store_id, product_id, observed_date) DO UPDATE SET
                    observed_at = excluded.observed_at,
                    price = excluded.price
                WHERE excluded.observed_at > marketplace_seller_price_history.observed_at;
                """;
            // The command and its parameters are built once and reused per product, with only
            // product and price changing per row.
            var store = command.Parameters.Add("$store", SqliteType.Text);
            var product = command.Parameters.Add("$product", SqliteType.Text);
            var at = command.Parameters.Add("$at", SqliteType.Text);
            var date = command.Parameters.Add("$date", SqliteType.Text);
            var price = command.Parameters.Add("$price", SqliteType.Text);
            store.Value = storeId;
            // Converted to UTC, every value shares one fixed-width round-trip format ending in
            // +00:00, so the text comparison in the conflict clause orders them by time.
            at.Value = capturedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            // The day is taken at a fixed UTC+3 offset, so a capture at 22:30 UTC is filed under
            // the following calendar day.
            date.Value = DateOnly.FromDateTime(capturedAt.ToOffset(TimeSpan.FromHours(3)).Date)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Products with a non-positive price or a blank id are skipped.
            foreach (var item in products.Where(item => item.CurrentPrice > 0 && !string.IsNullOrWhiteSpace(item.ProductId)))
            {
                product.Value = item.ProductId;
                price.Value = item.CurrentPrice.ToString(CultureInfo.InvariantCulture);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<OperationalSellerPriceObservation>>> LoadAsync(
        string storeId,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT product_id, observed_date, observed_at, price
                FROM marketplace_seller_price_history
                WHERE store_id = $store AND observed_date >= $from
                    AND observed_date <= $to
                ORDER BY product_id, observed_at;
                """;
            command.Parameters.AddWithValue("$store", storeId);
            // yyyy-MM-dd text sorts like the dates themselves, so both bounds are inclusive, and
            // from later than to yields an empty result.
            command.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Grouping ignores case, so ids stored differing only in case end up in one list.
            var rows = new Dictionary<string, List<OperationalSellerPriceObservation>>(StringComparer.OrdinalIgnoreCase);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var productId = reader.GetString(0);
                // Rows arrive ordered by product id and capture time, so the list for each stored
                // id is chronological.
                if (!rows.TryGetValue(productId, out var observations))
                    rows[productId] = observations = [];
                observations.Add(new OperationalSellerPriceObservation(
                    DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
                    DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                    decimal.Parse(reader.GetString(3), CultureInfo.InvariantCulture)));
            }
            // Copied into a case-insensitive dictionary of read-only lists; products without rows
            // in the range are absent rather than mapped to empty lists.
            return rows.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<OperationalSellerPriceObservation>)pair.Value,
                StringComparer.OrdinalIgnoreCase);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        var path = new SqliteConnectionStringBuilder(_connectionString).DataSource;
        // Creates the folder of the database file so that opening with ReadWriteCreate can create
        // the file itself.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The primary key is the conflict target that RecordAsync's upsert needs, the index on
        // store and date serves LoadAsync's range filter, and IF NOT EXISTS makes rerunning
        // harmless.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS marketplace_seller_price_history (
                store_id TEXT NOT NULL,
                product_id TEXT NOT NULL,
                observed_at TEXT NOT NULL,
                observed_date TEXT NOT NULL,
                price TEXT NOT NULL,
                PRIMARY KEY (store_id, product_id, observed_date)
            );
            CREATE INDEX IF NOT EXISTS ix_marketplace_seller_price_history_date
                ON marketplace_seller_price_history(store_id, observed_date, product_id);
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        _initialized = true;
    }
}
