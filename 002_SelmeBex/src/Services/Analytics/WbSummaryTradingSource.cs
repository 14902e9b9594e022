/*
 * Builds the WB trading facts of a summary period from two inputs that are read once: the store's
 * financial history from the analytics store, and the latest WB refresh snapshot when a snapshot
 * service is given. Apply then puts both into the period's raw snapshot.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Operational;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Adds the WB daily trading facts (stored warehouse orders and sales plus the latest statistics
/// refresh) and the store's finance history to a summary period.
/// </summary>
internal static class WbSummaryTradingSource
{
    public static async Task<WbSummaryTradingContext> ReadContextAsync(
        MarketplaceAnalyticsStore analytics,
        OperationalSnapshotService? snapshots,
        StoreProfile store,
        CancellationToken cancellationToken)
    {
        var history = await analytics.ReadWbFinancialHistoryAsync(store, cancellationToken).ConfigureAwait(false);
        var source = snapshots is null
            ? null
            : await snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, cancellationToken).ConfigureAwait(false);
        return new WbSummaryTradingContext(history, source!);
    }

    public static MarketplaceAnalyticsPeriod Apply(MarketplaceAnalyticsPeriod period, WbSummaryTradingContext context)
    {
        // A period without a raw snapshot gets an empty one carrying its store and dates, so the
        // facts can still be attached.
        var raw = period.RawSnapshot ?? new MarketplaceRawAnalyticsSnapshot
        {
            StoreId = period.StoreId, StoreName = period.StoreName, Marketplace = period.Marketplace,
            From = period.From, To = period.To
        };
        raw = WbFinancialHistory.Select(context.History, raw);
        var trading = OperationalTradingSourceBuilder.Wildberries(raw, context.Source, period.CompletedAt, period.From, period.To);
        // The period is returned as a copy with the trading days and sales set; the period that
        // was passed in is left as it was.
        return period with { RawSnapshot = raw with { WbSummaryTradingDays = trading.Facts, WbSummarySales = trading.Sales } };
    }
}
