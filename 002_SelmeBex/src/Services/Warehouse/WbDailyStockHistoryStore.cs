/*
 * Keeps per-store daily stock quantities in a SQLite file, together with a coverage table that
 * marks which days hold a complete snapshot. Each public method waits on one semaphore, creates or
 * migrates the schema on first use, opens its own connection and releases the semaphore in
 * finally, so calls on one instance run one at a time. ReplaceRangeAsync rewrites a whole date
 * range in one transaction and marks every day in it with scope 'all'. LoadAsync and
 * LatestCoveredDateAsync read only days marked that way. Dates are stored as yyyy-MM-dd text, so
 * text order in BETWEEN and MAX matches calendar order.
 */
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Persistence;
using System.Data;
using System.Globalization;

namespace SelmeBex.Services.Warehouse;

public sealed class WbDailyStockHistoryStore
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only after schema creation and migration both succeed, so a failed attempt is retried on
    /// the next call; it is read and written only while _gate is held.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Single-slot gate shared by every public method, so on one instance initialization, reads and
    /// rewrites never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1,1);

    public WbDailyStockHistoryStore(string databasePath)
    {
        // The path is made absolute against the current directory at construction; ReadWriteCreate
        // creates the file if it is missing.
        _connectionString=new SqliteConnectionStringBuilder{
            DataSource=Path.GetFullPath(databasePath),Mode=SqliteOpenMode.ReadWriteCreate,DefaultTimeout=30}.ToString();
    }

    public static WbDailyStockHistoryStore CreateDefault(DurableAppDataStore dataStore)=>
        new(Path.Combine(dataStore.RootDirectory,"sytabex-analytics.db"));

    public async Task<DateOnly?> LatestCoveredDateAsync(string storeId,CancellationToken cancellationToken=default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection=await OpenAsync(cancellationToken);
            await using var command=connection.CreateCommand();
            // With no matching rows MAX yields NULL, which is not a string, so the method returns
            // null. Coverage rows migrated with the default scope 'wb' are not counted.
            command.CommandText="SELECT MAX(snapshot_date) FROM wb_daily_stock_coverage WHERE store_id=$store AND stock_scope='all'";
            command.Parameters.AddWithValue("$store",storeId);
            return await command.ExecuteScalarAsync(cancellationToken) is string raw
                ?DateOnly.Parse(raw,CultureInfo.InvariantCulture):null;
        }
        finally{_gate.Release();}
    }

    public async Task ReplaceRangeAsync(string storeId,DateOnly from,DateOnly to,
        IReadOnlyCollection<WbDailyStockQuantity> rows,CancellationToken cancellationToken=default)
    {
        // Input is checked before the gate is taken, so bad input writes nothing. For a range
        // 2024-03-01 to 2024-03-03, a row dated 2024-03-04 or one with quantity -1 throws.
        if(from>to)throw new ArgumentException("Начало периода позже конца.");
        if(rows.Any(row=>row.Date<from||row.Date>to||row.Quantity<0))
            throw new ArgumentException("Строки остатков вне периода или с отрицательным количеством.");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection=await OpenAsync(cancellationToken);
            await using var transaction=await connection.BeginTransactionAsync(cancellationToken);
            // Both tables are cleared over the inclusive range, so a day with no input rows ends
            // up covered but with no quantity rows.
            foreach(var table in new[]{"wb_daily_stock_quantities","wb_daily_stock_coverage"})
            {
                await using var delete=connection.CreateCommand();
                delete.Transaction=(SqliteTransaction)transaction;
                delete.CommandText=$"DELETE FROM {table} WHERE store_id=$store AND snapshot_date BETWEEN $from AND $to";
                delete.Parameters.AddWithValue("$store",storeId);
                delete.Parameters.AddWithValue("$from",Format(from));
                delete.Parameters.AddWithValue("$to",Format(to));
                await delete.ExecuteNonQueryAsync(cancellationToken);
            }
            // Plain INSERT: two rows with the same date and product break the primary key, and the
            // exception leaves the transaction uncommitted, so the deletes above are undone as
            // well.
            foreach(var row in rows)
            {
                await using var upsert=connection.CreateCommand();
                upsert.Transaction=(SqliteTransaction)transaction;
                upsert.CommandText="""
INSERT INTO wb_daily_stock_quantities(store_id,snapshot_date,product_id,quantity)
VALUES($store,$date,$product,$quantity)
""";
                upsert.Parameters.AddWithValue("$store",storeId);
                upsert.Parameters.AddWithValue("$date",Format(row.Date));
                upsert.Parameters.AddWithValue("$product",row.ProductId);
                upsert.Parameters.AddWithValue("$quantity",row.Quantity);
                await upsert.ExecuteNonQueryAsync(cancellationToken);
            }
            // Inclusive loop: 2024-03-01 to 2024-03-03 writes three coverage rows, and from equal
            // to to writes one.
            for(var date=from;date<=to;date=date.AddDays(1))
            {
                await using var coverage=connection.CreateCommand();
                coverage.Transaction=(SqliteTransaction)transaction;
                coverage.CommandText="INSERT INTO wb_daily_stock_coverage(store_id,snapshot_date,stock_scope) VALUES($store,$date,'all')";
                coverage.Parameters.AddWithValue("$store",storeId);
                coverage.Parameters.AddWithValue("$date",Format(date));
                await coverage.ExecuteNonQueryAsync(cancellationToken);
            }
            // Nothing becomes visible until this commit; a failure or cancellation before it
            // leaves the earlier data in place.
            await transaction.CommitAsync(cancellationToken);
        }
        finally{_gate.Release();}
    }

    public async Task<WbDailyStockHistory> LoadAsync(string storeId,DateOnly from,DateOnly to,
        CancellationToken cancellationToken=default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedAsync(cancellationToken);
            await using var connection=await OpenAsync(cancellationToken);
            // Covered days in the range, kept separately so that a covered day with no quantity
            // rows can still be told apart from an uncovered day.
            var dates=new HashSet<DateOnly>();
            await using(var coverage=connection.CreateCommand())
            {
                coverage.CommandText="SELECT snapshot_date FROM wb_daily_stock_coverage WHERE store_id=$store AND snapshot_date BETWEEN $from AND $to AND stock_scope='all'";
                AddRangeParameters(coverage,storeId,from,to);
                await using var reader=await coverage.ExecuteReaderAsync(cancellationToken);
                while(await reader.ReadAsync(cancellationToken))
                    dates.Add(DateOnly.Parse(reader.GetString(0),CultureInfo.InvariantCulture));
            }
            // Keyed by (date, product id); the join with coverage drops quantities for days that
            // lack an 'all' coverage row.
            var quantities=new Dictionary<(DateOnly,string),int>();
            await using(var coverage=connection.CreateCommand())
            {
                coverage.CommandText="""
SELECT q.snapshot_date,q.product_id,q.quantity
FROM wb_daily_stock_quantities q
JOIN wb_daily_stock_coverage c ON c.store_id=q.store_id
    AND c.snapshot_date=q.snapshot_date AND c.stock_scope='all'
WHERE q.store_id=$store AND q.snapshot_date BETWEEN $from AND $to
""";
                AddRangeParameters(coverage,storeId,from,to);
                await using var reader=await coverage.ExecuteReaderAsync(cancellationToken);
                while(await reader.ReadAsync(cancellationToken))
                    quantities[(DateOnly.Parse(reader.GetString(0),CultureInfo.InvariantCulture),reader.GetString(1))]=reader.GetInt32(2);
            }
            return new WbDailyStockHistory(dates,quantities);
        }
        finally{_gate.Release();}
    }

    /// <summary>
    /// Callers must already hold _gate; it opens its own connection, separate from the caller's.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if(_initialized)return;
        await using var connection=await OpenAsync(cancellationToken);
        await using(var command=connection.CreateCommand())
        {
            command.CommandText="""
CREATE TABLE IF NOT EXISTS wb_daily_stock_coverage (
    store_id TEXT NOT NULL, snapshot_date TEXT NOT NULL,
    stock_scope TEXT NOT NULL DEFAULT 'wb',
    PRIMARY KEY(store_id,snapshot_date));
CREATE TABLE IF NOT EXISTS wb_daily_stock_quantities (
    store_id TEXT NOT NULL, snapshot_date TEXT NOT NULL,
    product_id TEXT NOT NULL, quantity INTEGER NOT NULL,
    PRIMARY KEY(store_id,snapshot_date,product_id));
""";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        bool hasScope=false;
        await using(var columns=connection.CreateCommand())
        {
            columns.CommandText="PRAGMA table_info(wb_daily_stock_coverage)";
            await using var reader=await columns.ExecuteReaderAsync(cancellationToken);
            while(await reader.ReadAsync(cancellationToken))
                hasScope|=reader.GetString(1)=="stock_scope";
        }
        if(!hasScope)
        {
            await using var alter=connection.CreateCommand();
            // Existing rows get 'wb', so they stay out of every read that filters on 'all' until a
            // rewrite of their range replaces them.
            alter.CommandText="ALTER TABLE wb_daily_stock_coverage ADD COLUMN stock_scope TEXT NOT NULL DEFAULT 'wb'";
            await alter.ExecuteNonQueryAsync(cancellationToken);
        }
        _initialized=true;
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection=new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static void AddRangeParameters(SqliteCommand command,string storeId,DateOnly from,DateOnly to)
    {
        command.Parameters.AddWithValue("$store",storeId);
        command.Parameters.AddWithValue("$from",Format(from));
        command.Parameters.AddWithValue("$to",Format(to));
    }
    /// <summary>
    /// Fixed-width, invariant-culture format; stored text and query parameters both come from here,
    /// so comparisons line up.
    /// </summary>
    private static string Format(DateOnly date)=>date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
}
