/*
 * Turns an Ozon supply snapshot into one aggregate plan row per product, with order, stock,
 * in-transit and return quantities summed across all clusters. Build normalizes SKUs into trimmed
 * upper-case keys so that postings, stocks, seller stocks and seller returns for the same product
 * merge. It then builds per-key lookups and buyout profiles and walks each key once. The period
 * filter affects only order counts, while buyout profiles and in-way-to-client totals use every
 * posting in the snapshot. Rows come back sorted by offer id, then SKU.
 */
namespace SelmeBex.Domain.SupplyExcel;

public static class OzonSupplyPlanner
{
    public const string AggregateClusterName = "Кластеры Ozon";
    /// <summary>
    /// A fixed UTC+3 offset with no daylight-saving handling decides which calendar day a posting
    /// falls on.
    /// </summary>
    private static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);

    public static IReadOnlyList<OzonSupplyPlanRow> Build(
        OzonSupplySnapshot snapshot,
        DateOnly periodFrom,
        DateOnly periodTo)
    {
        // Reversed bounds are swapped rather than yielding an empty range, so 10th..1st is treated
        // as 1st..10th.
        if (periodFrom > periodTo)
        {
            (periodFrom, periodTo) = (periodTo, periodFrom);
        }

        // Product lines with a blank SKU or a zero or negative quantity are dropped here, so they
        // count nowhere: not in orders, buyout, in-way totals or metadata.
        var postings = snapshot.Postings
            .SelectMany(posting => posting.Products
                .Where(product => !string.IsNullOrWhiteSpace(product.Sku) && product.Quantity > 0)
                .Select(product => new PostingLine(ProductKey(product.Sku), product, posting)))
            .ToArray();
        var stocks = snapshot.Stocks
            .Where(stock => !string.IsNullOrWhiteSpace(stock.Sku))
            .Select(stock => new StockLine(ProductKey(stock.Sku), stock))
            .ToArray();
        var sellerStocks = snapshot.SellerStocks
            .Where(stock => !string.IsNullOrWhiteSpace(stock.Sku))
            .Select(stock => new SellerStockLine(ProductKey(stock.Sku), stock))
            .ToArray();
        // The rate is delivered / (delivered + cancelled) over all postings, regardless of period.
        // For example, 8 delivered and 2 cancelled give 0.8. Postings that are neither delivered
        // nor cancelled do not affect it.
        var buyoutProfiles = postings
            .Where(line => line.Posting.IsDelivered || line.Posting.IsCancelled)
            .GroupBy(line => line.ProductKey)
            .ToDictionary(group => group.Key, group =>
            {
                var delivered = group.Where(line => line.Posting.IsDelivered).Sum(line => line.Product.Quantity);
                var cancelled = group.Where(line => line.Posting.IsCancelled).Sum(line => line.Product.Quantity);
                var total = delivered + cancelled;
                return new BuyoutProfile(total > 0, total > 0 ? (decimal)delivered / total : 0, delivered, cancelled);
            });
        // For each field the first non-blank value wins, in source order: postings, stocks, seller
        // stocks, returns. First on Sku cannot throw, because every key was derived from a
        // non-blank SKU.
        var metadata = postings
            .Select(line => new ProductMeta(line.ProductKey, line.Product.Sku, line.Product.OfferId, line.Product.Name))
            .Concat(stocks.Select(line => new ProductMeta(line.ProductKey, line.Stock.Sku, line.Stock.OfferId, line.Stock.ProductName)))
            .Concat(sellerStocks.Select(line => new ProductMeta(line.ProductKey, line.Stock.Sku, line.Stock.OfferId, line.Stock.ProductName)))
            .Concat(snapshot.SellerReturns
                .Where(value => !string.IsNullOrWhiteSpace(value.Sku))
                .Select(value => new ProductMeta(ProductKey(value.Sku), value.Sku, "", "")))
            .GroupBy(meta => meta.ProductKey)
            .ToDictionary(group => group.Key, group => new ProductMeta(
                group.Key,
                group.Select(meta => meta.Sku).First(value => !string.IsNullOrWhiteSpace(value)),
                group.Select(meta => meta.OfferId).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                group.Select(meta => meta.ProductName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? ""));
        // Union of keys from all four sources, in order of first appearance. Keys seen only in
        // out-of-period postings still appear here and are filtered later.
        var productKeys = postings.Select(line => line.ProductKey)
            .Concat(stocks.Select(line => line.ProductKey))
            .Concat(sellerStocks.Select(line => line.ProductKey))
            .Concat(snapshot.SellerReturns
                .Where(value => !string.IsNullOrWhiteSpace(value.Sku))
                .Select(value => ProductKey(value.Sku)))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Only postings created within the period count toward Orders, FbsOrders, Delivered and
        // Cancelled.
        var selectedPostings = postings
            .Where(line => IsInPeriod(line.Posting, periodFrom, periodTo))
            .ToLookup(line => line.ProductKey, StringComparer.Ordinal);
        var stockByProduct = stocks.ToLookup(line => line.ProductKey, StringComparer.Ordinal);
        var sellerStockByProduct = sellerStocks.ToLookup(line => line.ProductKey, StringComparer.Ordinal);
        var inWayByClient = postings
            .Where(line => line.Posting.IsInWayToClient)
            .GroupBy(line => line.ProductKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Sum(line => line.Product.Quantity), StringComparer.Ordinal);
        // If the snapshot has any postings, even ones whose products were all filtered out,
        // in-way-to-client comes from postings marked in way. Otherwise it falls back to the
        // seller stocks' reserved quantities.
        var usesVisibleOrdersAsQuotingDemand = snapshot.Postings.Count > 0;
        // Negative return quantities count as zero.
        var inWayFromClient = snapshot.SellerReturns
            .Where(value => !string.IsNullOrWhiteSpace(value.Sku))
            .GroupBy(value => ProductKey(value.Sku), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Sum(value => Math.Max(0, value.Quantity)), StringComparer.Ordinal);
        var result = new List<OzonSupplyPlanRow>(productKeys.Length);

        foreach (var productKey in productKeys)
        {
            // A lookup yields an empty sequence for an absent key, so no existence check is
            // needed.
            var productPostings = selectedPostings[productKey].ToArray();
            var productStocks = stockByProduct[productKey].ToArray();
            var productSellerStocks = sellerStockByProduct[productKey].ToArray();
            var visibleOrders = productPostings.Sum(line => line.Product.Quantity);
            var inboundTransfer = usesVisibleOrdersAsQuotingDemand
                ? inWayByClient.GetValueOrDefault(productKey)
                : productSellerStocks.Sum(line => Math.Max(0, line.Stock.Reserved));
            // Customer returns held at fulfillment plus seller returns still on their way.
            var returnsInFulfillment = productStocks.Sum(line => Math.Max(0, line.Stock.CustomerReturns))
                                       + inWayFromClient.GetValueOrDefault(productKey);

            // Products with nothing current to report are skipped. One example is a product seen
            // only in out-of-period postings with no stock, even if it has a buyout history.
            if (visibleOrders == 0 && productStocks.Length == 0 && productSellerStocks.Length == 0
                && inboundTransfer == 0 && returnsInFulfillment == 0)
            {
                continue;
            }

            // The indexer is safe because every key in productKeys was also added to metadata.
            var meta = metadata[productKey];
            // Products with no delivered or cancelled history get an unmeasured rate of 0.
            var buyoutProfile = buyoutProfiles.GetValueOrDefault(productKey)
                                ?? new BuyoutProfile(false, 0, 0, 0);
            // ClusterId 0 with the aggregate name marks a row summed over every cluster. Negative
            // stock figures are clamped to zero before summing.
            result.Add(new OzonSupplyPlanRow
            {
                Sku = meta.Sku,
                OfferId = meta.OfferId,
                ProductName = meta.ProductName,
                ClusterId = 0,
                ClusterName = AggregateClusterName,
                Orders = visibleOrders,
                FbsOrders = productPostings.Where(line => line.Posting.IsFbs).Sum(line => line.Product.Quantity),
                Delivered = productPostings.Where(line => line.Posting.IsDelivered).Sum(line => line.Product.Quantity),
                Cancelled = productPostings.Where(line => line.Posting.IsCancelled).Sum(line => line.Product.Quantity),
                Stock = productStocks.Sum(line => Math.Max(0, line.Stock.FreeToSell)),
                IncomingSupply = productStocks.Sum(line => Math.Max(0, line.Stock.Promised)),
                InWayToClient = inboundTransfer,
                InWayFromClient = returnsInFulfillment,
                SellerStock = productSellerStocks.Sum(line => Math.Max(0, line.Stock.FreeStock)),
                HasMeasuredBuyoutRate = buyoutProfile.IsMeasured,
                MeasuredBuyoutRate = Math.Clamp(buyoutProfile.Rate, 0, 1),
                BuyoutDelivered = buyoutProfile.Delivered,
                BuyoutCancelled = buyoutProfile.Cancelled
            });
        }

        // Offer ids compare case-insensitively under the current culture. Ties, including empty
        // offer ids, fall back to ordinal SKU order.
        return result
            .OrderBy(row => row.OfferId, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Sku, StringComparer.Ordinal)
            .ToArray();
    }

    private static bool IsInPeriod(OzonSupplyPosting posting, DateOnly periodFrom, DateOnly periodTo)
    {
        // MinValue stands for an unknown creation time, and such postings never fall inside a
        // period.
        if (posting.CreatedAt == DateTimeOffset.MinValue)
        {
            return false;
        }

        // A posting at 22:30 UTC on the 1st becomes 01:30 on the 2nd at +3, so it counts for the
        // 2nd.
        var day = DateOnly.FromDateTime(posting.CreatedAt.ToOffset(MoscowOffset).DateTime);
        return day >= periodFrom && day <= periodTo;
    }

    private static string ProductKey(string sku)
    {
        // " ab1 " and "AB1" map to the same key "AB1".
        return sku.Trim().ToUpperInvariant();
    }

    private sealed record PostingLine(string ProductKey, OzonSupplyPostingProduct Product, OzonSupplyPosting Posting);
    private sealed record StockLine(string ProductKey, OzonSupplyStock Stock);
    private sealed record SellerStockLine(string ProductKey, OzonSupplySellerStock Stock);
    private sealed record ProductMeta(string ProductKey, string Sku, string OfferId, string ProductName);
    /// <summary>
    /// IsMeasured is false when the product has no delivered or cancelled quantity, and Rate is
    /// then 0.
    /// </summary>
    private sealed record BuyoutProfile(bool IsMeasured, decimal Rate, int Delivered, int Cancelled);
}
