using System.Globalization;
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Warehouse;

/// <summary>Daily stock of every warehouse and product of a store; a later snapshot of the same day replaces it.</summary>
public sealed class WarehouseStockHistoryStore(string databasePath)
{
    private readonly WarehouseJsonRowStore _rows = new(databasePath, "warehouse_stock_daily_snapshots");

    public static WarehouseStockHistoryStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    public Task AppendDailySnapshotAsync(string storeId, DateOnly date, IReadOnlyList<WarehouseStockDailySnapshot> rows,
        CancellationToken cancellationToken = default) =>
        _rows.SaveAsync(storeId, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), rows, DateTimeOffset.UtcNow, cancellationToken);
}
