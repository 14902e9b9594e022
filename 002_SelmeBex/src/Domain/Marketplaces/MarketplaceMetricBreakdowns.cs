/*
 * Merges marketplace breakdown items into one entry per kind and name, summing amounts and
 * operation counts. Names are trimmed, and blank or null names fall under one fixed fallback
 * label. Names match regardless of case under the current culture. Zero amounts are dropped both
 * before and after grouping. The result is sorted by largest absolute amount, then by name.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceMetricBreakdowns
{
    public static IReadOnlyList<MarketplaceMetricBreakdownItem> Merge(IEnumerable<MarketplaceMetricBreakdownItem> items)
    {
        return items
            .Where(item => item.Amount != 0)
            .GroupBy(item => (item.Kind, Name: NormalizeName(item.Name)), new BreakdownKeyComparer())
            .Select(group => new MarketplaceMetricBreakdownItem
            {
                Kind = group.Key.Kind,
                Name = group.Key.Name,
                Amount = group.Sum(item => item.Amount),
                Operations = group.Sum(item => Math.Max(1, item.Operations))
            })
            .Where(item => item.Amount != 0)
            .OrderByDescending(item => Math.Abs(item.Amount))
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static string NormalizeName(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Другие операции" : value.Trim();
    }

    private sealed class BreakdownKeyComparer : IEqualityComparer<(MarketplaceMetricBreakdownKind Kind, string Name)>
    {
        public bool Equals((MarketplaceMetricBreakdownKind Kind, string Name) x, (MarketplaceMetricBreakdownKind Kind, string Name) y)
        {
            return x.Kind == y.Kind && string.Equals(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase);
        }

        public int GetHashCode((MarketplaceMetricBreakdownKind Kind, string Name) value)
        {
            // The hash uses the same culture-aware, case-insensitive comparer as Equals, so names
            // that compare equal always hash alike; change both together.
            return HashCode.Combine(value.Kind, StringComparer.CurrentCultureIgnoreCase.GetHashCode(value.Name));
        }
    }
}
