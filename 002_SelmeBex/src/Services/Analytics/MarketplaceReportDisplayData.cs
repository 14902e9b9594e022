/*
 * Produces lighter copies of report data for display. Both overloads use record `with` copies that
 * null or empty the detail fields and collections, so the objects passed in keep their contents.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

public static class MarketplaceReportDisplayData
{
    public static WbProductReportPeriod Compact(WbProductReportPeriod period) => period with
    {
        FinancialSnapshot = null,
        StorageContext = null,
        FinancialHistory = null,
        AllocationHistories = [],
        AllocationBasis = []
    };

    public static MarketplaceSummaryReportData Compact(MarketplaceSummaryReportData data) => data with
    {
        OzonContext = null,
        Periods = data.Periods
            .Select(period => period with { Snapshots = [], WbReports = [] })
            .ToArray()
    };
}
