/*
 * Works out how many sizes of each Ozon model exist and how many have stock, using per-SKU stock
 * counts, and copies that onto product rows. Calculate merges each model's variants by trimmed
 * size label and sums the stock of each variant's distinct SKUs. A model with any unusable variant
 * is skipped, so no partial totals are reported. Results are keyed by model key, ignoring case.
 * Apply matches rows by ProductId against those keys, overwrites their size fields and leaves rows
 * without a match untouched.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Operational
{
    public sealed record OperationalSizeAvailability
    {
        public int Total { get; init; }
        public int InStock { get; init; }
        public IReadOnlyList<OperationalSizeStock> Stocks { get; init; } = Array.Empty<OperationalSizeStock>();
    }

    public static class OperationalOzonSizeStocks
    {
        public static IReadOnlyDictionary<string, OperationalSizeAvailability> Calculate(
            IReadOnlyList<OzonProductModel> models,
            IReadOnlyDictionary<string, int> stocksBySku)
        {
            var result = new Dictionary<string, OperationalSizeAvailability>(StringComparer.OrdinalIgnoreCase);
            foreach (var model in models)
            {
                if (model.Variants.Count == 0)
                    continue;

                var sizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var complete = true;
                foreach (var variant in model.Variants)
                {
                    var size = variant.SizeLabel.Trim();
                    var skus = variant.Skus
                        .Where(sku => !string.IsNullOrWhiteSpace(sku))
                        .Select(sku => sku.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    // A blank or "0" size, a variant with no SKUs, or any SKU missing from the
                    // stock map marks the whole model incomplete.
                    if (size.Length == 0 || size == "0" || skus.Length == 0 || skus.Any(sku => !stocksBySku.ContainsKey(sku)))
                    {
                        complete = false;
                        break;
                    }

                    var quantity = skus.Sum(sku => stocksBySku[sku]);
                    // Variants with the same size label, ignoring case, accumulate: two variants
                    // labelled M with 3 and 4 units give M = 7. The checked addition throws
                    // OverflowException past the int range.
                    sizes[size] = checked(sizes.GetValueOrDefault(size) + quantity);
                }

                if (!complete || sizes.Count == 0)
                    continue;

                // A model with a single variant whose size label equals its offer id gets no
                // entry.
                if (sizes.Count == 1
                    && model.Variants.Count == 1
                    && string.Equals(model.Variants[0].SizeLabel, model.Variants[0].OfferId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // InStock counts only sizes with stock above zero, and Stocks are sorted with
                // NaturalOzonSizeComparer. A later model with the same key replaces an earlier
                // one.
                result[model.ModelKey] = new OperationalSizeAvailability
                {
                    Total = sizes.Count,
                    InStock = sizes.Count(pair => pair.Value > 0),
                    Stocks = sizes
                        .Select(pair => new OperationalSizeStock { TechSize = pair.Key, Quantity = pair.Value })
                        .OrderBy(size => size.TechSize, NaturalOzonSizeComparer.Instance)
                        .ToArray()
                };
            }
            return result;
        }

        public static void Apply(
            IReadOnlyList<OperationalProductRow> rows,
            IReadOnlyList<OzonProductModel> models,
            IReadOnlyDictionary<string, int> stocksBySku)
            => Apply(rows, Calculate(models, stocksBySku));

        public static void Apply(
            IReadOnlyList<OperationalProductRow> rows,
            IReadOnlyDictionary<string, OperationalSizeAvailability> availability)
        {
            foreach (var row in rows)
            {
                if (!availability.TryGetValue(row.ProductId, out var size))
                    continue;
                row.SizesTotal = size.Total;
                row.SizesInStock = size.InStock;
                row.SizeStocks = size.Stocks;
            }
        }
    }
}
