/*
 * Keeps daily WB sales funnel metrics per store and product card in a local SQLite file and reads
 * them back as per-product histories. Both public operations take the same one-slot semaphore,
 * create the schema lazily on first use and open a fresh connection for each call. UpsertAsync
 * writes every dated day of every product with a positive nmID inside one transaction, replacing
 * rows that share store, nmID and date. LoadAsync selects an inclusive date range for one store
 * and regroups the rows by nmID. Dates are stored as yyyy-MM-dd text so that string comparison in
 * SQL follows calendar order, and money sums are stored as invariant-culture text.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Operational;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Хранит дневные точки карточек WB Analytics. Таблица ключуется магазином, nmID и датой:
/// одна и та же карточка обновляется без дублей даже после перезапуска приложения.
/// </summary>
public sealed class WbSalesFunnelHistoryStore
{
    /// <summary>
    /// Built once in the constructor; every operation opens its own connection from it rather than
    /// keeping one open.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes UpsertAsync, LoadAsync and, through them, schema initialization, so only one
    /// operation per instance touches the database at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read and written only while _gate is held; it stays false if the schema script throws, so
    /// the next call retries initialization.
    /// </summary>
    private bool _initialized;

    public WbSalesFunnelHistoryStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Не указан путь к базе истории воронки продаж.",
                nameof(databasePath));
        }

        // A relative path is resolved against the current directory at construction time, not at
        // first use.
        DatabasePath = Path.GetFullPath(databasePath);
        // ReadWriteCreate lets the first open create the file; DefaultTimeout is the default
        // command timeout in seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            DefaultTimeout = 30
        };
        _connectionString = builder.ToString();
    }

    public string DatabasePath { get; }

    public static WbSalesFunnelHistoryStore CreateDefault(DurableAppDataStore dataStore)
    {
        return new WbSalesFunnelHistoryStore(Path.Combine(dataStore.RootDirectory,
            "sytabex-analytics.db"));
    }

    /// <summary>
    /// Идемпотентная запись дня. Последний snapshot того же дня заменяет старый,
    /// но прошлые календарные дни не переписываются при новом периоде отчета.
    /// </summary>
    public async Task UpsertAsync(string storeId,
        IReadOnlyCollection<SalesFunnelProductHistory> products,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default)
    {
        // Arguments are checked before waiting on the gate, so bad input fails without queuing
        // behind other work.
        ArgumentNullException.ThrowIfNull(products);
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("Не указан магазин.", nameof(storeId));

        // WaitAsync is outside the try, so a wait cancelled before the slot is taken never reaches
        // the Release in finally.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            // One commit makes the whole batch all-or-nothing; if an exception or cancellation
            // hits before CommitAsync, disposing the transaction rolls back every row written so
            // far.
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The conflict target is the primary key, so a repeated day overwrites all metric and
            // description columns in place. Days absent from the input are left untouched, so
            // earlier days outside a new report period survive.
            command.CommandText = """
                INSERT INTO wb_sales_funnel_days (
                    store_id, nm_id, date,
                    open_count, cart_count, order_count, order_sum,
                    buyout_count, buyout_sum, wishlist_count,
                    title, vendor_code, brand_name, currency_code, updated_at)
                VALUES (
                    $store_id, $nm_id, $date,
                    $open_count, $cart_count, $order_count, $order_sum,
                    $buyout_count, $buyout_sum, $wishlist_count,
                    $title, $vendor_code, $brand_name, $currency_code, $updated_at)
                ON CONFLICT(store_id, nm_id, date) DO UPDATE SET
                    open_count = excluded.open_count,
                    cart_count = excluded.cart_count,
                    order_count = excluded.order_count,
                    order_sum = excluded.order_sum,
                    buyout_count = excluded.buyout_count,
                    buyout_sum = excluded.buyout_sum,
                    wishlist_count = excluded.wishlist_count,
                    title = excluded.title,
                    vendor_code = excluded.vendor_code,
                    brand_name = excluded.brand_name,
                    currency_code = excluded.currency_code,
                    updated_at = excluded.updated_at;
                """;
            // Parameters are created once and reused for every row; only their values change
            // inside the loops.
            var storeParameter = command.Parameters.Add("$store_id",
                SqliteType.Text);
            var nmParameter = command.Parameters.Add("$nm_id",
                SqliteType.Integer);
            var dateParameter = command.Parameters.Add("$date",
                SqliteType.Text);
            var openParameter = command.Parameters.Add("$open_count",
                SqliteType.Integer);
            var cartParameter = command.Parameters.Add("$cart_count",
                SqliteType.Integer);
            var orderParameter = command.Parameters.Add("$order_count",
                SqliteType.Integer);
            // Sums go in as text because SQLite has no decimal type and a REAL column would round
            // decimal values.
            var orderSumParameter = command.Parameters.Add("$order_sum",
                SqliteType.Text);
            var buyoutParameter = command.Parameters.Add("$buyout_count",
                SqliteType.Integer);
            var buyoutSumParameter = command.Parameters.Add("$buyout_sum",
                SqliteType.Text);
            var wishlistParameter = command.Parameters.Add("$wishlist_count",
                SqliteType.Integer);
            var titleParameter = command.Parameters.Add("$title",
                SqliteType.Text);
            var vendorParameter = command.Parameters.Add("$vendor_code",
                SqliteType.Text);
            var brandParameter = command.Parameters.Add("$brand_name",
                SqliteType.Text);
            var currencyParameter = command.Parameters.Add("$currency_code",
                SqliteType.Text);
            // Every row of one call gets the same updated_at, converted to UTC and written in the
            // round-trip "O" format.
            command.Parameters.Add("$updated_at", SqliteType.Text).Value = updatedAt
                .ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture);

            // Products with an nmID of zero or below are skipped entirely, including their days.
            foreach (var product in products.Where(item => item.NmId > 0))
            {
                storeParameter.Value = storeId;
                nmParameter.Value = product.NmId;
                // Null descriptions become empty strings because the columns are NOT NULL;
                // LoadAsync returns them as empty strings too.
                titleParameter.Value = product.Title ?? "";
                vendorParameter.Value = product.VendorCode ?? "";
                brandParameter.Value = product.BrandName ?? "";
                currencyParameter.Value = product.CurrencyCode ?? "";

                // A null Days list counts as empty, so that product writes no rows.
                foreach (var day in product.Days ?? [])
                {
                    // Days with the default DateOnly are skipped rather than stored under the
                    // minimum date.
                    if (day.Date == default)
                        continue;
                    dateParameter.Value = Format(day.Date);
                    openParameter.Value = day.OpenCount;
                    cartParameter.Value = day.CartCount;
                    orderParameter.Value = day.OrderCount;
                    // Invariant culture keeps the decimal point, so 1234.5 is stored as "1234.5"
                    // and not "1234,5" under a Russian culture.
                    orderSumParameter.Value = day.OrderSum.ToString(
                        CultureInfo.InvariantCulture);
                    buyoutParameter.Value = day.BuyoutCount;
                    buyoutSumParameter.Value = day.BuyoutSum.ToString(
                        CultureInfo.InvariantCulture);
                    wishlistParameter.Value = day.AddToWishlistCount;
                    await command.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // An input with no qualifying rows still commits, just with nothing written.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Читает историю карточек. Отсутствие файла или таблицы считается пустой
    /// историей, чтобы возраст продукта, CR—С и CR—Р показывались честно.
    /// </summary>
    public async Task<IReadOnlyList<SalesFunnelProductHistory>> LoadAsync(string storeId,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(storeId))
            throw new ArgumentException("Не указан магазин.", nameof(storeId));
        // from equal to to is allowed and selects a single day.
        if (from > to)
            throw new ArgumentException("Начало периода воронки не может быть позже конца.");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Initialization creates the file and table if needed, so a fresh store returns an
            // empty list instead of failing.
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The inclusive range compares text dates, which works because zero-padded yyyy-MM-dd
            // strings sort like the dates themselves. Ordering by nm_id and date gives each
            // product its days in ascending order.
            command.CommandText = """
                SELECT nm_id, date,
                       open_count, cart_count, order_count, order_sum,
                       buyout_count, buyout_sum, wishlist_count,
                       title, vendor_code, brand_name, currency_code
                FROM wb_sales_funnel_days
                WHERE store_id = $store_id
                  AND date >= $date_from
                  AND date <= $date_to
                ORDER BY nm_id, date;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$date_from", Format(from));
            command.Parameters.AddWithValue("$date_to", Format(to));

            var days = new Dictionary<int, List<SalesFunnelDay>>();
            var descriptions = new Dictionary<int, (string Title, string Vendor,
                string Brand, string Currency)>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Read as Int32 because UpsertAsync only ever stores the product's int NmId.
                var nmId = reader.GetInt32(0);
                if (!days.TryGetValue(nmId, out var productDays))
                {
                    productDays = [];
                    days[nmId] = productDays;
                }

                productDays.Add(new SalesFunnelDay
                {
                    Date = ParseDate(reader.GetString(1)),
                    OpenCount = reader.GetInt32(2),
                    CartCount = reader.GetInt32(3),
                    OrderCount = reader.GetInt32(4),
                    OrderSum = ParseDecimal(reader.GetString(5)),
                    BuyoutCount = reader.GetInt32(6),
                    BuyoutSum = ParseDecimal(reader.GetString(7)),
                    AddToWishlistCount = reader.GetInt32(8)
                });
                // Overwritten on every row, so each product ends with the description from its
                // latest day inside the range.
                descriptions[nmId] = (reader.GetString(9), reader.GetString(10),
                    reader.GetString(11), reader.GetString(12));
            }

            // OrderBy fixes the output order by NmId instead of relying on dictionary enumeration
            // order.
            return days.Select(pair => new SalesFunnelProductHistory
                {
                    NmId = pair.Key,
                    Title = descriptions[pair.Key].Title,
                    VendorCode = descriptions[pair.Key].Vendor,
                    BrandName = descriptions[pair.Key].Brand,
                    CurrencyCode = descriptions[pair.Key].Currency,
                    Days = pair.Value
                })
                .OrderBy(product => product.NmId)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureInitializedCoreAsync(CancellationToken cancellationToken)
    {
        // After the first success, later calls skip the schema script and the extra connection.
        if (_initialized)
            return;

        // The parent directory must exist before SQLite can create the file in ReadWriteCreate
        // mode.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await using var connection = await OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // WAL mode is recorded in the database file, so later connections use it too. The primary
        // key is the conflict target of the upsert, and the (store_id, date) index serves the
        // range filter in LoadAsync.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS wb_sales_funnel_days (
                store_id TEXT NOT NULL,
                nm_id INTEGER NOT NULL,
                date TEXT NOT NULL,
                open_count INTEGER NOT NULL,
                cart_count INTEGER NOT NULL,
                order_count INTEGER NOT NULL,
                order_sum TEXT NOT NULL,
                buyout_count INTEGER NOT NULL,
                buyout_sum TEXT NOT NULL,
                wishlist_count INTEGER NOT NULL,
                title TEXT NOT NULL,
                vendor_code TEXT NOT NULL,
                brand_name TEXT NOT NULL,
                currency_code TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY (store_id, nm_id, date)
            );

            CREATE INDEX IF NOT EXISTS ix_wb_sales_funnel_days_range
                ON wb_sales_funnel_days(store_id, date);
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Set only after the script has run without throwing.
        _initialized = true;
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        // The caller owns the returned connection and disposes it with await using.
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private static string Format(DateOnly date)
    {
        // Month and day are zero-padded so stored dates sort correctly as text, for example the
        // fifth of March becomes "-03-05" after the year.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static DateOnly ParseDate(string value)
    {
        // Throws on text that is not a valid date rather than substituting a value.
        return DateOnly.Parse(value, CultureInfo.InvariantCulture);
    }

    private static decimal ParseDecimal(string value)
    {
        // Text that cannot be parsed yields 0 instead of throwing, so one damaged sum does not
        // abort a whole load; "1234.50" parses to 1234.50.
        return decimal.TryParse(value, NumberStyles.Number,
            CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }
}
