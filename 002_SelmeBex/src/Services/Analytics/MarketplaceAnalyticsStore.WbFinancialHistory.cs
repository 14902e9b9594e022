/*
 * Loads every stored Wildberries raw snapshot for one store and merges their finance rows and
 * currency rates into a single history snapshot spanning the earliest start to the latest end
 * date. The snapshot query is ordered so that de-duplication keeps the copy from the most recently
 * completed period. WbFinancialHistory then combines such a history with a selected snapshot,
 * keeping rows whose resolved date falls in the selected range.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Analytics;

public sealed partial class MarketplaceAnalyticsStore
{
    public async Task<MarketplaceRawAnalyticsSnapshot> ReadWbFinancialHistoryAsync(
        StoreProfile store,
        CancellationToken cancellationToken)
    {
        if (store.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new ArgumentException("Требуется магазин WB.", nameof(store));
        }
        // The gate is awaited only while the store is not yet initialized, so after initialization
        // concurrent readers run without serializing; the finally block releases only what was
        // taken here.
        var gateTaken = !_initialized;
        if (gateTaken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await EnsureInitializedCoreAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Payload keys are read in PascalCase or camelCase, falling back to an empty JSON
            // array. Under DESC, SQLite sorts NULL completion times (snapshots with no matching
            // period) after completed ones.
            command.CommandText = """
                SELECT raw.date_from, raw.date_to,
                  COALESCE(json_extract(raw.payload_json, '$.WbFinanceRows'),
                           json_extract(raw.payload_json, '$.wbFinanceRows'), '[]'),
                  COALESCE(json_extract(raw.payload_json, '$.CurrencyRates'),
                           json_extract(raw.payload_json, '$.currencyRates'), '[]')
                FROM marketplace_raw_snapshots raw
                LEFT JOIN analytics_periods periods
                  ON raw.store_id = periods.store_id
                 AND raw.date_from = periods.date_from AND raw.date_to = periods.date_to
                WHERE raw.store_id = $store
                ORDER BY periods.completed_at DESC, periods.requested_at DESC,
                         raw.date_to DESC, raw.date_from DESC;
                """;
            command.Parameters.AddWithValue("$store", store.Id);
            var rows = new List<RealizationRecord>();
            var rates = new List<MarketplaceCurrencyRateSnapshot>();
            // Sentinels: after any row, min holds the earliest period start and max the latest
            // period end.
            var min = DateOnly.MaxValue;
            var max = DateOnly.MinValue;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var start = DateOnly.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
                var end = DateOnly.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
                min = start < min ? start : min;
                max = end > max ? end : max;
                // The JSON text is deserialized from its UTF-8 bytes. A row with blank DateFrom
                // takes ReportDate, or else the period start, for example 2024-03-04 written as
                // "2024-03-04".
                rows.AddRange((JsonSerializer.Deserialize<RealizationRecord[]>(reader.GetFieldValue<byte[]>(2), JsonOptions)
                    ?? [])
                    .Select(row => string.IsNullOrWhiteSpace(row.DateFrom)
                        ? row with
                        {
                            DateFrom = string.IsNullOrWhiteSpace(row.ReportDate)
                                ? start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                : row.ReportDate
                        }
                        : row));
                rates.AddRange(JsonSerializer.Deserialize<MarketplaceCurrencyRateSnapshot[]>(
                    reader.GetFieldValue<byte[]>(3), JsonOptions) ?? []);
            }
            // With no snapshots both bounds end as default. DistinctBy keeps the first occurrence,
            // so rows and rates from earlier-ordered snapshots win over duplicates.
            return new MarketplaceRawAnalyticsSnapshot
            {
                StoreId = store.Id,
                StoreName = store.Name,
                Marketplace = store.Marketplace,
                From = min == DateOnly.MaxValue ? default : min,
                To = max,
                WbFinanceRows = rows.DistinctBy(WbFinancialHistory.RowKey).ToArray(),
                CurrencyRates = rates
                    .DistinctBy(rate => (rate.CurrencyCode, Date: rate.Date))
                    .ToArray()
            };
        }
        finally
        {
            if (gateTaken)
            {
                _gate.Release();
            }
        }
    }
}

internal static class WbFinancialHistory
{
    /// <summary>
    /// A positive RrdId identifies a row; otherwise the whole record is the key, so such rows merge
    /// only when all their values are equal.
    /// </summary>
    public static object RowKey(RealizationRecord row) =>
        row.RrdId > 0 ? row.RrdId : row;

    public static MarketplaceRawAnalyticsSnapshot Select(
        MarketplaceRawAnalyticsSnapshot history,
        MarketplaceRawAnalyticsSnapshot selected,
        bool byReportWeek = false)
    {
        // History rows come first, so on a shared key the history copy replaces the selected one;
        // rates are merged the same way.
        return selected with
        {
            WbFinanceRows = history.WbFinanceRows.Concat(selected.WbFinanceRows)
                .DistinctBy(RowKey)
                .Where(row =>
                {
                    // Both bounds are inclusive; history.To is passed to the date helpers.
                    var date = byReportWeek
                        ? WbWorkbookDate.Week(row, history.To)
                        : WbWorkbookDate.Resolve(row, history.To);
                    return date >= selected.From && date <= selected.To;
                })
                .ToArray(),
            CurrencyRates = history.CurrencyRates.Concat(selected.CurrencyRates)
                .DistinctBy(rate => (rate.CurrencyCode, Date: rate.Date))
                .ToArray()
        };
    }
}
