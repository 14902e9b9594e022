/*
 * Builds a per-product Wildberries report. Finance rows from the snapshot and an optional storage
 * context for the same store are merged, converted to rubles-equivalent rates and given their
 * paid-storage shares. Rows without a product id are then attributed to a product or to an
 * unallocated bucket before the raw analytics calculator aggregates them with workbook rules. The
 * results are adjusted, padded with funnel-only products and given order figures only when the
 * funnel covers every day of the period. Two records describe search results and their analysis.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Marketplaces;

public static class WbProductReportCalculator
{
    /// <summary>
    /// Written as VendorCode for rows that cannot be attributed to a product. Products with this id
    /// lose article and size metrics, and always count as having order data.
    /// </summary>
    public const string UnallocatedProductId = "__WB_PRODUCT_REPORT_UNALLOCATED__";

    public static IReadOnlyList<MarketplaceProductMetric> Calculate(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext profitability,
        MarketplaceRawAnalyticsSnapshot? storageContext = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(profitability);
        // A storage context from another store or marketplace would mix foreign rows into the
        // allocation, so it is rejected.
        if (snapshot.Marketplace != MarketplaceKind.Wildberries ||
            storageContext is not null && (storageContext.Marketplace != MarketplaceKind.Wildberries ||
                                          storageContext.StoreId != snapshot.StoreId))
        {
            throw new ArgumentException("Отчёт WB требует данные одного магазина Wildberries.");
        }
        // The snapshot's rows come first, so DistinctBy keeps them over storage-context duplicates
        // with the same key.
        var rows = snapshot.WbFinanceRows.Concat(storageContext?.WbFinanceRows ?? []).DistinctBy(RowKey).ToArray();
        // Rates are merged too, so that storage-context rows can also be converted; a snapshot
        // rate wins for the same currency and date.
        var conversion = snapshot with
        {
            CurrencyRates = snapshot.CurrencyRates.Concat(storageContext?.CurrencyRates ?? [])
                .DistinctBy(rate => (rate.CurrencyCode, rate.Date)).ToArray()
        };
        var converted = rows.Select(row => MarketplaceRawAnalyticsCalculator.ConvertFinanceRow(conversion, row)).ToArray();
        // Storage-context paid storage is used only when it has entries.
        var storage = storageContext?.WbPaidStorage is { Count: > 0 }
            ? storageContext.WbPaidStorage
            : snapshot.WbPaidStorage;
        var amounts = ProfitabilityCalculator.CalculateWorkbookStorageAllocation(converted, storage);
        // Amounts are matched to rows by position. Keys are unique because rows were deduplicated
        // with the same RowKey.
        var allocated = rows.Select((row, index) => (Key: RowKey(row), Value: converted[index] with { PaidStorage = amounts[index] }))
            .ToDictionary(item => item.Key, item => item.Value);
        // For each positive NmId, keeps the first row that has a vendor code, else the first row,
        // as the source of names for attributed deductions.
        var references = rows.Where(row => row.NmId > 0).GroupBy(row => row.NmId)
            .ToDictionary(group => group.Key, group => group.FirstOrDefault(row => !string.IsNullOrWhiteSpace(row.VendorCode)) ?? group.First());
        // Only the snapshot's own rows are aggregated; storage-context rows served the allocation
        // alone. Storage, funnel and advertising inputs are emptied because storage is already set
        // per row and orders are added later.
        var ads = MarketplaceRawAnalyticsCalculator.Calculate(
            snapshot with
            {
                WbFinanceRows = snapshot.WbFinanceRows.Select(row => ResolveProduct(allocated[RowKey(row)], references)).ToArray(),
                WbPaidStorage = [],
                WbSalesFunnel = [],
                WbAdvertisingExpenses = []
            },
            profitability with { UseWbWorkbookRules = true },
            useWorkbookStorage: false);
        var products = ads.Select(product => product with
            {
                Buyouts = Convert.ToInt32(product.SalesUnits + product.Returns),
                Advertising = product.WbPromotion + product.Advertising
            })
            .Select(product => product.ProductId == UnallocatedProductId
                ? product with { Article = "", SizeMetrics = [] }
                : product)
            .ToList();
        // Funnel products matching no metric by id or by case-insensitive article are added as
        // empty metrics, so they still receive order figures.
        foreach (var product in snapshot.WbSalesFunnel.Where(product => product.NmId > 0))
        {
            var id = product.NmId.ToString(CultureInfo.InvariantCulture);
            if (!products.Any(row => row.ProductId == id || (!string.IsNullOrWhiteSpace(product.VendorCode)
                    && string.Equals(row.Article, product.VendorCode, StringComparison.OrdinalIgnoreCase))))
            {
                products.Add(new MarketplaceProductMetric
                {
                    StoreId = snapshot.StoreId,
                    StoreName = snapshot.StoreName,
                    Marketplace = MarketplaceKind.Wildberries,
                    ProductId = id,
                    IsWbWorkbookReport = true,
                    Article = product.VendorCode,
                    ProductName = product.Title,
                    Brand = product.BrandName
                });
            }
        }
        return products.Select(product => WithOrders(product, snapshot)).ToArray();
    }

    public static MarketplaceProductMetric WithoutFinancialData(MarketplaceProductMetric product) => new()
    {
        StoreId = product.StoreId,
        StoreName = product.StoreName,
        Marketplace = product.Marketplace,
        ProductId = product.ProductId,
        ProductName = product.ProductName,
        Article = product.Article,
        Brand = product.Brand,
        Category = product.Category,
        PhotoUrl = product.PhotoUrl,
        IsWbWorkbookReport = true,
        HasOrderData = product.HasOrderData,
        Orders = product.Orders,
        OrderAmount = product.OrderAmount
    };

    /// <summary>
    /// Orders are filled only when the funnel has a row for every day. For example, From on the 1st
    /// and To on the 7th needs 7 distinct dates; with 6, Orders and OrderAmount are zero and
    /// HasOrderData is false.
    /// </summary>
    private static MarketplaceProductMetric WithOrders(MarketplaceProductMetric product, MarketplaceRawAnalyticsSnapshot snapshot)
    {
        var funnel = snapshot.WbSalesFunnel.FirstOrDefault(row => row.NmId.ToString(CultureInfo.InvariantCulture) == product.ProductId);
        var days = funnel?.Days.Where(day => day.Date >= snapshot.From && day.Date <= snapshot.To).ToArray() ?? [];
        var complete = days.Select(day => day.Date).Distinct().Count() == snapshot.To.DayNumber - snapshot.From.DayNumber + 1;
        return product with
        {
            Orders = complete ? days.Sum(day => day.OrderCount) : 0,
            OrderAmount = complete ? days.Sum(day => day.OrderSum * MarketplaceRawAnalyticsCalculator.Rate(snapshot, funnel?.CurrencyCode, day.Date)) : 0m,
            HasOrderData = product.ProductId == UnallocatedProductId || complete
        };
    }

    /// <summary>
    /// Rows without a positive RrdId are keyed by the record itself, so they merge only when every
    /// field is equal.
    /// </summary>
    private static object RowKey(RealizationRecord row) =>
        row.RrdId > 0 ? row.RrdId : row;

    /// <summary>
    /// Checks run in order. A row with an NmId is kept. A review write-off deduction naming exactly
    /// one product id is moved to that product. A row with a usable vendor code is kept. Anything
    /// else goes to the unallocated bucket.
    /// </summary>
    private static RealizationRecord ResolveProduct(
        RealizationRecord row,
        IReadOnlyDictionary<int, RealizationRecord> references)
    {
        if (row.NmId > 0)
        {
            return row;
        }

        if (row.Deduction != 0m &&
            row.BonusTypeName.Contains("Списание за отзыв", StringComparison.OrdinalIgnoreCase))
        {
            // Up to ten digits are captured, and a value that overflows int parses to 0 and is
            // dropped.
            var ids = System.Text.RegularExpressions.Regex.Matches(
                    row.BonusTypeName,
                    @"\bтовар\s+(\d{1,10})\b",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                .Select(match => int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var nmId)
                    ? nmId
                    : 0)
                .Where(id => id > 0)
                .Distinct()
                .ToArray();
            // Zero ids or several distinct ids leave the row unattributed here.
            if (ids.Length == 1)
            {
                references.TryGetValue(ids[0], out var reference);
                return row with
                {
                    NmId = ids[0],
                    VendorCode = string.IsNullOrWhiteSpace(reference?.VendorCode)
                        ? $"nmID {ids[0]}"
                        : reference.VendorCode,
                    Title = reference?.Title ?? $"Товар WB {ids[0]}",
                    BrandName = reference?.BrandName ?? row.BrandName,
                    SubjectName = reference?.SubjectName ?? row.SubjectName
                };
            }
        }

        // "nmID 0" is treated like a missing vendor code.
        if (!string.IsNullOrWhiteSpace(row.VendorCode) &&
            !row.VendorCode.Trim().Equals("nmID 0", StringComparison.OrdinalIgnoreCase))
        {
            return row;
        }

        return row with { VendorCode = UnallocatedProductId, Title = "Удержания WB" };
    }
}

/// <summary>
/// NmId is long here, while realization rows use int ids.
/// </summary>
public sealed record WbSearchProduct
{
    public long NmId { get; init; }
    public string Name { get; init; } = "";
    public decimal? Price { get; init; }
    public decimal? Rating { get; init; }
    public int TotalQuantity { get; init; }
}

public sealed record WbSearchAnalysis
{
    public int ProductCount { get; init; }
    public int? Position { get; init; }
    public decimal? AveragePrice { get; init; }
    public decimal? MedianPrice { get; init; }
    public decimal? TargetPrice { get; init; }
    public int? CompetitorPosition { get; init; }
    public decimal? CompetitorPrice { get; init; }
    public string? ResolvedCompetitorProductName { get; init; }
    public string? ResolvedProductName { get; init; }
}
