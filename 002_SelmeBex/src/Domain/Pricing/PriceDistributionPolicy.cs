using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Pricing;

public static class PriceDistributionPolicy
{
    public static readonly IReadOnlyList<int> SliceSizes = [10, 20, 30, 50, 100];

    /// <summary>Списываемая доля выборки (10% с каждой стороны).</summary>
    public const decimal TrimShare = 0.10m;

    /// <summary>Минимальный размер выборки, с которого имеет смысл убирать выбросы через обрезку хвостов.</summary>
    public const int MinimumTrimSampleSize = 10;

    /// <summary>
    /// An empty result yields a snapshot with default values and no slices. Unpriced products count
    /// in ProductCount but not in PricedProductCount.
    /// </summary>
    public static PriceDistributionSnapshot Analyze(IReadOnlyList<WbSearchProduct> products, long ownProductId)
    {
        if (products.Count == 0)
        {
            return new PriceDistributionSnapshot();
        }

        return new PriceDistributionSnapshot
        {
            Slices = BuildSlices(products, ownProductId),
            ProductCount = products.Count,
            PricedProductCount = products.Count(product => product.Price is { } price && price > 0)
        };
    }

    private static IReadOnlyList<PriceSliceStat> BuildSlices(IReadOnlyList<WbSearchProduct> products, long ownProductId)
    {
        var result = new List<PriceSliceStat>();
        var lastSampleSize = 0;
        foreach (var size in SliceSizes)
        {
            // Выборка не может быть больше того, что выдал поиск.
            var sampleSize = Math.Min(size, products.Count);
            // With fewer results than a slice size, later sizes collapse to the same sample and
            // are skipped. For example, 25 results give samples of 10, 20 and 25, and the
            // 25-sample is stored under Size 30.
            if (sampleSize == 0 || sampleSize == lastSampleSize)
            {
                continue;
            }

            lastSampleSize = sampleSize;
            // Positions are numbered before unpriced products are dropped, so weights keep each
            // product's real place in the search.
            var priced = products.Take(sampleSize)
                .Select((product, index) => (Position: index + 1, product.Price))
                .Where(item => item.Price is > 0)
                .Select(item => (item.Position, Price: item.Price!.Value))
                .ToArray();
            var values = priced.Select(item => item.Price).OrderBy(price => price).ToArray();
            // Min and max leave out the seller's own product. Median, mean and weighted mean
            // include it.
            var samplePrices = products.Take(sampleSize).Where(product => product.NmId != ownProductId && product.Price is > 0).Select(product => product.Price!.Value).ToArray();
            result.Add(new PriceSliceStat
            {
                Size = size,
                SampleSize = sampleSize,
                PricedCount = values.Length,
                Median = Percentile(values, 0.5m),
                Mean = values.Length == 0 ? null : decimal.Round(values.Average(), 2),
                WeightedMean = WeightedMean(priced),
                MinPrice = samplePrices.Length == 0 ? null : decimal.Round(samplePrices.Min(), 2),
                MaxPrice = samplePrices.Length == 0 ? null : decimal.Round(samplePrices.Max(), 2)
            });
        }

        return result;
    }

    /// <summary>Средняя с учётом позиции в выдаче, со смягчающей поправкой на выбросы.</summary>
    /// <remarks>
    /// Каждому месту присваивается вес 1/√position — верхние места весят заметно больше, но резко не
    /// доминируют. Дальше с каждой стороны отбрасывается часть наиболее выпадающих цен, а число отброшенных
    /// зависит от размера выборки: доля фиксирована в процентах, а не в штуках — у выборки на 10 позиций
    /// это одна цена, у выборки на 100 — десять. Ниже порога (см. <see cref="MinimumTrimSampleSize"/>)
    /// обрезка не выполняется вовсе.
    /// </remarks>
    private static decimal? WeightedMean(IReadOnlyList<(int Position, decimal Price)> priced)
    {
        if (priced.Count == 0)
        {
            return null;
        }

        var ordered = priced.OrderBy(item => item.Price).ToArray();
        // The count is truncated: 15 prices trim 1 from each end, and 9 prices trim none.
        var trimCount = ordered.Length >= MinimumTrimSampleSize ? (int)(ordered.Length * TrimShare) : 0;
        var trimmed = ordered.Skip(trimCount).Take(ordered.Length - trimCount * 2).ToArray();
        if (trimmed.Length == 0)
        {
            trimmed = ordered;
        }

        double weightedSum = 0;
        double weightTotal = 0;
        foreach (var (position, price) in trimmed)
        {
            // Position 1 weighs 1 and position 4 weighs 0.5.
            var weight = 1 / Math.Sqrt(Math.Max(position, 1));
            weightedSum += weight * (double)price;
            weightTotal += weight;
        }

        return weightTotal <= 0 ? null : decimal.Round((decimal)(weightedSum / weightTotal), 2);
    }

    /// <summary>
    /// The input must already be sorted ascending.
    /// </summary>
    private static decimal? Percentile(IReadOnlyList<decimal> sortedPrices, decimal percentile)
    {
        if (sortedPrices.Count == 0)
        {
            return null;
        }

        if (sortedPrices.Count == 1)
        {
            return decimal.Round(sortedPrices[0], 2);
        }

        // Linear interpolation between neighbours: 4 prices at 0.5 give rank 1.5, the average of
        // the 2nd and 3rd.
        var rank = (sortedPrices.Count - 1) * Math.Clamp(percentile, 0, 1);
        var lowerIndex = (int)Math.Floor(rank);
        var upperIndex = (int)Math.Ceiling(rank);
        if (lowerIndex == upperIndex)
        {
            return decimal.Round(sortedPrices[lowerIndex], 2);
        }

        var fraction = rank - lowerIndex;
        return decimal.Round(sortedPrices[lowerIndex] + (sortedPrices[upperIndex] - sortedPrices[lowerIndex]) * fraction, 2);
    }
}
