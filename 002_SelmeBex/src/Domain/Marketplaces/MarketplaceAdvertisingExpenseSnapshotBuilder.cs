/*
 * Splits each advertising campaign's expenses over the days of a date range, and over products
 * where per-product daily statistics exist. Build groups statistics and expenses by campaign id
 * and asks BuildAllocationBasis for weighted date/product rows. It then shares the regular and
 * bonus totals across those rows in proportion to spend. Campaigns without rows fall back to one
 * snapshot dated by ResolveFallbackDate. No state is kept between calls.
 */
using System.Globalization;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceAdvertisingExpenseSnapshotBuilder
{
    public static IReadOnlyList<MarketplaceAdvertisingExpenseSnapshot> Build(
        IReadOnlyCollection<PromotionCampaignStatistics> statistics,
        IReadOnlyCollection<PromotionExpense> expenses,
        DateOnly from,
        DateOnly to)
    {
        // Equal dates are allowed and mean a one-day range.
        if (from > to)
        {
            throw new ArgumentOutOfRangeException(nameof(from));
        }

        // Rows with a non-positive advert id are dropped. Expenses also lose zero or negative
        // amounts, so those never reduce a campaign's total.
        var statisticsByCampaign = statistics
            .Where(item => item.AdvertId > 0)
            .GroupBy(item => item.AdvertId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var expensesByCampaign = expenses
            .Where(item => item.AdvertId > 0 && item.Amount > 0m)
            .GroupBy(item => item.AdvertId)
            .ToDictionary(group => group.Key, group => group.ToArray());

        // A campaign present in only one source is still processed; sorting makes the build order
        // deterministic.
        var campaignIds = statisticsByCampaign.Keys
            .Concat(expensesByCampaign.Keys)
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
        var result = new List<MarketplaceAdvertisingExpenseSnapshot>();

        foreach (var campaignId in campaignIds)
        {
            var campaignStatistics = statisticsByCampaign.GetValueOrDefault(campaignId) ?? [];
            var campaignExpenses = expensesByCampaign.GetValueOrDefault(campaignId) ?? [];
            var basis = BuildAllocationBasis(campaignStatistics, from, to);
            var explicitAmount = campaignExpenses
                .Where(expense => !IsBonus(expense.PaymentType))
                .Sum(expense => expense.Amount);
            var explicitBonus = campaignExpenses
                .Where(expense => IsBonus(expense.PaymentType))
                .Sum(expense => expense.Amount);

            // With no recorded expense, the statistics spend sum becomes the regular amount and
            // the bonus stays zero.
            if (explicitAmount + explicitBonus == 0m)
            {
                explicitAmount = basis.Sum(item => item.Weight);
            }

            // Without basis rows, a positive total yields a single snapshot with no product id; a
            // zero total yields nothing.
            if (basis.Count == 0)
            {
                if (explicitAmount + explicitBonus > 0m)
                {
                    result.Add(new MarketplaceAdvertisingExpenseSnapshot
                    {
                        Date = ResolveFallbackDate(campaignExpenses, from, to),
                        CampaignId = campaignId,
                        Amount = explicitAmount,
                        BonusAmount = explicitBonus
                    });
                }

                continue;
            }

            var basisWeight = basis.Sum(item => item.Weight);
            // Weights are clamped at zero, so all-zero spend switches to an equal split: three
            // days sharing 90 give 30 each.
            if (basisWeight <= 0m)
            {
                basisWeight = basis.Count;
                basis = basis.Select(item => item with { Weight = 1m }).ToArray();
            }

            decimal allocatedAmount = 0m;
            decimal allocatedBonus = 0m;

            for (var index = 0; index < basis.Count; index++)
            {
                var item = basis[index];
                var isLast = index == basis.Count - 1;
                // The last row takes the remainder so the rows sum exactly to the total despite
                // decimal division. For weights 1 and 2 with amount 10, the rows are 10*1/3 =
                // 3.333… and 10 − 3.333… = 6.666….
                var amount = isLast ? explicitAmount - allocatedAmount : explicitAmount * item.Weight / basisWeight;
                var bonus = isLast ? explicitBonus - allocatedBonus : explicitBonus * item.Weight / basisWeight;
                allocatedAmount += amount;
                allocatedBonus += bonus;

                result.Add(new MarketplaceAdvertisingExpenseSnapshot
                {
                    Date = item.Date,
                    CampaignId = campaignId,
                    ProductId = item.ProductId,
                    Amount = amount,
                    BonusAmount = bonus
                });
            }
        }

        // Rows whose TotalAmount is zero are discarded. The rest are ordered by date, campaign and
        // product id, using ordinal comparison.
        return result
            .Where(item => item.TotalAmount != 0m)
            .OrderBy(item => item.Date)
            .ThenBy(item => item.CampaignId)
            .ThenBy(item => item.ProductId, StringComparer.Ordinal)
            .ToArray();
    }

    private static IReadOnlyList<AllocationBasis> BuildAllocationBasis(
        IReadOnlyCollection<PromotionCampaignStatistics> statistics,
        DateOnly from,
        DateOnly to)
    {
        // Per-product daily rows take priority. Duplicates of the same date and product are merged
        // by summing spend, with negatives counted as zero.
        var productRows = statistics
            .SelectMany(item => item.DailyProducts ?? [])
            .Where(item => item.Date >= from && item.Date <= to && item.NmId > 0)
            .GroupBy(item => (item.Date, item.NmId))
            .Select(group => new AllocationBasis
            {
                Date = group.Key.Date,
                ProductId = group.Key.NmId.ToString(CultureInfo.InvariantCulture),
                Weight = group.Sum(item => Math.Max(0m, item.Spend))
            })
            .OrderBy(item => item.Date)
            .ThenBy(item => item.ProductId, StringComparer.Ordinal)
            .ToArray();

        if (productRows.Length > 0)
        {
            return productRows;
        }

        // Used only when no product row falls in range: daily totals with an empty ProductId.
        return statistics
            .SelectMany(item => item.Days ?? [])
            .Where(item => item.Date >= from && item.Date <= to)
            .GroupBy(item => item.Date)
            .Select(group => new AllocationBasis
            {
                Date = group.Key,
                Weight = group.Sum(item => Math.Max(0m, item.Spend))
            })
            .OrderBy(item => item.Date)
            .ToArray();
    }

    /// <summary>
    /// A payment type is bonus when it contains the substring "бонус", ignoring case under the
    /// current culture.
    /// </summary>
    private static bool IsBonus(string? paymentType)
        => !string.IsNullOrWhiteSpace(paymentType) &&
           paymentType.Contains("бонус", StringComparison.CurrentCultureIgnoreCase);

    private static DateOnly ResolveFallbackDate(
        IReadOnlyCollection<PromotionExpense> expenses,
        DateOnly from,
        DateOnly to)
    {
        // Max over nullable dates skips nulls and yields null when nothing is in range, so the
        // result then defaults to the range end.
        return expenses
            .Select(expense => expense.Date)
            .Where(date => date is not null && date >= from && date <= to)
            .Max() ?? to;
    }

    /// <summary>
    /// Kept as a record so the equal-split step can copy rows with "with".
    /// </summary>
    private sealed record AllocationBasis
    {
        public DateOnly Date { get; init; }
        public string ProductId { get; init; } = "";
        public decimal Weight { get; init; }
    }
}
