/*
 * Folds stored advertising history chunks into a marketplace snapshot, one chunk at a time in list
 * order, so a later chunk replaces rows an earlier one wrote for the same campaigns and dates. For
 * Wildberries, each chunk's campaigns are cut out of the snapshot, merged with the chunk by the
 * accumulator and put back beside the untouched campaigns. For Ozon, rows of the chunk's campaigns
 * inside its date window are swapped for the chunk's rows and the coverage records are extended,
 * with the branch chosen by report kind. Min and Max widen the covered date span.
 */
using System.Globalization;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

internal static class AdvertisingHistoryComposer
{
    public static WbApiRefreshSnapshot Wildberries(WbApiRefreshSnapshot source, IReadOnlyList<AdvertisingHistoryChunk> chunks)
    {
        foreach (var chunk in chunks)
        {
            // long.Parse throws on a campaign id that is not a plain integer, which aborts the
            // whole compose; repeated ids collapse in the set.
            var ids = chunk.CampaignIds.Select(long.Parse).ToHashSet();
            // Narrowing to the chunk's campaigns means the merge sees their existing rows and
            // nothing of other campaigns.
            var current = source with
            {
                AdvertisingStatistics = (source.AdvertisingStatistics ?? []).Where(row => ids.Contains(row.AdvertId)).ToArray(),
                AdvertisingExpenses = (source.AdvertisingExpenses ?? []).Where(row => ids.Contains(row.AdvertId)).ToArray(),
                AdvertisingKeywordDailyStatistics = (source.AdvertisingKeywordDailyStatistics ?? []).Where(row => ids.Contains(row.Statistic.CampaignId)).ToArray()
            };
            var chunkSnapshot = new WbApiRefreshSnapshot
            {
                StoreId = source.StoreId,
                AdvertisingFrom = chunk.From,
                AdvertisingTo = chunk.To,
                AdvertisingStatistics = chunk.WbStatistics,
                AdvertisingExpenses = chunk.WbExpenses,
                AdvertisingKeywordDailyStatistics = chunk.HasWbKeywords ? chunk.WbKeywords : null,
                AdvertisingKeywordFrom = chunk.From,
                AdvertisingKeywordTo = chunk.To
            };
            var merged = WbAdvertisingSnapshotAccumulator.Merge(current, chunkSnapshot);
            // Rows of other campaigns pass through unchanged, while the chunk's campaigns get the
            // merged rows. Each merged statistics row takes Platforms from the first pre-merge row
            // of the same advert, or an empty list if there was none. The history span falls back
            // to AdvertisingFrom/To until a history range exists.
            var outsideChunk = source with
            {
                AdvertisingStatistics = (source.AdvertisingStatistics ?? []).Where(row => !ids.Contains(row.AdvertId))
                    .Concat((merged.AdvertisingStatistics ?? []).Select(row => row with
                    {
                        Platforms = (current.AdvertisingStatistics?.FirstOrDefault(old => old.AdvertId == row.AdvertId)?.Platforms) ?? []
                    })).ToArray(),
                AdvertisingExpenses = (source.AdvertisingExpenses ?? []).Where(row => !ids.Contains(row.AdvertId)).Concat(merged.AdvertisingExpenses ?? []).ToArray(),
                AdvertisingKeywordDailyStatistics = (source.AdvertisingKeywordDailyStatistics ?? []).Where(row => !ids.Contains(row.Statistic.CampaignId)).Concat(merged.AdvertisingKeywordDailyStatistics ?? []).ToArray(),
                AdvertisingHistoryFrom = Min(source.AdvertisingHistoryFrom ?? source.AdvertisingFrom, chunk.From),
                AdvertisingHistoryTo = Max(source.AdvertisingHistoryTo ?? source.AdvertisingTo, chunk.To)
            };
            source = outsideChunk;
        }
        return source;
    }

