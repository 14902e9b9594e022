using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Catalog;

/// <summary>
/// Keeps the last analytics catalog of each store as one JSON row, so screens and reports can read
/// product cards without the network. All work on one instance is serialized by _gate.
/// </summary>
public sealed class MarketplaceProductCardStore
{
    private readonly string _connectionString;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _initialized;

    public MarketplaceProductCardStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе карточек товаров.", nameof(databasePath));
        // The path is made absolute once, so directory creation and every connection use the same
        // file even if the working directory changes.
        DatabasePath = Path.GetFullPath(databasePath);
        // The file is created if missing; shared cache is used, and a locked database is waited on
        // for up to 30 seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath { get; }

    public static MarketplaceProductCardStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>Returns an empty list when the store has no saved cards.</summary>
    public async Task<IReadOnlyList<MarketplaceCatalogProduct>> LoadAsync(string storeId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT payload_json FROM marketplace_product_cards WHERE store_id = $store_id;";
            command.Parameters.AddWithValue("$store_id", storeId);
            // A missing row and a stored JSON null both give an empty list.
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json
                ? JsonSerializer.Deserialize<MarketplaceCatalogProduct[]>(json) ?? []
                : [];
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Replaces the store's saved cards as a whole.</summary>
    public async Task SaveAsync(string storeId, IReadOnlyCollection<MarketplaceCatalogProduct> products,
        DateTimeOffset updatedAt, CancellationToken cancellationToken = default)
    {
        // A blank store id throws before the gate is awaited.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // This is an upsert keyed on store_id, so a later save overwrites the earlier row and
            // each store has at most one row.
            command.CommandText = """
                INSERT INTO marketplace_product_cards (store_id, updated_at, payload_json)
                VALUES ($store_id, $updated_at, $payload_json)
                ON CONFLICT(store_id) DO UPDATE SET
                    updated_at = excluded.updated_at, payload_json = excluded.payload_json;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            // Stored as round-trip ("O") UTC text, so the same instant is always written the same
            // way.
            command.Parameters.AddWithValue("$updated_at", updatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$payload_json", JsonSerializer.Serialize(products));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The directory and table are set up only on the first open. Callers hold _gate, so this
        // check is not raced within one instance.
        if (!_initialized)
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (!_initialized)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS marketplace_product_cards (
                    store_id TEXT NOT NULL PRIMARY KEY,
                    updated_at TEXT NOT NULL,
                    payload_json TEXT NOT NULL);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // This is set only after the CREATE succeeds, so a failed first open repeats the setup
            // next time.
            _initialized = true;
        }
        // The caller owns the open connection and disposes it.
        return connection;
    }
}
