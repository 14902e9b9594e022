/*
 * Decimal formulas for product-analytics workbook columns: deductions, buyouts, ROI, averages,
 * tax, buyout rate, per-unit profit and ABC classes. Each division returns 0 instead of throwing
 * when its denominator is zero. ClassifyAbc merges keys case-insensitively, ranks positive totals
 * and labels them by cumulative share.
 */
namespace SelmeBex.Domain.Insights;

public sealed record ProductAnalyticsAbcMetric(string Key, decimal Value);

public static class ProductAnalyticsWorkbookPolicy
{
    public static decimal MarketplaceDeductions(decimal revenue, decimal paymentToAccount)
    {
        return revenue - paymentToAccount;
    }

    public static decimal DisplayedBuyouts(bool hasFinancialData, decimal netSalesUnits,
        decimal returnedUnits, decimal operationalBuyouts)
    {
        // With financial data, buyouts are net sales plus returns (8 + 2 = 10); otherwise the
        // operational count is used.
        return hasFinancialData ? netSalesUnits + returnedUnits : operationalBuyouts;
    }

    public static decimal Roi(decimal profit, decimal costOfGoods, decimal externalCosts,
        decimal selfBuyoutExpenses = 0)
    {
        // Self-buyout expenses reduce the cost base: profit 50 over 100 + 30 − 30 gives 0.5.
        var cost = costOfGoods + externalCosts - selfBuyoutExpenses;
        return cost == 0 ? 0 : profit / cost;
    }

    public static decimal AverageSalePrice(decimal revenue, decimal netSalesUnits)
    {
        return netSalesUnits == 0 ? 0 : revenue / netSalesUnits;
    }

    public static decimal UnitCost(decimal costOfGoods, decimal netSalesUnits, decimal compensationUnits)
    {
        var units = netSalesUnits + compensationUnits;
        return units == 0 ? 0 : costOfGoods / units;
    }

    public static decimal Tax(decimal vat, decimal usn)
    {
        // A negative combined tax is clamped to zero: VAT −5 plus USN 3 gives 0.
        return Math.Max(0m, vat + usn);
    }

    public static decimal BuyoutRate(decimal netSalesUnits, decimal buyoutUnits,
        decimal cancellationUnits)
    {
        var total = buyoutUnits + cancellationUnits;
        return total == 0 ? 0 : netSalesUnits / total;
    }

    public static decimal ProfitPerUnit(decimal profit, decimal netSalesUnits, decimal compensationUnits)
    {
        var units = netSalesUnits + compensationUnits;
        return units == 0 ? 0 : profit / units;
    }

    /// <summary>ABC-классы по накопленной доле значения; равные значения получают одну метку.</summary>
    public static IReadOnlyDictionary<string, string> ClassifyAbc(
        IReadOnlyCollection<ProductAnalyticsAbcMetric> metrics, string nonPositiveLabel)
    {
        // Keys that differ only by case are merged and their values summed.
        var aggregated = metrics
            .GroupBy(metric => metric.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ProductAnalyticsAbcMetric(group.Key, group.Sum(metric => metric.Value)))
            .ToArray();
        // Every key starts with nonPositiveLabel; only keys with positive totals are relabelled
        // below.
        var classes = aggregated.ToDictionary(row => row.Key, _ => nonPositiveLabel,
            StringComparer.OrdinalIgnoreCase);
        var ranked = aggregated.Where(row => row.Value > 0)
            .OrderByDescending(row => row.Value).ToArray();
        var total = ranked.Sum(row => row.Value);
        // If no value is positive, every key keeps nonPositiveLabel.
        if (total == 0) return classes;

        decimal running = 0;
        for (var start = 0; start < ranked.Length;)
        {
            var end = start + 1;
            while (end < ranked.Length && ranked[end].Value == ranked[start].Value) end++;
            running += ranked[start].Value * (end - start);
            var share = running / total;
            // With values 50, 30, 30 and 10 (total 120), 50 gives a share of 0.417 (A), both 30s
            // give 110/120 = 0.917 (B), and 10 gives 1.0 (C).
            var label = share <= 0.80m ? "A" : share <= 0.95m ? "B" : "C";
            for (var index = start; index < end; index++) classes[ranked[index].Key] = label;
            start = end;
        }
        return classes;
    }
}
