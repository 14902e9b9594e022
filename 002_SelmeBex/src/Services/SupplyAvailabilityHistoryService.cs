/*
 * Keeps a per-store JSON history of stock snapshots, at most one per Moscow calendar day, and
 * reports the days on which each product-warehouse key was recorded with zero stock. SaveAsync
 * sums incoming records under an aggregate-warehouse key and carries forward keys from the latest
 * snapshot as zero. It also replaces any snapshot from the same day and drops snapshots older than
 * 180 days. Both public methods first call EnsureSeededAsync, which can fill an absent store file
 * from a legacy file, with rows regrouped by product under the aggregate warehouse.
 */
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services;

public sealed class SupplyAvailabilityHistoryService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly DurableAppDataStore _store;
    private readonly string _filePrefix;
    private readonly string _aggregateWarehouse;
    private readonly string? _legacyFileName;
    private readonly Func<string, bool> _canSeedFromLegacy;

    public SupplyAvailabilityHistoryService(
        string filePrefix,
        string aggregateWarehouse,
        string? legacyFileName = null,
        Func<string, bool>? canSeedFromLegacy = null,
        DurableAppDataStore? store = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePrefix);
        ArgumentException.ThrowIfNullOrWhiteSpace(aggregateWarehouse);
        _store = store ?? DurableAppDataStore.CreateDefault();
        _filePrefix = filePrefix;
        _aggregateWarehouse = aggregateWarehouse;
        _legacyFileName = legacyFileName;
        // The default predicate rejects every store, so seeding happens only when both a predicate
        // and a legacy file name are supplied.
        _canSeedFromLegacy = canSeedFromLegacy ?? (_ => false);
    }

    public string Key(string barcode, int nmId, string? techSize)
        => SupplyPlanningKey.ProductWarehouse(barcode, nmId, techSize, _aggregateWarehouse);

    public async Task SaveAsync(
        string storeId,
        IReadOnlyCollection<SupplyStockRecord> stocks,
        DateTimeOffset capturedAt,
        CancellationToken cancellationToken = default)
    {
        var fileName = FileName(storeId);
        await EnsureSeededAsync(storeId, fileName, cancellationToken);
        // Records sharing a key, compared case-insensitively, are summed with negative quantities
        // counted as zero; quantities 5, -2 and 3 under one key give 8.
        var currentRows = stocks
            .GroupBy(x => Key(x.Barcode, x.NmId, x.TechSize), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Sum(y => Math.Max(0, y.Quantity)), StringComparer.OrdinalIgnoreCase);
        var capturedDate = MoscowDate(capturedAt);
        // The 180-day window is measured from capturedAt, not from the current clock.
        var cutoff = capturedAt.AddDays(-180);
        await _store.UpdateJsonAsync<List<SupplyAvailabilitySnapshot>>(
            fileName,
            () => [],
            existingSnapshots =>
            {
                // Keys in the newest stored snapshot that are missing from this batch are added
                // with quantity 0, so a product that vanished from the feed is recorded as out of
                // stock. TryAdd keeps the fresh value for keys already present.
                foreach (var row in existingSnapshots.OrderByDescending(x => x.CapturedAt).FirstOrDefault()?.Rows ?? [])
                    currentRows.TryAdd(row.ProductWarehouseKey, 0);
                var snapshot = new SupplyAvailabilitySnapshot
                {
                    CapturedAt = capturedAt,
                    Rows = currentRows
                        .Select(x => new SupplyAvailabilitySnapshotRow { ProductWarehouseKey = x.Key, Quantity = x.Value })
                        .ToArray()
                };
                // Every stored snapshot from the same Moscow day as capturedAt is dropped, so
                // saving twice in one day keeps only the later call's snapshot. The list is then
                // sorted oldest first.
                return existingSnapshots
                    .Where(x => x.CapturedAt >= cutoff && MoscowDate(x.CapturedAt) != capturedDate)
                    .Append(snapshot)
                    .OrderBy(x => x.CapturedAt)
                    .ToList();
            },
            JsonOptions,
            cancellationToken);
    }

    /// <summary>
    /// Дни, в проверенных фактах которых товар-склад показан нулевым остатком.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyCollection<DateOnly>>> LoadConfirmedOutOfStockDatesAsync(
        string storeId,
        DateOnly dateFrom,
        DateOnly dateTo,
        CancellationToken cancellationToken = default)
    {
        var fileName = FileName(storeId);
        await EnsureSeededAsync(storeId, fileName, cancellationToken);
        var snapshots = await _store.ReadJsonAsync<List<SupplyAvailabilitySnapshot>>(fileName, () => [], JsonOptions, cancellationToken);
        var result = new Dictionary<string, HashSet<DateOnly>>(StringComparer.OrdinalIgnoreCase);
        foreach (var snapshot in snapshots)
        {
            var day = MoscowDate(snapshot.CapturedAt);
            if (day < dateFrom || day > dateTo)
                continue;
            // A quantity at or below zero counts as out of stock. The HashSet collapses several
            // snapshots from one day into a single date, and keys with no zero rows in the range
            // are left out.
            foreach (var row in snapshot.Rows.Where(row => row.Quantity <= 0))
            {
                if (!result.TryGetValue(row.ProductWarehouseKey, out var days))
                {
                    days = [];
                    result[row.ProductWarehouseKey] = days;
                }
                days.Add(day);
            }
        }
        return result.ToDictionary(x => x.Key, x => (IReadOnlyCollection<DateOnly>)x.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    private async Task EnsureSeededAsync(string storeId, string fileName, CancellationToken cancellationToken)
    {
        if (_legacyFileName is null || !_canSeedFromLegacy(storeId))
            return;
        // Any non-null result, including an empty list, means the store file already exists, so
        // seeding is skipped.
        if (await _store.ReadJsonAsync<List<SupplyAvailabilitySnapshot>?>(
                fileName, () => null, JsonOptions, cancellationToken) is not null)
            return;
        var legacy = await _store.ReadJsonAsync<List<SupplyAvailabilitySnapshot>>(
            _legacyFileName, () => [], JsonOptions, cancellationToken);
        // Legacy rows are regrouped by product. For example, "P|w:A" with 2 and "P|w:B" with 3
        // become one row "P|w:" plus the trimmed, upper-cased aggregate warehouse, with quantity
        // 5.
        var seeded = legacy
            .Select(snapshot => snapshot with
            {
                Rows = snapshot.Rows
                    .GroupBy(row => ProductPart(row.ProductWarehouseKey), StringComparer.OrdinalIgnoreCase)
                    .Select(group => new SupplyAvailabilitySnapshotRow
                    {
                        ProductWarehouseKey = group.Key + "|w:" + _aggregateWarehouse.Trim().ToUpperInvariant(),
                        Quantity = group.Sum(row => Math.Max(0, row.Quantity))
                    })
                    .ToArray()
            })
            .ToList();
        // The seeded list is given only as the initial value, and the update returns the current
        // content unchanged, so existing data is not replaced.
        await _store.UpdateJsonAsync(
            fileName,
            () => seeded,
            current => current,
            JsonOptions,
            cancellationToken);
    }

    private static string ProductPart(string key)
    {
        // If "|w:" is absent, the whole key is treated as the product part.
        var index = key.IndexOf("|w:", StringComparison.Ordinal);
        return index < 0 ? key : key[..index];
    }

    private string FileName(string storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        var safe = new StringBuilder(storeId.Length);
        // Any character other than an ASCII letter, digit, '-' or '_' becomes '_'. For example,
        // "shop 1/a" maps to "<prefix>-shop_1_a.json".
        foreach (var ch in storeId)
            safe.Append(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
        return $"{_filePrefix}-{safe}.json";
    }

    /// <summary>
    /// A fixed UTC+3 offset is used with no daylight-saving adjustment; 22:30 UTC therefore falls
    /// on the next day.
    /// </summary>
    private static DateOnly MoscowDate(DateTimeOffset value)
        => DateOnly.FromDateTime(value.ToOffset(TimeSpan.FromHours(3)).Date);
}
