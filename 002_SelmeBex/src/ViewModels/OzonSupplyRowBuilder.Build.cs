/*
 * Builds Ozon supply rows from request data that is already loaded. The planner's rows are merged
 * with catalog variants by normalized SKU, and the merged rows are grouped by model key. Each
 * group shares one economics record, which gives the unit cost and average price. For each row,
 * demand comes either from finance realization data or from planner orders, and a buyout counter
 * is chosen. The suggestion and then the economics are applied to the row. A summary string
 * reports the row count, the demand basis and how many rows got a unit cost.
 */
namespace SelmeBex.ViewModels;

/// <summary>
/// Собирает строки поставок Ozon. Класс не обращается к БД/API: он только строит модель
/// из уже загруженных данных запроса.
/// </summary>
public static class OzonSupplyRowBuilder
{
    public static OzonSupplyRowBuildResult Build(OzonSupplyRowBuildRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var planRows = Domain.SupplyExcel.OzonSupplyPlanner
            .Build(request.Snapshot, request.PeriodFrom, request.PeriodTo);
        // The period is inclusive at both ends, so DayNumbers 100 and 106 give 7 days, and equal
        // bounds give 1.
        var periodDays = request.PeriodTo.DayNumber - request.PeriodFrom.DayNumber + 1;
        // Planner SKUs must be distinct after trimming and upper-casing, because ToDictionary
        // throws ArgumentException on a duplicate key.
        var plansBySku = planRows
            .ToDictionary(
                row => NormalizeProductId(row.Sku),
                StringComparer.OrdinalIgnoreCase);
        var isDemandSource = request.DemandSource == Domain.SupplyExcel.SupplyDemandSource.RealizationReports;
        var demand = request.FinanceDemand;
        // Economics rows with a blank ProductId are dropped. When several rows normalize to the
        // same key, only the first one is kept.
        var economicsByKey = request.Economics
            .Where(row => !string.IsNullOrWhiteSpace(row.ProductId))
            .GroupBy(row => NormalizeProductId(row.ProductId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Finance inputs are summed per normalized SKU, and each value is clamped at zero first.
        // For example, Units of 5 and -2 add up to 5, not 3.
        var financeBuyoutBySku = request.FinanceInputs
            .Where(input => !string.IsNullOrWhiteSpace(input.ProductId))
            .GroupBy(input => NormalizeProductId(input.ProductId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => new Domain.SupplyExcel.SupplyFinanceBuyoutCounter(
                    group.Sum(input => Math.Max(0, input.Units)),
                    group.Sum(input => Math.Max(0, input.Returns)),
                    group.Sum(input => Math.Max(0, input.Cancellations))),
                StringComparer.OrdinalIgnoreCase);

        // Each variant is keyed by its first Skus entry, or by PlatformProductId when there is
        // none. Variants with an empty key are dropped, and for duplicate keys only the first
        // variant is used. A variant with no planner row becomes a blank plan row under the
        // merged-cluster name.
        var catalog = request.Catalog
            .SelectMany(product => product.Variants.Select(variant => new
            {
                Product = product,
                Variant = variant,
                Sku = NormalizeProductId(variant.Skus.FirstOrDefault()
                    ?? variant.PlatformProductId),
            }))
            .Where(item => item.Sku.Length > 0)
            .GroupBy(item => item.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(item =>
            {
                if (!plansBySku.TryGetValue(item.Sku, out var existingPlan))
                    return new Domain.SupplyExcel.OzonSupplyPlanRow
                    {
                        Sku = item.Sku,
                        OfferId = FirstNotEmpty(item.Variant.OfferId, item.Product.OfferId),
                        ProductName = item.Product.Name,
                        ClusterName = "Кластеры Ozon",
                        SizeLabel = item.Variant.SizeLabel,
                        ModelKey = item.Product.ModelKey,
                        PhotoUrl = item.Product.PrimaryImage,
                        Tnved = item.Product.Tnved,
                    };
                // Name and OfferId replace the planner's values only when the catalog value is not
                // blank. Size, model key, photo and Tnved are always taken from the catalog, even
                // when they are empty.
                return existingPlan with
                {
                    ProductName = FirstNotEmpty(item.Product.Name, existingPlan.ProductName),
                    OfferId = FirstNotEmpty(item.Variant.OfferId, item.Product.OfferId,
                        existingPlan.OfferId),
                    SizeLabel = item.Variant.SizeLabel,
                    ModelKey = item.Product.ModelKey,
                    PhotoUrl = item.Product.PrimaryImage,
                    Tnved = item.Product.Tnved,
                };
            })
            .ToArray();

        var catalogSkus = catalog.Select(plan => NormalizeProductId(plan.Sku))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Catalog rows come first, followed by planner rows whose SKU the catalog lacks. Each
        // normalized SKU therefore appears only once.
        var own = catalog.Concat(planRows.Where(
                plan => !catalogSkus.Contains(NormalizeProductId(plan.Sku))))
            .ToArray();
        var rows = new List<SupplyProductRow>();
        // A row with an empty ModelKey forms a group keyed by its own normalized SKU.
        foreach (var clusterGroup in own
                     .GroupBy(
                         row => row.ModelKey.Length > 0 ? row.ModelKey : NormalizeProductId(row.Sku),
                         StringComparer.OrdinalIgnoreCase))
        {
            var plans = clusterGroup.ToArray();
            // The lookup tries the group key first and then each SKU in order. The first economics
            // record found is used for the whole group.
            var modelEconomics = new[] { clusterGroup.Key }
                .Concat(plans.Select(row => row.Sku))
                .Select(NormalizeProductId)
                .Select(key => economicsByKey.GetValueOrDefault(key))
                .FirstOrDefault(metric => metric is not null);
            // For example, 10 units, 2 returns and 1 utilized unit give 9 cost units. With
            // CostOfGoods of 900, the unit cost is 100.
            var costUnits = modelEconomics is null
                ? 0m
                : modelEconomics.Units - modelEconomics.Returns + modelEconomics.UtilizationUnits;
            var unitCost = modelEconomics is not null
                           && modelEconomics.HasUnitCost
                           && modelEconomics.CostOfGoods > 0m
                           && costUnits > 0m
                ? modelEconomics.CostOfGoods / costUnits
                : 0m;
            // Average price is revenue divided by units, clamped at zero. It is 0 when there are
            // no units.
            var averagePrice = modelEconomics is not null && modelEconomics.Units > 0
                ? Math.Max(0m, modelEconomics.Revenue / modelEconomics.Units)
                : 0m;
            foreach (var plan in plans)
            {
                // Out-of-stock dates are looked up with warehouse 0, an empty string and the
                // merged-cluster name. This matches the single merged Ozon cluster used for every
                // row.
                var outOfStockKey = Domain.SupplyExcel.SupplyPlanningKey.ProductWarehouse(
                    plan.Sku, 0, string.Empty, "Кластеры Ozon");
                request.OutOfStockDates.TryGetValue(outOfStockKey, out var outOfStockDates);
                // In realization-report mode, orders, sales and available days come from the
                // finance demand. In the other mode they come from the planner row.
                var demandByProduct = isDemandSource ? demand.Find(plan.Sku) : null;
                var availableDays = isDemandSource
                    ? demand.ResolveAvailableDays(outOfStockDates ?? Array.Empty<DateOnly>())
                    : 0;
                var redeemedUnits = demandByProduct?.RedeemedUnits ?? 0;
                var financeCounter = new Domain.SupplyExcel.SupplyFinanceBuyoutCounter(
                    Math.Max(0, plan.BuyoutDelivered),
                    0,
                    Math.Max(0, plan.BuyoutCancelled));
                var measuredCounter = financeBuyoutBySku.GetValueOrDefault(NormalizeProductId(plan.Sku));
                // Finance-derived counters are used only when the plan has no measured rate of its
                // own and the finance denominator is positive. A SKU missing from the dictionary
                // yields the counter type's default value.
                var useMeasured = !plan.HasMeasuredBuyoutRate && measuredCounter.Denominator > 0;
                var finance = useMeasured ? measuredCounter : financeCounter;
                var row = new SupplyProductRow
                {
                    MarketplaceName = "Ozon",
                    MarketplaceProductId = plan.Sku,
                    ModelKey = plan.ModelKey,
                    WarehouseId = plan.ClusterId,
                    WarehouseName = plan.ClusterName,
                    RegionName = plan.ClusterName,
                    VendorCode = plan.OfferId,
                    Title = plan.ProductName,
                    PhotoUrl = plan.PhotoUrl,
                    Tnved = plan.Tnved,
                    TechSize = plan.SizeLabel,
                    Barcode = plan.Sku,
                    OrdersCount = isDemandSource ? demandByProduct?.Orders ?? 0 : plan.Orders,
                    SalesCount = isDemandSource ? redeemedUnits : plan.Delivered,
                    HasMeasuredBuyoutRate = plan.HasMeasuredBuyoutRate || useMeasured,
                    MeasuredBuyoutRate = useMeasured ? measuredCounter.Rate : plan.MeasuredBuyoutRate,
                    BuyoutSource = plan.HasMeasuredBuyoutRate
                        ? Domain.SupplyExcel.SupplyBuyoutSource.Size
                        : useMeasured
                            ? Domain.SupplyExcel.SupplyBuyoutSource.FinanceSize
                            : Domain.SupplyExcel.SupplyBuyoutSource.None,
                    BuyoutOrderCount = plan.HasMeasuredBuyoutRate
                        ? financeCounter.Denominator
                        : finance.Denominator,
                    FinanceBuyout = finance,
                    AvailableDays = isDemandSource
                        ? availableDays
                        : Domain.SupplyExcel.SupplyPlanningProfileCalculator.ResolveAvailableDays(
                            periodDays, outOfStockDates ?? Array.Empty<DateOnly>()),
                    DemandSource = request.DemandSource,
                    RedeemedUnits = isDemandSource ? redeemedUnits : 0,
                    HistoryAvailableDays = isDemandSource ? availableDays : 0,
                    RedeemedUnitsPerDay = isDemandSource && availableDays > 0
                        ? (decimal)redeemedUnits / availableDays
                        : 0m,
                    StockQuantity = plan.Stock + plan.SellerStock,
                    InWayToClient = plan.InWayToClient,
                    InWayFromClient = plan.InWayFromClient,
                    IncomingSupply = plan.IncomingSupply,
                };
                // The suggestion is applied to the row first and the economics second. Both calls
                // use the request's AnalysisDays.
                row.ApplySuggestion(request.AnalysisDays, request.PurchaseDays,
                    request.LeadTimeDays, request.FallbackBuyoutPercent, request.SafetyStockPercent);
                row.ApplyEconomics(request.AnalysisDays, unitCost, averagePrice);
                rows.Add(row);
            }
        }

        // Rows count here only when ApplyEconomics left them a positive UnitCost.
        var filledCostCount = rows.Count(row => row.UnitCost > 0m);
        // The FBO/FBS split sums only the planner rows, so catalog-only rows are not counted. FBO
        // orders are the total orders minus the FBS orders.
        var productBasis = isDemandSource
            ? $"спрос по чистым продажам из начислений: {demand.TotalRedeemedUnits:N0}, " +
              $"заказы по аналитике Ozon: {demand.TotalOrders:N0} · накрыто {demand.CoveredDays.Count:N0} из {periodDays:N0} дней"
            : $"заказы: {planRows.Sum(row => row.Orders - row.FbsOrders):N0} FBO, " +
              $"{planRows.Sum(row => row.FbsOrders):N0} FBS";
        return new OzonSupplyRowBuildResult
        {
            Rows = rows,
            Summary = $"{rows.Count:N0} расчётных строк · кластеры Ozon объединены · " +
                      productBasis + $" · себестоимость: {filledCostCount:N0}/{rows.Count:N0}",
        };
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed. It returns an empty string when every value is
    /// blank.
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// A null value becomes an empty string, and " ab1 " becomes "AB1". Keys built this way also
    /// use case-insensitive comparers.
    /// </summary>
    private static string NormalizeProductId(string? value) => value?.Trim().ToUpperInvariant() ?? string.Empty;
}
