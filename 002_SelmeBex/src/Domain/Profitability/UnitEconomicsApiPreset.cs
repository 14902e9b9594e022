/*
 * Builds the inputs of a unit economics calculation for one product, either from the product's
 * aggregated metrics for a period or from its catalog price and cost. FromMetric turns totals into
 * averages: price and cost per sold unit, logistics, storage, advertising and other costs per
 * order, and commission and acquiring as shares of revenue. Divide returns zero for a zero
 * denominator, so a product with no sales or orders gets zero inputs instead of an exception.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Profitability;

public sealed record UnitEconomicsApiPreset
{
    public required MarketplaceProductMetric Product { get; init; }

    public decimal SellerPrice { get; init; }

    public decimal UnitCost { get; init; }

    public decimal BuyoutRate { get; init; }

    public decimal CommissionRate { get; init; }

    public decimal AcquiringRate { get; init; }

    public decimal LogisticsPerOrder { get; init; }

    public decimal StoragePerOrder { get; init; }

    public decimal AdvertisingPerOrder { get; init; }

    public decimal OtherCostsPerOrder { get; init; }

    public long DescriptionCategoryId { get; init; }

    public long TypeId { get; init; }

    public bool HasHistoricalOperations { get; init; } = true;

    public string DisplayName =>
        Product.DisplayName + " · " + Product.ProductId;

    public string SourceSummary => HasHistoricalOperations
        ? $"SQLite за выбранный период: заказов {Product.Orders:N0}, " +
          $"выкупов {Product.Buyouts:N0}, выручка {Product.Revenue:N2} ₽"
        : $"Каталог SQLite: текущая цена {SellerPrice:N2} ₽; " +
          "операций за период нет";

    public static UnitEconomicsApiPreset FromMetric(
        MarketplaceProductMetric product)
    {
        ArgumentNullException.ThrowIfNull(product);

        // Revenue and each expense total are taken as absolute values, so their stored sign does
        // not change the result.
        var revenue = Math.Abs(product.Revenue);

        // Sold units are units minus returns plus utilization units, floored at zero. For example,
        // 10 units, 3 returns and 1 utilized unit give 8.
        var sales = Math.Max(
            0m,
            product.Units - product.Returns + product.UtilizationUnits);

        // If that count is zero, buyouts are used instead, so a price can still be derived.
        if (sales == decimal.Zero)
        {
            sales = Math.Max(0m, product.Buyouts);
        }

        // A negative order count is treated as zero, which makes every per-order cost zero.
        var orders = Math.Max(0, product.Orders);
        // BuyoutRate is buyouts over orders, clamped to 0..1, and is 1 when there are no orders.
        // For example, 8 buyouts from 10 orders give 0.8.
        return new UnitEconomicsApiPreset
        {
            Product = product,
            SellerPrice = Divide(revenue, sales),
            UnitCost = Divide(
                Math.Abs(product.CostOfGoods), sales),
            BuyoutRate = orders > 0
                ? Math.Clamp(
                    (decimal)product.Buyouts / orders,
                    0m,
                    1m)
                : 1m,
            CommissionRate = Rate(
                product.Commission,
                revenue),
            AcquiringRate = Rate(
                product.Acquiring,
                revenue),
            LogisticsPerOrder = Divide(
                Math.Abs(product.Logistics),
                orders),
            StoragePerOrder = Divide(
                Math.Abs(product.Storage),
                orders),
            AdvertisingPerOrder = Divide(
                Math.Abs(product.Advertising),
                orders),
            OtherCostsPerOrder = Divide(
                Math.Abs(product.OtherExpenses)
                + Math.Abs(product.ExternalExpenses),
                orders)
        };
    }

    public static UnitEconomicsApiPreset FromCatalog(
        MarketplaceProductMetric product,
        decimal currentPrice,
        decimal unitCost,
        long descriptionCategoryId = 0,
        long typeId = 0)
    {
        ArgumentNullException.ThrowIfNull(product);

        // A catalog preset assumes full buyout, leaves all rates and per-order costs at zero, and
        // raises a negative price or cost to zero.
        return new()
        {
            Product = product,
            SellerPrice = Math.Max(0m, currentPrice),
            UnitCost = Math.Max(0m, unitCost),
            BuyoutRate = 1m,
            DescriptionCategoryId = descriptionCategoryId,
            TypeId = typeId,
            HasHistoricalOperations = false
        };
    }

    /// <summary>
    /// The rate is clamped to 0..1. For example, a commission of 150 on revenue of 1000 gives 0.15,
    /// and a commission above revenue caps at 1.
    /// </summary>
    private static decimal Rate(
        decimal amount,
        decimal revenue) =>
        Math.Clamp(
            Divide(Math.Abs(amount), revenue),
            0m,
            1m);

    private static decimal Divide(
        decimal numerator,
        decimal denominator) =>
        denominator == 0m
            ? 0m
            : numerator / denominator;
}
