/*
 * Keeps one warehouse book per database under the empty store id and the key "book", so each save
 * replaces the whole previous book.
 */
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Warehouse;

/// <summary>The user's warehouse book, kept whole as one JSON row.</summary>
public sealed class WarehouseBookSqliteStore(string databasePath)
{
    private const string BookKey = "book";
    private readonly WarehouseJsonRowStore _rows = new(databasePath, "warehouse_books");

    /// <summary>
    /// Puts the database file in the root folder of the given data store.
    /// </summary>
    public static WarehouseBookSqliteStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>An empty book when none was saved yet.</summary>
    public async Task<WarehouseBook> LoadAsync(CancellationToken cancellationToken = default) =>
        await _rows.LoadAsync<WarehouseBook>("", BookKey, cancellationToken).ConfigureAwait(false) ?? new WarehouseBook();

    /// <summary>
    /// saved_at is stamped with the current UTC time.
    /// </summary>
    public Task SaveAsync(WarehouseBook book, CancellationToken cancellationToken = default) =>
        _rows.SaveAsync("", BookKey, book, DateTimeOffset.UtcNow, cancellationToken);
}
