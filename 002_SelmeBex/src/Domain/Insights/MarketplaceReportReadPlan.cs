/*
 * Builds a plan saying whether to read the previous window and the summary, and which extra
 * comparison range, if any, needs its own read.
 */
namespace SelmeBex.Domain.Insights;

public sealed record MarketplaceReportReadPlan(
    bool IncludePrevious,
    bool IncludeSummary,
    PeriodComparisonRange? ExtraComparison)
{
    // Если период сравнения совпадает с предыдущим окном, отдельный
    // дополнительный расчёт не нужен.
    public static MarketplaceReportReadPlan Create(
        bool productReportOnly,
        PeriodComparisonRange previous,
        PeriodComparisonRange? comparison)
    {
        // Product-only reports read the previous window only when the comparison equals it; a null
        // comparison gives a null extra.
        var includePrevious = !productReportOnly || comparison == previous;
        var includeSummary = !productReportOnly;
        var extra = comparison != previous ? comparison : null;
        return new MarketplaceReportReadPlan(includePrevious, includeSummary, extra);
    }
}
