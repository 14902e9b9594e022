/*
 * Keeps a per-store cache in an SQLite file for two kinds of data: lists of accrual page strings
 * for each store and calendar day, and one accrual-types payload for each store. Every public
 * database method waits on one shared semaphore, opens its own connection and runs the lazy setup
 * first. That setup creates the tables, deletes old days and seeds the types table from saved
 * snapshots. GetTypesAsync adds a per-store lock around the read, check, load and save steps.
 * SQLite errors are swallowed: reads return null and writes do nothing, so callers fall back to
 * fetching again.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

using SelmeBex.Services.Persistence;

using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Api;

public sealed class OzonAccrualCache
{
    /// <summary>
    /// An unsettled day's pages stay usable for this long after they were fetched. Settled days
    /// stay usable however old they are.
    /// </summary>
    public static readonly TimeSpan MutableDayLifetime = TimeSpan.FromHours(3);
    /// <summary>
    /// A stored types payload older than this makes GetTypesAsync call its loader again.
    /// </summary>
    public static readonly TimeSpan TypesLifetime = TimeSpan.FromDays(30);
    /// <summary>
    /// A day counts as settled only when more than 31 days separate it from today. With today Feb
    /// 2, Jan 1 (32 days) is settled and Jan 2 (31 days) is not.
    /// </summary>
    public const int SettledAfterDays = 31;
    /// <summary>
    /// Setup deletes day rows dated more than 800 days before the local date.
    /// </summary>
    public const int RetainedDays = 800;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    private readonly string _connectionString;
    /// <summary>
    /// Set only after every setup step succeeds, so a setup that throws is retried on the next
    /// call. It is read and written only while _gate is held.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Lets one database operation run at a time across all stores, including the one-time setup.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// One lock per store id, so concurrent GetTypesAsync calls for the same store load at most
    /// once. Different stores do not block each other here.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _typesGates =
        new(StringComparer.Ordinal);

    public OzonAccrualCache(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Не указан путь к базе начислений Ozon.", nameof(databasePath));
        }

        DatabasePath = Path.GetFullPath(databasePath);
        // Opening in ReadWriteCreate mode creates the file if it is missing. DefaultTimeout sets
        // the command timeout in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    public string DatabasePath { get; }

    public static OzonAccrualCache CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>
    /// Compares whole day numbers, so the time of day plays no part.
    /// </summary>
    public static bool IsSettled(DateOnly date, DateOnly today) =>
        today.DayNumber - date.DayNumber > SettledAfterDays;

    /// <summary>
    /// Example: an unsettled day fetched 2h59m before now is usable, and at 3h it is not.
    /// </summary>
    public static bool IsUsable(DateOnly date, DateOnly today, DateTimeOffset fetchedAt, DateTimeOffset now) =>
        IsSettled(date, today) || now - fetchedAt < MutableDayLifetime;

    public async Task<string> GetTypesAsync(
        string storeId,
        DateTimeOffset now,
        Func<CancellationToken, Task<string>> loadAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(loadAsync);
        // This per-store lock is taken before the shared _gate used inside ReadTypesAsync and
        // SaveTypesAsync, and _gate is never held while waiting for it.
        var typesGate = _typesGates.GetOrAdd(storeId, static _ => new SemaphoreSlim(1, 1));
        await typesGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await ReadTypesAsync(storeId, cancellationToken).ConfigureAwait(false);
            // With the stored payload fetched 29 days before now, it is returned without calling
            // loadAsync.
            if (stored is not null && now - stored.FetchedAt < TypesLifetime)
            {
                return stored.Payload;
            }

            try
            {
                // An empty or whitespace payload is returned but not stored, because
                // SaveTypesAsync skips it.
                var payload = await loadAsync(cancellationToken).ConfigureAwait(false);
                await SaveTypesAsync(storeId, payload, now, cancellationToken).ConfigureAwait(false);
                return payload;
            }
            catch (Exception exception) when (exception is not OperationCanceledException && stored is not null)
            {
                // This fallback is reached only when the loader fails with something other than
                // cancellation and a stale payload exists. With no stored row, the loader's
                // exception reaches the caller.
                return stored.Payload;
            }
        }
        finally
        {
            typesGate.Release();
        }
    }

    public async Task<IReadOnlyList<string>?> TryReadAsync(
        string storeId,
        DateOnly date,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // A blank store id never matches a row, so this returns before any locking.
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT fetched_at, pages_json
                FROM ozon_accrual_days
                WHERE store_id = $store_id AND date = $date;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$date", Format(date));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            // An unparsable timestamp becomes MinValue. Such a row then counts as usable only if
            // its day is settled.
            var fetchedAt = ParseTimestamp(reader.GetString(0));
            // "Today" is taken from the local date of now, so the settled boundary follows the
            // machine's time zone.
            var today = DateOnly.FromDateTime(now.LocalDateTime.Date);
            if (!IsUsable(date, today, fetchedAt, now))
            {
                return null;
            }

            // A stored JSON null becomes an empty list, not a cache miss.
            return JsonSerializer.Deserialize<List<string>>(reader.GetString(1), JsonOptions)
                ?? [];
        }
        catch (SqliteException)
        {
            // A database failure is reported as a miss, so the caller fetches the day again.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        string storeId,
        DateOnly date,
        IReadOnlyCollection<string> pages,
        DateTimeOffset fetchedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pages);
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return;
        }

        // Serialization happens before taking the lock, which keeps the lock held only for
        // database work.
        var payload = JsonSerializer.Serialize(pages.ToArray(), JsonOptions);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // The upsert on the (store_id, date) key replaces an earlier fetch of the same day
            // rather than adding a duplicate row.
            command.CommandText = """
                INSERT INTO ozon_accrual_days (
                    store_id, date, fetched_at, pages_json)
                VALUES ($store_id, $date, $fetched_at, $pages_json)
                ON CONFLICT(store_id, date) DO UPDATE SET
                    fetched_at = excluded.fetched_at,
                    pages_json = excluded.pages_json;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$date", Format(date));
            command.Parameters.AddWithValue("$fetched_at", Format(fetchedAt));
            command.Parameters.AddWithValue("$pages_json", payload);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // Кэш не должен ломать подготовку аналитики: данные можно запросить заново.
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<OzonAccrualTypesEntry?> ReadTypesAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT fetched_at, payload_json
                FROM ozon_accrual_types
                WHERE store_id = $store_id;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            // Column 1 is the payload and column 0 is the timestamp, matching the record's
            // argument order.
            return new OzonAccrualTypesEntry(
                reader.GetString(1),
                ParseTimestamp(reader.GetString(0)));
        }
        catch (SqliteException)
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveTypesAsync(
        string storeId,
        string payload,
        DateTimeOffset fetchedAt,
        CancellationToken cancellationToken = default)
    {
        // Blank input is ignored, so an empty load never overwrites a stored payload.
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO ozon_accrual_types (store_id, fetched_at, payload_json)
                VALUES ($store_id, $fetched_at, $payload_json)
                ON CONFLICT(store_id) DO UPDATE SET
                    fetched_at = excluded.fetched_at,
                    payload_json = excluded.payload_json;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$fetched_at", Format(fetchedAt));
            command.Parameters.AddWithValue("$payload_json", payload);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // Справочник начислений дополнителен: без кэша он все равно загрузится заново.
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureInitializedCoreAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
        {
            return;
        }

        // Creates the parent folder if it is missing, because SQLite does not create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS ozon_accrual_days (
                store_id TEXT NOT NULL,
                date TEXT NOT NULL,
                fetched_at TEXT NOT NULL,
                pages_json TEXT NOT NULL,
                PRIMARY KEY (store_id, date)
            );

            CREATE TABLE IF NOT EXISTS ozon_accrual_types (
                store_id TEXT NOT NULL PRIMARY KEY,
                fetched_at TEXT NOT NULL,
                payload_json TEXT NOT NULL
            );
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        await using var cleanup = connection.CreateCommand();
        cleanup.CommandText = "DELETE FROM ozon_accrual_days WHERE date < $earliest;";
        // Dates are stored as yyyy-MM-dd text, so the string comparison in the DELETE orders them
        // the same way as the dates. Example: with 800 days kept, a row dated the day before the
        // cutoff is removed.
        var earliest = DateOnly.FromDateTime(DateTime.Today).AddDays(-RetainedDays);
        cleanup.Parameters.AddWithValue("$earliest", Format(earliest));
        await cleanup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Runs on the same connection after the tables exist. It catches its own SQLite errors, so
        // a missing marketplace_raw_snapshots table does not stop setup.
        await SeedTypesFromSnapshotsAsync(connection, cancellationToken).ConfigureAwait(false);
        _initialized = true;
    }

    private async Task SeedTypesFromSnapshotsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Справочник переносится из сохраненных снимков одним SQL-запросом,
        // ничего не десериализуется; уже сохраненный справочник не перетирается.
        try
        {
            await using var command = connection.CreateCommand();
            // SQLite takes the bare payload column from the row holding MAX(date_to), so each
            // store gets its latest snapshot's payload. Payloads of two characters or fewer, such
            // as an empty array, are skipped. The WHERE TRUE is needed because SQLite's parser
            // requires a WHERE clause before an upsert's ON CONFLICT that follows a SELECT.
            command.CommandText = """
                INSERT INTO ozon_accrual_types (store_id, fetched_at, payload_json)
                SELECT store_id, $fetched_at, payload
                FROM (
                    SELECT raw.store_id AS store_id,
                           json_extract(
                               raw.payload_json,
                               '$.OzonAccrualTypesPayload') AS payload,
                           MAX(raw.date_to) AS latest
                    FROM marketplace_raw_snapshots raw
                    WHERE json_extract(
                              raw.payload_json,
                              '$.OzonAccrualTypesPayload') IS NOT NULL
                      AND length(json_extract(
                              raw.payload_json,
                              '$.OzonAccrualTypesPayload')) > 2
                    GROUP BY raw.store_id)
                WHERE TRUE
                ON CONFLICT(store_id) DO NOTHING;
                """;
            // Перенесенный справочник считается почти устаревшим: через день он запросится заново.
            command.Parameters.AddWithValue(
                "$fetched_at",
                Format(DateTimeOffset.UtcNow - TypesLifetime + TimeSpan.FromDays(1)));
            // A seeded payload's age starts at 29 days, so it counts as fresh for about one more
            // day.
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // Перенос дополнителен: без него справочник заберется из Ozon заново.
        }
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Invariant culture keeps the stored date text the same regardless of the machine's locale.
    /// </summary>
    private static string Format(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converting to UTC before the round-trip "O" format gives every stored timestamp the same
    /// offset.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture with RoundtripKind parses back the text written by Format.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;
}

public sealed record OzonAccrualTypesEntry(string Payload, DateTimeOffset FetchedAt);
