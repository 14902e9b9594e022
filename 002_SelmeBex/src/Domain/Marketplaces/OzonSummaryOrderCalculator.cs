/*
 * Rebuilds the Ozon order totals (Orders and OrderAmount) in a raw analytics snapshot for each
 * product and calendar month. For each day it picks one of three sources: daily analytics metrics,
 * the per-day snapshots' order figures, or their finance figures. Apply first clears the order
 * totals of the merged monthly inputs, then walks every day of the range and adds that day's units
 * and revenue to the matching product-month entry. It also reports whether every day had a source.
 * Two shortcuts keep the snapshot's own numbers when there is no daily analytics and the backfill
 * planner finds no gaps.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class OzonSummaryOrderCalculator
{
    public static MarketplaceRawAnalyticsSnapshot Apply(
        MarketplaceRawAnalyticsSnapshot raw,
        IReadOnlyList<MarketplaceDailyMetric> daily,
        IReadOnlyList<MarketplaceDailyCoverage> coverage,
        IReadOnlyList<MarketplaceRawAnalyticsSnapshot> financialDays)
    {
        // Keeps in-range rows flagged as carrying orders, plus unflagged rows (Availability None)
        // that still hold nonzero units or revenue.
        var days = daily.Where(row => row.Date >= raw.From && row.Date <= raw.To &&
                                      (row.Availability.HasFlag(DailyMetricAvailability.Orders) ||
                                       row.Availability == DailyMetricAvailability.None && (row.Units != 0 ||
                                                                                            row.Revenue != decimal.Zero)))
            .ToArray();
        // A date listed here counts as analytics-sourced even with no metric rows, so products
        // without rows on it get zero from analytics.
        var analyticsOrderDays = coverage.Where(day => day.Date >= raw.From && day.Date <= raw.To &&
                                                       day.Availability.HasFlag(DailyMetricAvailability.Orders))
            .Select(day => day.Date).ToHashSet();
        // With no daily analytics at all, existing nonzero orders are kept when the order coverage
        // (or analytics coverage if that is null) has no planner gaps; the day count is clamped to
        // at least 1.
        if (days.Length == 0 && analyticsOrderDays.Count == 0 && raw.OzonInputs.Any(input =>
                input.Orders != 0 || input.OrderAmount != decimal.Zero) &&
            MarketplaceHistoryBackfillPlanner.BuildMissing(raw.From, raw.To,
                    raw.OzonOrderCoverage ?? raw.OzonAnalyticsCoverage,
                    Math.Max(1, raw.To.DayNumber - raw.From.DayNumber + 1), false).Count == 0)
            return raw with { SummaryOrdersComplete = true };
        // ToDictionary throws if two financial days share the same From date.
        var financialByDate = financialDays.ToDictionary(day => day.From);
        var analyticsByDate = days.GroupBy(row => row.Date)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Merges inputs per product and month with Orders and OrderAmount reset to zero, so the
        // loop rebuilds those totals while other fields survive.
        var financialByKey = raw.OzonInputs.GroupBy(Key)
            .ToDictionary(group => group.Key, group => group.Aggregate(OzonProfitabilityInputScaling.Merge)
                with { Orders = 0, OrderAmount = decimal.Zero });
        bool complete = true, usesFinance = false;

        for (DateOnly date = raw.From; date <= raw.To; date = date.AddDays(1))
        {
            var rows = analyticsByDate.GetValueOrDefault(date, Array.Empty<MarketplaceDailyMetric>());
            var financialDay = financialByDate.GetValueOrDefault(date);
            // hasAnalytics means the day snapshot's order coverage, or its analytics coverage when
            // that is null, contains the date; hasFinance means its finance coverage contains the
            // date or any of its inputs has financial data.
            bool hasAnalytics = financialDay is not null &&
                                (financialDay.OzonOrderCoverage ?? financialDay.OzonAnalyticsCoverage)
                                .Any(range => range.From <= date && range.To >= date);
            bool hasFinance = financialDay?.OzonFinanceCoverage.Any(range => range.From <= date && range.To >= date)
                              == true ||
                              financialDay?.OzonInputs.Any(input => input.HasFinancialData) == true;
            bool source = analyticsOrderDays.Contains(date);
            // One day with none of the three sources makes the whole range incomplete.
            complete &= source || hasAnalytics || hasFinance;
            // Candidates include product ids from every month of the merged inputs, compared
            // without case; ids with nothing for the day are skipped below.
            var ids = rows.Select(row => row.ProductId)
                .Concat(financialByKey.Keys.Select(key => key.ProductId)).Concat(financialDay?.OzonInputs
                    .Select(input => input.ProductId) ?? Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (!source && !hasAnalytics && hasFinance)
                usesFinance = true;
            foreach (string id in ids)
            {
                var analytics = rows.Where(row => row.ProductId.Equals(id, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                var financial = financialDay?.OzonInputs.Where(input =>
                        input.ProductId.Equals(id, StringComparison.OrdinalIgnoreCase)).ToArray() ??
                                Array.Empty<OzonProfitabilityInput>();
                int units;
                decimal revenue;
                // Precedence is analytics rows, then the day snapshot's Orders and OrderAmount,
                // then finance Units and OrderRevenue; e.g. 3 analytics units and 5 snapshot
                // orders for one product add 3.
                if (source || analytics.Length > 0)
                {
                    units = analytics.Sum(row => row.Units);
                    revenue = analytics.Sum(row => row.Revenue);
                }
                else if (hasAnalytics)
                {
                    units = financial.Sum(input => input.Orders);
                    revenue = financial.Sum(input => input.OrderAmount);
                }
                else
                {
                    units = financial.Where(input => input.HasFinancialData).Sum(input => input.Units);
                    revenue = financial.Where(input => input.HasFinancialData).Sum(input => input.OrderRevenue);
                }
                if (units == 0 && revenue == decimal.Zero)
                    continue;
                // Any date of a month maps to that month's first day.
                var monthKey = new DateOnly(date.Year, date.Month, 1);
                // Matching ignores case; with no match FirstOrDefault yields a default tuple whose
                // ProductId is null, so a new key is made.
                var key = financialByKey.Keys.FirstOrDefault(existing => existing.PeriodStart == monthKey &&
                    existing.ProductId.Equals(id, StringComparison.OrdinalIgnoreCase));
                if (key.ProductId is null)
                    key = (id, monthKey);
                // A new entry copies store fields from the snapshot, uses the id as article, and
                // takes the name from the first analytics row, else the first financial input,
                // else empty.
                var current = financialByKey.GetValueOrDefault(key) ?? new OzonProfitabilityInput
                {
                    StoreId = raw.StoreId, StoreName = raw.StoreName, ProductId = id, Article = id,
                    ProductName = analytics.FirstOrDefault()?.ProductName ??
                                  financial.FirstOrDefault()?.ProductName ?? "", PeriodStart = monthKey
                };
                financialByKey[key] = current with
                {
                    Orders = current.Orders + units, OrderAmount = current.OrderAmount + revenue
                };
            }
        }

        // When some day lacked a source, no analytics exist and finance coverage has no planner
        // gaps, each input's finance Units and OrderRevenue become its orders instead of the
        // loop's result.
        if (!complete && days.Length == 0 && analyticsOrderDays.Count == 0 && raw.OzonInputs.Any(input =>
                input.HasFinancialData) &&
            MarketplaceHistoryBackfillPlanner.BuildMissing(raw.From, raw.To, raw.OzonFinanceCoverage,
                Math.Max(1, raw.To.DayNumber - raw.From.DayNumber + 1), false).Count == 0)
            return raw with
            {
                OzonInputs = raw.OzonInputs.Select(input => input with
                {
                    Orders = input.HasFinancialData ? input.Units : 0,
                    OrderAmount = input.HasFinancialData ? input.OrderRevenue : decimal.Zero
                }).ToArray(), SummaryOrdersComplete = true, SummaryOrdersUseFinance = true
            };
        // Products that gained no orders stay in the output with zero order totals.
        return raw with
        {
            OzonInputs = financialByKey.Values.ToArray(), SummaryOrdersComplete = complete,
            SummaryOrdersUseFinance = usesFinance
        };
    }

    /// <summary>
    /// Product id compared case-sensitively here, plus the first day of the input's PeriodStart
    /// month.
    /// </summary>
    private static (string ProductId, DateOnly PeriodStart) Key(OzonProfitabilityInput input) =>
        (input.ProductId, new DateOnly(input.PeriodStart.Year, input.PeriodStart.Month, 1));
}
