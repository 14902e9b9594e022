/*
 * Stores per-store supply acceptance records and their per-barcode goods lines in a SQLite file,
 * and creates the schema lazily on the first call. Each public method takes the single-slot
 * semaphore, makes sure the schema exists, opens its own connection and releases the slot in a
 * finally block, so calls on one instance run one at a time. Supply rows are merged by upsert. The
 * goods of a supply are replaced as a whole, and the supply is then flagged as loaded.
 * LoadPendingContentsAsync reads those fields back to tell which supplies still lack a warehouse
 * name or goods. Dates are kept as yyyy-MM-dd text, so SQL ordering and MAX follow calendar order.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Supplies;

namespace SelmeBex.Services.Supplies;

/// <summary>
/// Долговечное хранилище принятых поставок и их товаров в SQLite.
/// По поставке хранятся идентификатор, даты, склад и принятое количество.
/// </summary>
public sealed class SupplyAcceptanceSqliteStore
{
    /// <summary>
    /// Built once from the full path. Every connection opened by OpenConnectionAsync uses it, so
    /// the shared cache, foreign key and 30-second timeout settings apply to all queries.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Single-slot semaphore held by each public method for its whole body. It serializes database
    /// work on this instance and also guards the unsynchronized _initialized flag.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after the schema script and the column check both succeed, so a failed
    /// initialization is tried again on the next call.
    /// </summary>
    private bool _initialized;

    public SupplyAcceptanceSqliteStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Relative paths are resolved against the process's current directory once, here, so later
        // changes to that directory do not move the database file.
        DatabasePath = Path.GetFullPath(databasePath);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true,
            DefaultTimeout = 30,
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Puts the database file directly in the data store's root directory.
    /// EnsureInitializedCoreAsync creates that directory on first use.
    /// </summary>
    public static SupplyAcceptanceSqliteStore CreateDefault(
        Persistence.DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>
    /// Returns the store's supplies newest first: rows are ordered by fact date, fall back to
    /// create date when the fact date is null, and then go by supply id descending. SQLite treats
    /// NULL as smaller than any value, so supplies with neither date come last.
    /// </summary>
    public async Task<IReadOnlyList<AcceptedSupply>> LoadSuppliesAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection =
                await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // The EXISTS subquery yields 1 or 0 per supply. HasGoods therefore shows whether any
            // goods rows are stored, whatever the goods_loaded flag says. A supply whose goods
            // were saved as an empty list is flagged loaded but reports HasGoods as false.
            command.CommandText =
                """
                SELECT s.supply_id, s.create_date, s.fact_date, s.warehouse_name,
                       s.accepted_quantity,
                       EXISTS(
                           SELECT 1 FROM supply_acceptance_goods g
                           WHERE g.store_id = s.store_id AND g.supply_id = s.supply_id)
                FROM supply_acceptance_supplies s
                WHERE s.store_id = $store_id
                ORDER BY COALESCE(s.fact_date, s.create_date) DESC, s.supply_id DESC;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            var result = new List<AcceptedSupply>();
            await using SqliteDataReader reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A null date stays null. Stored text that DateOnly.TryParse rejects also becomes
                // null instead of failing the whole read.
                result.Add(new AcceptedSupply
                {
                    SupplyId = reader.GetInt64(0),
                    CreateDate = ParseDate(reader.IsDBNull(1) ? null : reader.GetString(1)),
                    FactDate = ParseDate(reader.IsDBNull(2) ? null : reader.GetString(2)),
                    WarehouseName = reader.GetString(3),
                    AcceptedQuantity = reader.GetInt32(4),
                    HasGoods = reader.GetInt32(5) != 0,
                });
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Picks supplies that still need follow-up fetching. NeedsDetails is set when no warehouse
    /// name is stored yet, and NeedsGoods when SaveGoodsAsync has not marked the supply. Results
    /// use the same newest-first order as LoadSuppliesAsync and are capped at limit: a limit of 5
    /// with 12 pending supplies returns the 5 most recent.
    /// </summary>
    public async Task<IReadOnlyList<PendingSupplyContent>> LoadPendingContentsAsync(
        string storeId,
        int limit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        // A zero or negative limit returns an empty list without taking the gate, opening a
        // connection or creating the schema.
        if (limit <= 0)
        {
            return Array.Empty<PendingSupplyContent>();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection =
                await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // In SQLite the comparisons in the select list evaluate to integer 1 or 0, so they are
            // read with GetInt32 and tested against zero.
            command.CommandText =
                """
                SELECT supply_id, warehouse_name = '', goods_loaded = 0
                FROM supply_acceptance_supplies
                WHERE store_id = $store_id
                  AND (warehouse_name = '' OR goods_loaded = 0)
                ORDER BY COALESCE(fact_date, create_date) DESC, supply_id DESC
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$limit", limit);
            var result = new List<PendingSupplyContent>();
            await using SqliteDataReader reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                result.Add(new PendingSupplyContent(
                    reader.GetInt64(0),
                    reader.GetInt32(1) != 0,
                    reader.GetInt32(2) != 0));
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Самый свежий известный факт приёмки.
    /// </summary>
    public async Task<DateOnly?> GetLatestFactDateAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection =
                await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            // MAX compares the yyyy-MM-dd text as strings, which matches calendar order for
            // four-digit years. With no dated rows MAX yields NULL: the scalar comes back as
            // DBNull, the as-cast gives null, and ParseDate returns null.
            command.CommandText =
                """
                SELECT MAX(fact_date) FROM supply_acceptance_supplies
                WHERE store_id = $store_id AND fact_date IS NOT NULL;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return ParseDate(value as string);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ранее сохранённые склад и количество не затирает пустой ответ
    /// кабинета: SQLite должен оставаться накопителем, а не зеркалом,
    /// которое теряет данные от шумного запроса.
    /// </summary>
    public async Task SaveSuppliesAsync(
        string storeId,
        IReadOnlyCollection<AcceptedSupply> supplies,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        // An empty batch returns before the gate is taken, so it neither creates the schema nor
        // touches stored rows.
        if (supplies.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection =
                await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // All upserts of the batch share one transaction. If any statement or the commit
            // fails, the uncommitted transaction is disposed and the whole batch rolls back.
            await using DbTransaction transaction =
                await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            foreach (AcceptedSupply supply in supplies)
            {
                await using SqliteCommand command = connection.CreateCommand();
                // Microsoft.Data.Sqlite requires each command on a connection with an open
                // transaction to be enlisted in it explicitly. The cast is needed because
                // BeginTransactionAsync returns a DbTransaction.
                command.Transaction = (SqliteTransaction)transaction;
                // On conflict both dates are taken from the new row, even when they are null. An
                // empty warehouse name or a zero quantity keeps the stored value instead. For
                // example, a stored warehouse name and a quantity of 40 stay unchanged when the
                // incoming row has '' and 0, and the quantity becomes 55 when 55 arrives.
                // goods_loaded is not written here, so new rows start at its default 0 and
                // existing rows keep their flag.
                command.CommandText =
                    """
                    INSERT INTO supply_acceptance_supplies (
                        store_id, supply_id, create_date, fact_date,
                        warehouse_name, accepted_quantity)
                    VALUES (
                        $store_id, $supply_id, $create_date, $fact_date,
                        $warehouse_name, $accepted_quantity)
                    ON CONFLICT(store_id, supply_id) DO UPDATE SET
                        create_date = excluded.create_date,
                        fact_date = excluded.fact_date,
                        warehouse_name = CASE
                            WHEN excluded.warehouse_name = '' THEN warehouse_name
                            ELSE excluded.warehouse_name END,
                        accepted_quantity = CASE
                            WHEN excluded.accepted_quantity = 0 THEN accepted_quantity
                            ELSE excluded.accepted_quantity END;
                    """;
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$supply_id", supply.SupplyId);
                // Dates are written as yyyy-MM-dd text or as SQL NULL. ParseDate reads that format
                // back, and the ordering queries rely on it.
                command.Parameters.AddWithValue("$create_date", FormatDate(supply.CreateDate));
                command.Parameters.AddWithValue("$fact_date", FormatDate(supply.FactDate));
                command.Parameters.AddWithValue("$warehouse_name", supply.WarehouseName);
                command.Parameters.AddWithValue("$accepted_quantity", supply.AcceptedQuantity);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Строки товаров выбранной поставки, упорядоченные по артикулу,
    /// размеру и ШК. Строки с неопределённым артикулом (<c>0</c>) не
    /// отбрасываются.
    /// </summary>
    public async Task<IReadOnlyList<AcceptedSupplyGood>> LoadGoodsAsync(
        string storeId,
        long supplyId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection =
                await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT nm_id, barcode, vendor_code, tech_size, accepted_quantity
                FROM supply_acceptance_goods
                WHERE store_id = $store_id AND supply_id = $supply_id
                ORDER BY nm_id, tech_size, barcode;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$supply_id", supplyId);
            var result = new List<AcceptedSupplyGood>();
            await using SqliteDataReader reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // SupplyId comes from the argument rather than from a column, because the query
                // filters on it and does not select it.
                result.Add(new AcceptedSupplyGood
                {
                    SupplyId = supplyId,
                    NmId = reader.GetInt64(0),
                    Barcode = reader.GetString(1),
                    VendorCode = reader.GetString(2),
                    TechSize = reader.GetString(3),
                    AcceptedQuantity = reader.GetInt32(4),
                });
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Число строк товаров (пар поставка–ШК) по каждой поставке, для
    /// которой они уже сохранены. Учитывает и строки с <c>nm_id = 0</c>.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, int>> CountGoodsAsync(
        string storeId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection =
                await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT supply_id, COUNT(*)
                FROM supply_acceptance_goods
                WHERE store_id = $store_id
                GROUP BY supply_id;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            // A supply with no stored goods rows gets no key at all, so callers see a missing
            // entry rather than a zero count.
            var result = new Dictionary<long, int>();
            await using SqliteDataReader reader =
                await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The query groups on supply_id within a single store_id, so it yields one row per
                // supply and each key is assigned once.
                result[reader.GetInt64(0)] = reader.GetInt32(1);
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Заменяет набор строк товаров поставки одной транзакцией: удаляет
    /// прежние строки поставки, записывает новые (повтор ШК перезаписывает
    /// строку) и помечает поставку как загруженную.
    /// </summary>
    public async Task SaveGoodsAsync(
        string storeId,
        long supplyId,
        IReadOnlyCollection<AcceptedSupplyGood> goods,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteConnection connection =
                await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using DbTransaction transaction =
                await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // Deleting first makes the save a full replacement: barcodes missing from the new list
            // disappear, and an empty list clears the supply's goods. The delete, the inserts and
            // the flag update commit together or not at all.
            await using (SqliteCommand cleanup = connection.CreateCommand())
            {
                cleanup.Transaction = (SqliteTransaction)transaction;
                cleanup.CommandText =
                    """
                    DELETE FROM supply_acceptance_goods
                    WHERE store_id = $store_id AND supply_id = $supply_id;
                    """;
                cleanup.Parameters.AddWithValue("$store_id", storeId);
                cleanup.Parameters.AddWithValue("$supply_id", supplyId);
                await cleanup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            foreach (AcceptedSupplyGood good in goods)
            {
                await using SqliteCommand command = connection.CreateCommand();
                command.Transaction = (SqliteTransaction)transaction;
                // The earlier delete removed the supply's stored rows, so ON CONFLICT only comes
                // into play when the input repeats a barcode. In that case the later duplicate's
                // values win.
                command.CommandText =
                    """
                    INSERT INTO supply_acceptance_goods (
                        store_id, supply_id, barcode, nm_id, vendor_code,
                        tech_size, accepted_quantity)
                    VALUES (
                        $store_id, $supply_id, $barcode, $nm_id, $vendor_code,
                        $tech_size, $accepted_quantity)
                    ON CONFLICT(store_id, supply_id, barcode) DO UPDATE SET
                        nm_id = excluded.nm_id,
                        vendor_code = excluded.vendor_code,
                        tech_size = excluded.tech_size,
                        accepted_quantity = excluded.accepted_quantity;
                    """;
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$supply_id", supplyId);
                command.Parameters.AddWithValue("$barcode", good.Barcode);
                command.Parameters.AddWithValue("$nm_id", good.NmId);
                command.Parameters.AddWithValue("$vendor_code", good.VendorCode);
                command.Parameters.AddWithValue("$tech_size", good.TechSize);
                command.Parameters.AddWithValue("$accepted_quantity", good.AcceptedQuantity);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // The flag is set even when the goods list was empty, so LoadPendingContentsAsync
            // stops reporting the supply as needing goods. If no supply row exists for this id,
            // the update changes nothing, but the goods rows are still committed.
            await using (SqliteCommand mark = connection.CreateCommand())
            {
                mark.Transaction = (SqliteTransaction)transaction;
                mark.CommandText =
                    """
                    UPDATE supply_acceptance_supplies SET goods_loaded = 1
                    WHERE store_id = $store_id AND supply_id = $supply_id;
                    """;
                mark.Parameters.AddWithValue("$store_id", storeId);
                mark.Parameters.AddWithValue("$supply_id", supplyId);
                await mark.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Must be called while the caller holds _gate, because the check and the set of _initialized
    /// depend on that exclusion.
    /// </summary>
    private async Task EnsureInitializedCoreAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
        {
            return;
        }
        // In ReadWriteCreate mode SQLite creates a missing database file but not a missing folder,
        // so the parent directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await using SqliteConnection connection =
            await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        // Each statement in the script can be run again without harm, so it works on a new file or
        // an existing one. WAL journal mode is recorded in the database file itself and lets
        // readers go on while a write is in progress.
        command.CommandText =
            """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS supply_acceptance_supplies (
                store_id TEXT NOT NULL,
                supply_id INTEGER NOT NULL,
                create_date TEXT NULL,
                fact_date TEXT NULL,
                warehouse_name TEXT NOT NULL DEFAULT '',
                accepted_quantity INTEGER NOT NULL DEFAULT 0,
                goods_loaded INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (store_id, supply_id)
            );

            CREATE TABLE IF NOT EXISTS supply_acceptance_goods (
                store_id TEXT NOT NULL,
                supply_id INTEGER NOT NULL,
                barcode TEXT NOT NULL,
                nm_id INTEGER NOT NULL DEFAULT 0,
                vendor_code TEXT NOT NULL DEFAULT '',
                tech_size TEXT NOT NULL DEFAULT '',
                accepted_quantity INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (store_id, supply_id, barcode)
            );

            CREATE INDEX IF NOT EXISTS ix_supply_acceptance_goods_supply
            ON supply_acceptance_goods (store_id, supply_id);
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Runs after the CREATE statements because CREATE TABLE IF NOT EXISTS leaves an existing
        // supplies table as it is. An older table without goods_loaded would otherwise never get
        // the column.
        await EnsureGoodsLoadedColumnAsync(connection, cancellationToken).ConfigureAwait(false);
        _initialized = true;
    }

    /// <summary>
    /// Добавляет <c>goods_loaded</c> в таблицу, созданную ранним выпуском
    /// без этой колонки.
    /// </summary>
    private static async Task EnsureGoodsLoadedColumnAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteCommand columns = connection.CreateCommand();
        columns.CommandText =
            "SELECT COUNT(*) FROM pragma_table_info('supply_acceptance_supplies') WHERE name = 'goods_loaded';";
        long present = Convert.ToInt64(
            await columns.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        if (present <= 0)
        {
            await using SqliteCommand alter = connection.CreateCommand();
            alter.CommandText =
                "ALTER TABLE supply_acceptance_supplies ADD COLUMN goods_loaded INTEGER NOT NULL DEFAULT 0;";
            await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens a new connection on each call. The caller owns it and disposes it with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// A missing date becomes DBNull.Value so the parameter binds as SQL NULL.
    /// </summary>
    private static object FormatDate(DateOnly? value) =>
        value is { } date ? date.ToString("yyyy-MM-dd") : DBNull.Value;

    /// <summary>
    /// DateOnly.TryParse returns false for null or unparsable text, so both give null instead of an
    /// exception. This method reads back the yyyy-MM-dd text that FormatDate writes.
    /// </summary>
    private static DateOnly? ParseDate(string? value) =>
        DateOnly.TryParse(value, out DateOnly date) ? date : null;
}