    public static OzonAdvertisingSourceSnapshot Ozon(OzonAdvertisingSourceSnapshot source, IReadOnlyList<AdvertisingHistoryChunk> chunks)
    {
        // Chunks below data version 2 are skipped entirely.
        foreach (var chunk in chunks.Where(row => row.DataVersion >= 2))
        {
            var ids = chunk.CampaignIds.ToHashSet(StringComparer.Ordinal);
            if (chunk.OzonReportKind == OzonAdvertisingReportKind.SearchQueries)
            {
                // Only rows of the chunk's campaigns dated within From..To inclusive are replaced,
                // so the same campaign's days outside the window survive; the snapshot's From/To
                // is not widened for query reports.
                source = source with
                {
                    QueryDays = source.QueryDays
                        .Where(row => !ids.Contains(row.Statistic.CampaignId.ToString(CultureInfo.InvariantCulture)) || row.Date < chunk.From || row.Date > chunk.To)
                        .Concat(chunk.OzonQueries)
                        .ToArray()
                };
                continue;
            }

            if (chunk.OzonReportKind == OzonAdvertisingReportKind.AllSkuOrders)
            {
                // A row of a chunk campaign with a null Date fails the date pattern and is
                // dropped. Order attribution is kept only from chunks of version 3 or higher.
                source = source with
                {
                    From = Min(source.From, chunk.From),
                    To = Max(source.To, chunk.To),
                    AllSkuOrderProducts = source.AllSkuOrderProducts
                        .Where(row => !ids.Contains(row.CampaignId) || (row.Date is { } date && (date < chunk.From || date > chunk.To)))
                        .Concat(chunk.OzonProducts.Select(row => row with
                        {
                            HasOrderAttribution = chunk.DataVersion >= 3 && row.HasOrderAttribution
                        }))
                        .ToArray(),
                    ProductSpendCoverage = OzonAdvertisingHistory.MergeCoverage(source.ProductSpendCoverage,
                        chunk.CampaignIds.Select(id => new AdvertisingHistoryCoverage(id, chunk.From, chunk.To)))
                };
                continue;
            }

            // Campaign-totals reports leave Coverage as it is, and they add TotalsCoverage only
            // for campaigns with at least one day row in the chunk, so a campaign absent from the
            // totals is not marked covered. Every chunk handled here marks the snapshot as version
            // 3.
            source = source with
            {
                From = Min(source.From, chunk.From),
                To = Max(source.To, chunk.To),
                Products = source.Products
                    .Where(row => !ids.Contains(row.CampaignId) || (row.Date is { } date && (date < chunk.From || date > chunk.To)))
                    .Concat(chunk.OzonProducts)
                    .ToArray(),
                CampaignDays = OzonAdvertisingHistory.MergeDays(source.CampaignDays, chunk.OzonCampaignDays,
                    chunk.CampaignIds.Select(id => new AdvertisingHistoryCoverage(id, chunk.From, chunk.To)).ToArray()),
                Coverage = chunk.OzonReportKind == OzonAdvertisingReportKind.CampaignTotals
                    ? source.Coverage
                    : OzonAdvertisingHistory.MergeCoverage(source.Coverage,
                        chunk.CampaignIds.Select(id => new AdvertisingHistoryCoverage(id, chunk.From, chunk.To))),
                TotalsCoverage = OzonAdvertisingHistory.MergeCoverage(source.TotalsCoverage,
                    chunk.CampaignIds.Where(id => chunk.OzonReportKind != OzonAdvertisingReportKind.CampaignTotals
                        || chunk.OzonCampaignDays.Any(day => day.CampaignId == id))
                        .Select(id => new AdvertisingHistoryCoverage(id, chunk.From, chunk.To))),
                DataVersion = 3
            };
        }
        return source;
    }

    /// <summary>
    /// A null bound yields b; otherwise the earlier day wins, so day 5 against day 3 gives day 3.
    /// Max mirrors this with the later day.
    /// </summary>
    private static DateOnly Min(DateOnly? a, DateOnly b) => a is null || a > b ? b : a.Value;
    private static DateOnly Max(DateOnly? a, DateOnly b) => a is null || a < b ? b : a.Value;
}
