/*
 * Keeps the latest JSON snapshot of each kind of marketplace reference data per store in a local
 * SQLite file, plus a per-day table of Ozon order prices derived from supply snapshots. The public
 * Save/Load pairs go through the generic SaveAsync and LoadAsync, which upsert or read one row
 * keyed by store and kind. Every database operation first waits on one shared semaphore, so calls
 * on an instance run one at a time. The first such call creates the directory, the tables and the
 * index lazily. Saving an Ozon supply snapshot also rewrites the per-day price rows for its
 * posting period, which ReadOzonOrderPricesAsync reads back by date range.
 */
using System.Globalization;
using System.Text.Json;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Pricing;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.UnitEconomics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.MarketplaceReferences;

/// Durable snapshots of revalidated/correlated marketplace reference data.
public sealed class MarketplaceReferenceDataStore
{
    /// <summary>
    /// These strings are stored in the data_kind column and passed to ReadUpdatedAtAsync, so
    /// renaming one leaves rows saved under the old value unreachable by the matching Load method.
    /// </summary>
    private const string CatalogKind = "catalog";
    private const string OzonPricesKind = "ozon-prices";
    private const string OzonSupplyKind = "ozon-supply";
    private const string OzonAcceptancesKind = "ozon-supply-acceptances";
    private const string OzonCategoriesKind = "ozon-categories";
    private const string WbCategoriesKind = "wb-categories";
    private const string WbBoxTariffsKind = "wb-box-tariffs";
    /// <summary>
    /// Lets one operation at a time touch the database and _initialized. SemaphoreSlim is not
    /// re-entrant, so code already holding it calls EnsureInitializedCoreAsync directly instead of
    /// another public method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the schema script succeeds and only read or written while _gate is held.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Nothing is opened here. The path is resolved to an absolute one against the current
    /// directory at construction time, and the file is first touched by the first operation.
    /// </summary>
    public MarketplaceReferenceDataStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе справочных данных маркетплейсов.", nameof(databasePath));
        DatabasePath = Path.GetFullPath(databasePath);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
            DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath { get; }
    /// <summary>
    /// Keeps Ozon products whose trimmed ProductId differs, ignoring case, from their trimmed
    /// VendorCode, and returns those trimmed ids without blanks or exact duplicates. For example,
    /// ProductId " 12345 " with VendorCode "ABC" yields "12345", while ProductId "abc" with
    /// VendorCode "ABC" is dropped. A null sequence gives an empty array.
    /// </summary>
    public static IReadOnlyList<string> OzonCatalogSkus(IEnumerable<MarketplaceReferenceCatalogProduct> products)
        => (products ?? [])
            .Where(product => product.Marketplace == MarketplaceKind.Ozon)
            .Where(product => !string.Equals(product.ProductId.Trim(), product.VendorCode.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(product => product.ProductId.Trim())
            .Where(sku => sku.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Puts the database file directly in the durable app data store's root directory.
    /// </summary>
    public static MarketplaceReferenceDataStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    public Task SaveCatalogAsync(
        string storeId,
        IReadOnlyCollection<MarketplaceReferenceCatalogProduct> products,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default) => SaveAsync(storeId, CatalogKind, products, updatedAt, cancellationToken);

    public Task SaveOzonPricesAsync(
        string storeId,
        IReadOnlyList<MarketplacePriceCatalogItem> prices,
        DateTimeOffset at,
        CancellationToken token) => SaveAsync(storeId, OzonPricesKind, prices, at, token);

    public Task<MarketplaceReferenceSnapshot<IReadOnlyList<MarketplacePriceCatalogItem>>?> LoadOzonPricesAsync(string storeId, CancellationToken token) =>
        LoadAsync<IReadOnlyList<MarketplacePriceCatalogItem>>(storeId, OzonPricesKind, token);

    public Task<MarketplaceReferenceSnapshot<IReadOnlyList<MarketplaceReferenceCatalogProduct>>?> LoadCatalogAsync(
        string storeId,
        CancellationToken cancellationToken = default) => LoadAsync<IReadOnlyList<MarketplaceReferenceCatalogProduct>>(storeId, CatalogKind, cancellationToken);

    /// <summary>
    /// Two separate gated steps rather than one transaction: if the per-day projection fails or is
    /// cancelled, the snapshot row has already been replaced.
    /// </summary>
    public async Task SaveOzonSupplyAsync(
        string storeId,
        OzonSupplySnapshot snapshot,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default)
    {
        await SaveAsync(storeId, OzonSupplyKind, snapshot, updatedAt, cancellationToken).ConfigureAwait(false);
        // The raw postings remain the source; this projection gives the unit
        // economics a durable per-day price basis.
        await SaveOzonOrderPricesAsync(storeId, snapshot, updatedAt, cancellationToken).ConfigureAwait(false);
    }

    public Task<MarketplaceReferenceSnapshot<OzonSupplySnapshot>?> LoadOzonSupplyAsync(
        string storeId,
        CancellationToken cancellationToken = default) => LoadAsync<OzonSupplySnapshot>(storeId, OzonSupplyKind, cancellationToken);

    public Task SaveOzonAcceptancesAsync(
        string storeId,
        IReadOnlyCollection<OzonSupplyAcceptance> acceptances,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default) =>
        SaveAsync(storeId, OzonAcceptancesKind, acceptances, updatedAt, cancellationToken);

    public Task<MarketplaceReferenceSnapshot<IReadOnlyList<OzonSupplyAcceptance>>?> LoadOzonAcceptancesAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        LoadAsync<IReadOnlyList<OzonSupplyAcceptance>>(storeId, OzonAcceptancesKind, cancellationToken);

    /// <summary>
    /// The kind must be the exact stored data_kind string, such as one of the constants above. The
    /// result is null when no row exists. Unlike LoadAsync, the store id is not checked for blanks
    /// first.
    /// </summary>
    public Task<DateTimeOffset?> ReadUpdatedAtAsync(string storeId, string kind, CancellationToken token)
    {
        return InnerAsync(storeId, kind, token);
        async Task<DateTimeOffset?> InnerAsync(string id, string dataKind, CancellationToken innerToken)
        {
            await _gate.WaitAsync(innerToken).ConfigureAwait(false);
            try
            {
                await EnsureInitializedCoreAsync(innerToken).ConfigureAwait(false);
                await using SqliteConnection connection = await OpenConnectionAsync(innerToken).ConfigureAwait(false);
                await using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT updated_at FROM marketplace_reference_snapshots WHERE store_id=$id AND data_kind=$kind";
                command.Parameters.AddWithValue("$id", id);
                command.Parameters.AddWithValue("$kind", dataKind);
                // ExecuteScalarAsync yields null when no row matches, which the string pattern
                // turns into a null result. Stored values carry a +00:00 offset, so parsing keeps
                // them in UTC.
                return await command.ExecuteScalarAsync(innerToken).ConfigureAwait(false) is string text
                    ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                    : null;
            }
            finally { _gate.Release(); }
        }
    }

    public Task SaveWbBoxTariffsAsync(
        string storeId,
        IReadOnlyCollection<WbBoxTariff> tariffs,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default) => SaveAsync(storeId, WbBoxTariffsKind, tariffs, updatedAt, cancellationToken);

    public Task<MarketplaceReferenceSnapshot<IReadOnlyList<WbBoxTariff>>?> LoadWbBoxTariffsAsync(
        string storeId,
        CancellationToken cancellationToken = default) => LoadAsync<IReadOnlyList<WbBoxTariff>>(storeId, WbBoxTariffsKind, cancellationToken);

    public Task SaveOzonCategoriesAsync(
        string storeId,
        IReadOnlyCollection<SelmeBex.Domain.Profitability.OzonCategoryCommission> categories,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default) => SaveAsync(storeId, OzonCategoriesKind, categories, updatedAt, cancellationToken);

    public Task<MarketplaceReferenceSnapshot<IReadOnlyList<SelmeBex.Domain.Profitability.OzonCategoryCommission>>?> LoadOzonCategoriesAsync(
        string storeId,
        CancellationToken cancellationToken = default) => LoadAsync<IReadOnlyList<SelmeBex.Domain.Profitability.OzonCategoryCommission>>(storeId, OzonCategoriesKind, cancellationToken);

    public Task SaveWbCategoriesAsync(
        string storeId,
        IReadOnlyCollection<SelmeBex.Domain.Profitability.WbCategoryCommission> categories,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken = default) => SaveAsync(storeId, WbCategoriesKind, categories, updatedAt, cancellationToken);

    public Task<MarketplaceReferenceSnapshot<IReadOnlyList<SelmeBex.Domain.Profitability.WbCategoryCommission>>?> LoadWbCategoriesAsync(
        string storeId,
        CancellationToken cancellationToken = default) => LoadAsync<IReadOnlyList<SelmeBex.Domain.Profitability.WbCategoryCommission>>(storeId, WbCategoriesKind, cancellationToken);

    /// <summary>
    /// Validates arguments before waiting on the gate, then upserts the whole serialized payload.
    /// The last call wins regardless of updatedAt, unlike the per-day price table, which refuses
    /// older timestamps.
    /// </summary>
    private async Task SaveAsync<T>(
        string storeId,
        string dataKind,
        T data,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(data);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO marketplace_reference_snapshots (
    store_id, data_kind, updated_at, payload_json)
VALUES ($store_id, $data_kind, $updated_at, $payload_json)
ON CONFLICT(store_id, data_kind) DO UPDATE SET
    updated_at = excluded.updated_at,
    payload_json = excluded.payload_json;
""";
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$data_kind", dataKind);
            // Stored as a UTC round-trip string. For example, 12:00 at +03:00 becomes 09:00 with
            // +00:00, so text comparison of stored values follows chronological order.
            command.Parameters.AddWithValue("$updated_at", Format(updatedAt));
            command.Parameters.AddWithValue("$payload_json", JsonSerializer.Serialize(data, JsonOptions));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null both when no row exists and when the stored JSON deserializes to null. StoreId
    /// in the result comes from the argument, not from the row.
    /// </summary>
    private async Task<MarketplaceReferenceSnapshot<T>?> LoadAsync<T>(
        string storeId,
        string dataKind,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
SELECT updated_at, payload_json
FROM marketplace_reference_snapshots
WHERE store_id = $store_id AND data_kind = $data_kind;
""";
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$data_kind", dataKind);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
            // Both columns are read while the reader is still open. The timestamp is parsed only
            // when the payload is usable.
            T? data = JsonSerializer.Deserialize<T>(reader.GetString(1), JsonOptions);
            return data is null
                ? null
                : new MarketplaceReferenceSnapshot<T>
                  {
                      StoreId = storeId,
                      UpdatedAt = ParseTimestamp(reader.GetString(0)),
                      Data = data
                  };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Must be called with _gate held. Every statement uses IF NOT EXISTS, so running the script
    /// against an existing file is harmless. If it throws, _initialized stays false and the next
    /// operation retries the whole setup.
    /// </summary>
    private async Task EnsureInitializedCoreAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
            return;
        // SQLite does not create missing parent directories, so opening the file below would fail
        // without this.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);

        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // WAL journal mode is persisted in the database file itself. The synchronous setting
        // applies to this connection only, and later connections do not re-run this script.
        command.CommandText = """
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;

CREATE TABLE IF NOT EXISTS marketplace_reference_snapshots (
    store_id TEXT NOT NULL,
    data_kind TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    PRIMARY KEY (store_id, data_kind)
);

CREATE INDEX IF NOT EXISTS ix_marketplace_reference_updated
    ON marketplace_reference_snapshots(data_kind, updated_at);

CREATE TABLE IF NOT EXISTS ozon_order_price_days (
    store_id TEXT NOT NULL,
    order_date TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    PRIMARY KEY (store_id, order_date)
);
""";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        _initialized = true;
    }

    /// <summary>
    /// A fresh connection per operation, owned and disposed by the caller. ReadWriteCreate mode
    /// creates the file if it is missing.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private static string Format(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the offset written by Format, so loaded UpdatedAt values come back as
    /// UTC.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Case-insensitive matching affects reading only; writing uses the serializer's default
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Writes the per-day order price evidence for the posting period, so a later
    /// period query finds it in the durable store.
    /// </summary>
    private async Task SaveOzonOrderPricesAsync(
        string storeId,
        SelmeBex.Domain.SupplyExcel.OzonSupplySnapshot snapshot,
        DateTimeOffset updatedAt,
        CancellationToken token)
    {
        // Nothing is written unless the snapshot includes FBS postings and has a complete,
        // non-inverted posting period.
        if (!snapshot.IncludesFbs || snapshot.PostingsFrom is not { } from || snapshot.PostingsTo is not { } to || from > to)
            return;
        // Rows dated outside from..to are grouped too, but the loop below only visits days inside
        // the period, so those rows are not stored.
        Dictionary<DateOnly, OzonOrderPriceDay[]> byDate = SelmeBex.Domain.Operational.OzonOrderPriceCalculator
            .FromPostings(snapshot)
            .GroupBy(row => row.Date)
            .ToDictionary(group => group.Key, group => group.ToArray());
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(token).ConfigureAwait(false);
            await using SqliteConnection connection = await OpenConnectionAsync(token).ConfigureAwait(false);
            // One transaction covers every day of the period, so a reader never sees part of a
            // period replaced.
            await using SqliteTransaction transaction = connection.BeginTransaction();
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // The WHERE on the conflict branch keeps a stored day whose updated_at is newer than
            // this save, so an older snapshot saved later cannot overwrite fresher evidence. An
            // equal timestamp does overwrite. The text comparison is valid because Format writes
            // fixed-width UTC strings.
            command.CommandText = """
INSERT INTO ozon_order_price_days (store_id, order_date, updated_at, payload_json)
VALUES ($store, $date, $at, $json)
ON CONFLICT(store_id, order_date) DO UPDATE SET
    updated_at = excluded.updated_at, payload_json = excluded.payload_json
WHERE excluded.updated_at >= ozon_order_price_days.updated_at;
""";
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$at", Format(updatedAt));
            // Placeholder values are replaced on each pass of the loop, so one command and its
            // parameter collection serve every day.
            SqliteParameter dateParameter = command.Parameters.AddWithValue("$date", "");
            SqliteParameter jsonParameter = command.Parameters.AddWithValue("$json", "");
            // Every day of the inclusive period gets a row, including days with no orders, which
            // store an empty JSON array. For example, a Monday-to-Wednesday period with orders
            // only on Tuesday writes three rows, and Monday and Wednesday hold "[]".
            for (DateOnly date = from; date <= to; date = date.AddDays(1))
            {
                // The yyyy-MM-dd form sorts as text in date order, which the BETWEEN range in
                // ReadOzonOrderPricesAsync relies on.
                dateParameter.Value = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                jsonParameter.Value = JsonSerializer.Serialize(
                    byDate.GetValueOrDefault(date, []),
                    JsonOptions);
                await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }
            // If the loop throws or is cancelled before this point, disposing the uncommitted
            // transaction rolls back every day written in this call.
            await transaction.CommitAsync(token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Daily evidence for a period — a missing day is missing evidence, never $0.</summary>
    public async Task<IReadOnlyList<OzonOrderPriceDay>> ReadOzonOrderPricesAsync(
        string storeId,
        DateOnly from,
        DateOnly to,
        CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(token).ConfigureAwait(false);
            await using SqliteConnection connection = await OpenConnectionAsync(token).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // BETWEEN includes both ends. If from is after to, no rows match and an empty list is
            // returned. The store id is not validated here.
            command.CommandText = """
SELECT payload_json FROM ozon_order_price_days
WHERE store_id = $store AND order_date BETWEEN $from AND $to
ORDER BY order_date;
""";
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            var rows = new List<OzonOrderPriceDay>();
            // Payloads of all matched days are flattened in date order. Days stored as "[]" and
            // days never stored both add nothing, so the list alone does not show which days had
            // rows.
            while (await reader.ReadAsync(token).ConfigureAwait(false))
                rows.AddRange(JsonSerializer.Deserialize<OzonOrderPriceDay[]>(reader.GetString(0), JsonOptions)
                              ?? []);
            return rows;
        }
        finally { _gate.Release(); }
    }
}
