/*
 * Saves a store's warehouse office metric snapshot for one day into the shared analytics database
 * file, keyed by the store id and the day written as year-month-day.
 */
using System.Globalization;
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Warehouse;

/// <summary>WB order and buyout metrics per warehouse office, one snapshot per store and day.</summary>
public sealed class WarehouseOfficeMetricsStore(string databasePath)
{
    private readonly WarehouseJsonRowStore _rows = new(databasePath, "warehouse_office_metric_snapshots");

    public static WarehouseOfficeMetricsStore CreateDefault(DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory, "sytabex-analytics.db"));

    /// <summary>
    /// The invariant culture keeps the day key identical under any user culture, so every save for
    /// one store and day uses the same key.
    /// </summary>
    public Task SaveSnapshotAsync(string storeId, DateOnly date, IReadOnlyList<WarehouseOfficeMetricSnapshot> metrics,
        DateTimeOffset savedAt, CancellationToken cancellationToken = default) =>
        _rows.SaveAsync(storeId, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), metrics, savedAt, cancellationToken);
}
