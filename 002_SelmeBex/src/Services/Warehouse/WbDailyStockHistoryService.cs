using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Warehouse;

/// <summary>
/// Downloads the WB daily stock report for the days after the last covered one (at most the last
/// three months) and stores the days the report covers.
/// </summary>
public sealed class WbDailyStockHistoryService(WbApiClient api, WbDailyStockHistoryStore store)
{
    public const int HistoryDays = 90;

    public async Task RefreshAsync(StoreProfile profile, string token, DateOnly today, CancellationToken cancellationToken)
    {
        var latest = await store.LatestCoveredDateAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        var from = latest is { } covered && covered >= today.AddDays(-HistoryDays) ? covered.AddDays(1) : today.AddDays(-HistoryDays);
        var to = today.AddDays(-1);
        if (from > to) return;
        var report = await api.GetDailyStockHistoryCsvAsync(token, from, to, null, cancellationToken).ConfigureAwait(false);
        var reportTo = report.Dates.Where(date => date >= from && date <= to).DefaultIfEmpty().Max();
        // Nothing is stored when the report covers none of the requested days.
        if (reportTo < from) return;
        var rows = report.Quantities
            .Where(row => row.Date >= from && row.Date <= reportTo)
            .GroupBy(row => (row.Date, row.ProductId))
            .Select(group => new WbDailyStockQuantity(group.Key.Date, group.Key.ProductId, Math.Max(0, group.Sum(row => row.Quantity))))
            .ToArray();
        await store.ReplaceRangeAsync(profile.Id, from, reportTo, rows, cancellationToken).ConfigureAwait(false);
    }
}
