/*
 * Analyzes one ordered search result list by locating a target product, and optionally a
 * competitor, by 1-based position and summarizing prices. Prices that are null or not positive are
 * dropped. The rest are sorted once and shared by the rounded average and the median. The
 * two-argument overload passes competitor id 0, which switches the competitor lookup off.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class WbSearchMonitoringPolicy
{
    public static WbSearchAnalysis Analyze(
        long targetNmId,
        long competitorNmId,
        IReadOnlyList<WbSearchProduct> products)
    {
        // The `is > 0` pattern rejects null, zero and negative prices. The ascending sort is a
        // precondition of Median.
        var prices = products
            .Select(static product => product.Price)
            .Where(static price => price is > 0)
            .Select(static price => price!.Value)
            .OrderBy(static price => price)
            .ToArray();
        // Position is index plus one, and the first match wins if an id repeats. An absent target
        // leaves Position, TargetPrice and the name null.
        var target = products
            .Select(static (product, index) => new { Product = product, Position = index + 1 })
            .FirstOrDefault(item => item.Product.NmId == targetNmId);
        // Any id of zero or below skips the search entirely.
        var competitor = competitorNmId <= 0
            ? null
            : products
                .Select(static (product, index) => new { Product = product, Position = index + 1 })
                .FirstOrDefault(item => item.Product.NmId == competitorNmId);
        // The average and median cover every positive price, not just the target's.
        return new WbSearchAnalysis
        {
            ProductCount = products.Count,
            Position = target?.Position,
            AveragePrice = prices.Length == 0
                ? null
                : decimal.Round(prices.Average(), 2),
            MedianPrice = Median(prices),
            TargetPrice = target?.Product.Price,
            ResolvedProductName = target?.Product.Name,
            CompetitorPosition = competitor?.Position,
            CompetitorPrice = competitor?.Product.Price,
            ResolvedCompetitorProductName = competitor?.Product.Name
        };
    }

    public static WbSearchAnalysis Analyze(
        long targetNmId,
        IReadOnlyList<WbSearchProduct> products)
    {
        return Analyze(targetNmId, 0, products);
    }

    private static decimal? Median(IReadOnlyList<decimal> sortedPrices)
    {
        if (sortedPrices.Count == 0)
        {
            return null;
        }
        // For example, [100, 200, 300] gives middle 1 and returns 200, while [100, 200, 300, 401]
        // gives middle 2 and averages 200 and 300 to 250.
        var middle = sortedPrices.Count / 2;
        return sortedPrices.Count % 2 == 1
            ? sortedPrices[middle]
            : decimal.Round((sortedPrices[middle - 1] + sortedPrices[middle]) / 2m, 2);
    }
}
