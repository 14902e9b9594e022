/*
 * Stores objects as JSON text in one SQLite table per instance, one row per store id and row key.
 * Both public methods wait on a one-slot semaphore, open a fresh connection through OpenAsync, run
 * one parameterized statement and dispose the connection. The first successful opening creates the
 * folder and the table named at construction.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Warehouse;

/// <summary>
/// The common part of the warehouse stores: one SQLite table of JSON payloads keyed by store and
/// day. The table is created on first use; calls on one instance are serialized.
/// </summary>
internal sealed class WarehouseJsonRowStore
{
    private readonly string _databasePath;
    private readonly string _connectionString;
    /// <summary>
    /// Spliced into the SQL text rather than passed as a parameter, since SQLite can't bind table
    /// names; it must be a plain identifier.
    /// </summary>
    private readonly string _table;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read and set only through OpenAsync while the semaphore is held.
    /// </summary>
    private bool _initialized;

    public WarehouseJsonRowStore(string databasePath, string table)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе складов.", nameof(databasePath));
        _databasePath = Path.GetFullPath(databasePath);
        _table = table;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath, Mode = SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 30
        }.ToString();
    }

    /// <summary>
    /// Upserts on the primary key: a second save with the same store id and key replaces saved_at
    /// and payload and keeps one row. The time is written in UTC round-trip form, so 12:00 at
    /// +03:00 becomes 09:00+00:00.
    /// </summary>
    public async Task SaveAsync<T>(string storeId, string key, T payload, DateTimeOffset savedAt, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = $"""
                INSERT INTO {_table} (store_id, row_key, saved_at, payload_json) VALUES ($store_id, $row_key, $saved_at, $payload_json)
                ON CONFLICT(store_id, row_key) DO UPDATE SET saved_at = excluded.saved_at, payload_json = excluded.payload_json;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$row_key", key);
            command.Parameters.AddWithValue("$saved_at", savedAt.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue("$payload_json", JsonSerializer.Serialize(payload));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns default for T when no row exists; otherwise payload_json, which the schema keeps
    /// non-null, is deserialized with the same default serializer options SaveAsync used.
    /// </summary>
    public async Task<T?> LoadAsync<T>(string storeId, string key, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = $"SELECT payload_json FROM {_table} WHERE store_id = $store_id AND row_key = $row_key;";
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$row_key", key);
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json
                ? JsonSerializer.Deserialize<T>(json)
                : default;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// If creating the table throws, _initialized stays false and the next call retries; IF NOT
    /// EXISTS lets another instance or run find the table already there. The returned connection is
    /// open and owned by the caller.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        if (!_initialized)
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (!_initialized)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"""
                CREATE TABLE IF NOT EXISTS {_table} (
                    store_id TEXT NOT NULL, row_key TEXT NOT NULL, saved_at TEXT NOT NULL, payload_json TEXT NOT NULL,
                    PRIMARY KEY (store_id, row_key));
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }
        return connection;
    }
}
