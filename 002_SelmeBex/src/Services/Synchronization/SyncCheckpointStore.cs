/*
 * Records, per store and source pair, when a load last succeeded, in one SQLite table. Both public
 * methods wait on a one-slot semaphore, open a fresh connection through OpenAsync, run one
 * parameterized statement and dispose the connection, so calls on one instance run one at a time.
 * The first opening creates the folder and the table.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// The last successful load time of each store and source, kept in SQLite so data already on disk
/// is not reloaded after a restart.
/// </summary>
public sealed class SyncCheckpointStore
{
    /// <summary>
    /// Built once with the full path, so a relative path is resolved against the current folder at
    /// construction, and later changes of that folder don't move the database.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes reads and writes on this instance and also guards _initialized, which OpenAsync
    /// reads and sets without its own lock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _initialized;

    public SyncCheckpointStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
            throw new ArgumentException("Не указан путь к базе контрольных точек.", nameof(databasePath));
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(databasePath), Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared, DefaultTimeout = 30
        }.ToString();
    }

    /// <summary>
    /// Returns null when no success was recorded for the pair; otherwise the text, which SaveAsync
    /// writes in UTC, is parsed back with its offset.
    /// </summary>
    public async Task<DateTimeOffset?> ReadSuccessAsync(string storeId, string source, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT succeeded_at FROM sync_checkpoints WHERE store_id = $store_id AND source = $source;";
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$source", source);
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string value
                ? DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Inserts or overwrites the single row for the pair, so the last call wins even with an older
    /// time. Example: 12:00 at +03:00 is stored as 09:00 with offset +00:00 in round-trip form.
    /// </summary>
    public async Task SaveSuccessAsync(string storeId, string source, DateTimeOffset succeededAt, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO sync_checkpoints (store_id, source, succeeded_at) VALUES ($store_id, $source, $succeeded_at)
                ON CONFLICT(store_id, source) DO UPDATE SET succeeded_at = excluded.succeeded_at;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$source", source);
            command.Parameters.AddWithValue("$succeeded_at", succeededAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The folder and table are created only until one call gets through; if creating the table
    /// throws, _initialized stays false and the next call tries again. The caller owns and disposes
    /// the returned open connection.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        if (!_initialized)
            Directory.CreateDirectory(Path.GetDirectoryName(new SqliteConnectionStringBuilder(_connectionString).DataSource)!);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (!_initialized)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS sync_checkpoints (
                    store_id TEXT NOT NULL, source TEXT NOT NULL, succeeded_at TEXT NOT NULL,
                    PRIMARY KEY (store_id, source));
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            _initialized = true;
        }
        return connection;
    }
}
