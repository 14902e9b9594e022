/*
 * Builds per-product operational report rows from marketplace data, then totals them into a
 * report. Calculate joins Wildberries product cards, stock records, prices and sales-funnel
 * history on the integer NmId. CalculateMarketplace builds rows from per-product economics keyed
 * by string ProductId, with optional daily funnel metrics. Enrich writes economics, reference
 * economics and advertising onto the rows of an existing report in place. Both builders compare
 * each row with a previous snapshot to get deltas, and CreateSnapshot makes that snapshot from a
 * finished report, so one run's snapshot feeds the next run's deltas.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Domain.Operational;

/// <summary>
/// Holds no fields; every method works only on its arguments, so one instance can serve any number
/// of calls.
/// </summary>
public sealed class OperationalReportCalculator
{
    /// <summary>
    /// A row is created for each positive NmId found in cards, stocks or funnel data. An NmId that
    /// appears only in prices gets no row, and its price is dropped. Rows from the previous
    /// snapshot are matched on NmId alone, without checking their marketplace.
    /// </summary>
    public OperationalReport Calculate(
        IReadOnlyCollection<SupplyProductCard> products,
        IReadOnlyCollection<SupplyStockRecord> stocks,
        IReadOnlyCollection<ProductPriceInfo> prices,
        IReadOnlyCollection<SalesFunnelProductHistory> funnel,
        OperationalSnapshot? previous)
    {
        // When several cards share an NmId, the first one wins.
        var cardByNm = products.GroupBy(x => x.NmId).ToDictionary(x => x.Key, x => x.First());
        // Stock records for one NmId are summed. SizeQuantities keeps only positive ChrtIds and is
        // used to count sizes in stock. Sizes groups by TechSize, with null treated as an empty
        // string, and is ordered by quantity, largest first. Sample is the first record and
        // supplies fallback title, vendor code and brand.
        var stockByNm = stocks.GroupBy(x => x.NmId).ToDictionary(
            x => x.Key,
            x => new
            {
                Quantity = x.Sum(y => y.Quantity),
                InWayToClient = x.Sum(y => y.InWayToClient),
                InWayFromClient = x.Sum(y => y.InWayFromClient),
                SizeQuantities = x.Where(y => y.ChrtId > 0).GroupBy(y => y.ChrtId)
                    .ToDictionary(y => y.Key, y => y.Sum(z => z.Quantity)),
                Sizes = x.GroupBy(y => y.TechSize ?? "", StringComparer.Ordinal)
                    .Select(y => new OperationalSizeStock
                    {
                        TechSize = y.Key,
                        Quantity = y.Sum(z => z.Quantity)
                    })
                    .OrderByDescending(y => y.Quantity)
                    .ToArray(),
                Sample = x.First()
            });
        // Price records for one NmId collapse into one. Each price field is the average of its
        // positive values only. For example, prices 100, 0 and 120 give 110, and all zeros give 0.
        // The vendor code is the first non-blank one.
        var priceByNm = prices.GroupBy(x => x.NmId).ToDictionary(
            x => x.Key,
            x => new ProductPriceInfo
            {
                NmId = x.Key,
                VendorCode = x.Select(y => y.VendorCode).FirstOrDefault(y => !string.IsNullOrWhiteSpace(y)) ?? "",
                Price = PositiveAverage(x.Select(y => y.Price)),
                DiscountedPrice = PositiveAverage(x.Select(y => y.DiscountedPrice)),
                ClubDiscountedPrice = PositiveAverage(x.Select(y => y.ClubDiscountedPrice)),
                DiscountPercent = PositiveAverage(x.Select(y => y.DiscountPercent)),
                ClubDiscountPercent = PositiveAverage(x.Select(y => y.ClubDiscountPercent))
            });
        // Funnel entries for one NmId are merged. The days from every entry are concatenated, so
        // the sums in Build add all of them, including two entries for the same date.
        var funnelByNm = funnel.GroupBy(x => x.NmId).ToDictionary(
            x => x.Key,
            x => new SalesFunnelProductHistory
            {
                NmId = x.Key,
                Title = x.Select(y => y.Title).FirstOrDefault(y => !string.IsNullOrWhiteSpace(y)) ?? "",
                VendorCode = x.Select(y => y.VendorCode).FirstOrDefault(y => !string.IsNullOrWhiteSpace(y)) ?? "",
                BrandName = x.Select(y => y.BrandName).FirstOrDefault(y => !string.IsNullOrWhiteSpace(y)) ?? "",
                Days = x.SelectMany(y => y.Days).ToArray()
            });
        // When several snapshot rows share an NmId, the last one wins. With no snapshot the lookup
        // is empty, so every delta in Build comes out as 0.
        var previousByNm = previous?.Rows.GroupBy(x => x.NmId).ToDictionary(x => x.Key, x => x.Last())
                           ?? new Dictionary<int, OperationalSnapshotRow>();

        // Assembles one row from whatever sources have data for the NmId. Any source may be
        // missing, and each field falls back to zero or an empty string.
        OperationalProductRow Build(int nmId)
        {
            cardByNm.TryGetValue(nmId, out var card);
            stockByNm.TryGetValue(nmId, out var stock);
            priceByNm.TryGetValue(nmId, out var price);
            funnelByNm.TryGetValue(nmId, out var summary);
            previousByNm.TryGetValue(nmId, out var old);
            // With no funnel data, days is empty and every funnel count and sum below is 0.
            var days = summary?.Days ?? [];
            var opens = days.Sum(x => x.OpenCount);
            var carts = days.Sum(x => x.CartCount);
            var orders = days.Sum(x => x.OrderCount);
            var orderSum = days.Sum(x => x.OrderSum);
            var buyouts = days.Sum(x => x.BuyoutCount);
            var buyoutSum = days.Sum(x => x.BuyoutSum);
            var sizeQuantities = stock?.SizeQuantities ?? new Dictionary<int, int>();
            var cardSizes = card?.Sizes ?? [];
            // When the card lists sizes, they define the total, and a size is in stock if its
            // ChrtId has a positive summed quantity. Otherwise the stock's distinct ChrtIds are
            // used. Example: a card with 3 sizes, where stock holds 2 units of one size and 0 of
            // another, gives SizesTotal 3 and SizesInStock 1.
            var sizesTotal = cardSizes.Count > 0 ? cardSizes.Count : sizeQuantities.Count;
            var sizesInStock = cardSizes.Count > 0
                ? cardSizes.Count(size => sizeQuantities.TryGetValue(size.ChrtId, out var quantity) && quantity > 0)
                : sizeQuantities.Count(pair => pair.Value > 0);

            var discountedPrice = price?.DiscountedPrice ?? 0;

            // Text fields try the card, then the funnel, then the stock sample, and only then fall
            // back to an empty string. The vendor code can also come from prices. A rate is 0 when
            // its denominator is 0, for example OpenToCartRate with no opens. Deltas are 0 when
            // the previous snapshot has no row for this NmId.
            return new OperationalProductRow
            {
                NmId = nmId,
                ProductId = nmId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Marketplace = "Wildberries",
                Title = card?.Title ?? summary?.Title ?? stock?.Sample.Title ?? "",
                VendorCode = card?.VendorCode ?? summary?.VendorCode ?? stock?.Sample.VendorCode ?? price?.VendorCode ?? "",
                BrandName = card?.Brand ?? summary?.BrandName ?? stock?.Sample.Brand ?? "",
                Category = card?.Subject ?? "",
                Opens = opens,
                Carts = carts,
                Orders = orders,
                OrderSum = orderSum,
                Buyouts = buyouts,
                BuyoutSum = buyoutSum,
                Wishlists = days.Sum(x => x.AddToWishlistCount),
                StockQuantity = stock?.Quantity ?? 0,
                InWayToClient = stock?.InWayToClient ?? 0,
                InWayFromClient = stock?.InWayFromClient ?? 0,
                SizesTotal = sizesTotal,
                SizesInStock = sizesInStock,
                SizeStocks = stock?.Sizes ?? [],
                Price = price?.Price ?? 0,
                DiscountedPrice = discountedPrice,
                ClubDiscountedPrice = price?.ClubDiscountedPrice ?? 0,
                MarketplaceDiscountRate = 0,
                OpenToCartRate = Divide(carts, opens),
                CartToOrderRate = Divide(orders, carts),
                BuyoutRate = Divide(buyouts, orders),
                OrdersDelta = old is null ? 0 : orders - old.Orders,
                OrderSumDelta = old is null ? 0 : orderSum - old.OrderSum,
                StockDelta = old is null ? 0 : (stock?.Quantity ?? 0) - old.StockQuantity,
                Days = days
            };
        }

        // Ids are united across sources. Non-positive ids are removed, and Distinct keeps one row
        // per id. Rows are ordered by order sum, then order count, both descending, then by
        // display name ignoring case.
        var rows = cardByNm.Keys.Concat(stockByNm.Keys)
            .Concat(funnelByNm.Keys)
            .Where(x => x > 0)
            .Distinct()
            .Select(Build)
            .OrderByDescending(x => x.OrderSum)
            .ThenByDescending(x => x.Orders)
            .ThenBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Profit is summed only over rows that have profit data. HasProfitData is true if any row
        // has it.
        return new OperationalReport
        {
            Rows = rows,
            Orders = rows.Sum(x => x.Orders),
            OrderSum = rows.Sum(x => x.OrderSum),
            Buyouts = rows.Sum(x => x.Buyouts),
            BuyoutSum = rows.Sum(x => x.BuyoutSum),
            StockQuantity = rows.Sum(x => x.StockQuantity),
            InWayToClient = rows.Sum(x => x.InWayToClient),
            InWayFromClient = rows.Sum(x => x.InWayFromClient),
            Opens = rows.Sum(x => x.Opens),
            Carts = rows.Sum(x => x.Carts),
            AdSpend = rows.Sum(x => x.AdSpend),
            Profit = rows.Where(x => x.HasProfitData).Sum(x => x.Profit),
            HasProfitData = rows.Any(x => x.HasProfitData)
        };
    }

    /// <summary>
    /// Changes the rows of source in place and returns a copy of the report in which only AdSpend,
    /// Profit and HasProfitData are recomputed. Other totals, such as Orders, stay as they were in
    /// source.
    /// </summary>
    public OperationalReport Enrich(
        OperationalReport source,
        IReadOnlyCollection<MarketplaceProductMetric> economics,
        IReadOnlyCollection<OperationalAdvertisingMetric> advertising,
        IReadOnlyCollection<MarketplaceProductMetric>? referenceEconomics = null,
        decimal configuredTaxRate = 0)
    {
        // Economics are keyed by ProductId, ignoring case. Blank ids are skipped, and when an id
        // repeats, the last entry wins.
        var economicsById = economics.Where(x => !string.IsNullOrWhiteSpace(x.ProductId))
            .GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        var advertisingById = MergeAdvertising(advertising);
        // Reference economics use the same keying, and the last entry wins. CalculateMarketplace
        // instead aggregates duplicates.
        var referenceById = (referenceEconomics ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x.ProductId))
            .GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        foreach (var row in source.Rows)
        {
            // A row with a blank ProductId is looked up by its NmId written as invariant digits.
            var productId = string.IsNullOrWhiteSpace(row.ProductId)
                ? row.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : row.ProductId;
            if (economicsById.TryGetValue(productId, out var metric))
            {
                // Brand, category and store are filled only when blank, so names already taken
                // from cards or the funnel are kept.
                if (string.IsNullOrWhiteSpace(row.BrandName)) row.BrandName = metric.Brand;
                if (string.IsNullOrWhiteSpace(row.Category)) row.Category = metric.Category;
                if (string.IsNullOrWhiteSpace(row.StoreName)) row.StoreName = metric.StoreName;
                // A zero SalesUnits falls back to Buyouts, and a zero SalesAmount falls back to
                // Revenue.
                row.SalesUnits = metric.SalesUnits == 0 ? metric.Buyouts : metric.SalesUnits;
                row.SalesAmount = metric.SalesAmount == 0 ? metric.Revenue : metric.SalesAmount;
                // A positive funnel OrderSum takes precedence over the economics order amount.
                row.OrderAmount = row.OrderSum > 0 ? row.OrderSum : metric.OrderAmount;
                // A negative marketplace discount is stored as 0.
                row.MarketplaceDiscountAmount = Math.Max(0, metric.MarketplaceDiscount);
                // The with expression keeps the context's other flags and sets only the discount
                // flag. The flag is true only when there is financial data and a positive sales
                // amount.
                row.CalculationContext = (row.CalculationContext ?? new()) with
                {
                    HasMarketplaceDiscount = metric.HasFinancialData && row.SalesAmount > 0
                };
                row.MarketplacePayout = metric.Payout;
                row.CostOfGoods = metric.CostOfGoods;
                row.UnitCost = metric.UnitCost;
                // For Wildberries, advertising is subtracted from own expenses. See
                // OperatingExpenses.
                row.OwnExpenses = OperatingExpenses(metric);
                row.Tax = metric.Tax;
                row.TaxBase = metric.TaxBase;
                row.Logistics = metric.Logistics;
                row.Commission = metric.Commission;
                row.Acquiring = metric.Acquiring;
                row.Storage = metric.Storage;
                row.Roi = metric.Roi;
                // Media spend is taken only for Wildberries metrics; any other marketplace gets 0.
                row.WbMediaSpend = metric.Marketplace == MarketplaceKind.Wildberries ? metric.WbPromotion : 0;
                row.Profit = metric.EffectiveProfit;
                // Example: profit 300 on sales of 1200 gives a margin of 0.25. Zero sales give 0
                // rather than a division error.
                row.Margin = row.SalesAmount == 0 ? 0 : metric.EffectiveProfit / row.SalesAmount;
                row.HasProfitData = metric.HasProfitabilityData || metric.HasFinancialData;
            }

            // The tax rate is set on every row, matched or not, and a negative rate is stored as
            // 0.
            row.ConfiguredTaxRate = Math.Max(0, configuredTaxRate);
            // Reference economics and advertising are applied whether or not an economics entry
            // matched.
            if (referenceById.TryGetValue(productId, out var reference)) ApplyReferenceEconomics(row, reference);
            if (advertisingById.TryGetValue(productId, out var product))
            {
                ApplyAdvertising(row, product);
            }
        }

        // Only these three totals depend on Enrich's changes. Profit counts only rows flagged with
        // profit data.
        return source with
        {
            AdSpend = source.Rows.Sum(x => x.AdSpend),
            Profit = source.Rows.Where(x => x.HasProfitData).Sum(x => x.Profit),
            HasProfitData = source.Rows.Any(x => x.HasProfitData)
        };
    }

    /// <summary>
    /// Builds one row per ProductId from economics alone. Stocks, daily metrics, advertising and
    /// reference economics only add to rows for products already present in economics.
    /// ordersAreOperational selects whether OrderSum and Price come from order amounts or from
    /// buyout revenue.
    /// </summary>
    public OperationalReport CalculateMarketplace(
        string marketplace,
        IReadOnlyCollection<MarketplaceProductMetric> economics,
        IReadOnlyDictionary<string, int> stocks,
        IReadOnlyCollection<OperationalAdvertisingMetric> advertising,
        OperationalSnapshot? previous,
        IReadOnlyCollection<MarketplaceDailyMetric>? dailyMetrics = null,
        IReadOnlyCollection<MarketplaceProductMetric>? referenceEconomics = null,
        decimal configuredTaxRate = 0,
        bool ordersAreOperational = false)
    {
        var advertisingById = MergeAdvertising(advertising);
        // All reference entries for one ProductId are summed into a single metric, unlike Enrich,
        // where the last entry wins.
        var referenceById = (referenceEconomics ?? [])
            .Where(x => !string.IsNullOrWhiteSpace(x.ProductId))
            .GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, AggregateReferenceEconomics, StringComparer.OrdinalIgnoreCase);
        // Daily metrics are grouped by product and then by date, in ascending date order. A day
        // counts as having funnel data when every row for that day carries the Funnel flag, or
        // when it has any opens or carts. The day's OrderSum is taken from revenue.
        var dailyById = (dailyMetrics ?? [])
            .GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => x.GroupBy(row => row.Date)
                    .OrderBy(day => day.Key)
                    .Select(day =>
                    {
                        return new SalesFunnelDay
                        {
                            Date = day.Key,
                            HasFunnel = day.All(row => row.Availability.HasFlag(DailyMetricAvailability.Funnel))
                                        || day.Sum(row => row.Opens) > 0
                                        || day.Sum(row => row.Carts) > 0,
                            OpenCount = day.Sum(row => row.Opens),
                            CartCount = day.Sum(row => row.Carts),
                            OrderCount = day.Sum(row => row.Orders),
                            OrderSum = day.Sum(row => row.Revenue),
                            BuyoutCount = day.Sum(row => row.Buyouts)
                        };
                    })
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);
        // Only snapshot rows for this marketplace are used, compared ignoring case. They are keyed
        // by ProductId, or by NmId digits when ProductId is blank, so that rows from Calculate,
        // keyed by NmId, match here too.
        var previousById = previous?.Rows
            .Where(x => string.Equals(x.Marketplace, marketplace, StringComparison.OrdinalIgnoreCase))
            .GroupBy(
                x => string.IsNullOrWhiteSpace(x.ProductId)
                    ? x.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : x.ProductId,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, OperationalSnapshotRow>(StringComparer.OrdinalIgnoreCase);
        var configuredTax = Math.Max(0, configuredTaxRate);
        // Sums every economics entry for one ProductId into one row. Text fields take the first
        // non-blank value. The title falls back to the ProductId itself.
        OperationalProductRow Build(IGrouping<string, MarketplaceProductMetric> group)
        {
            var rows = group.ToArray();
            var productId = group.Key;
            var orders = rows.Sum(x => x.Orders);
            var buyouts = rows.Sum(x => x.Buyouts);
            var revenue = rows.Sum(x => x.Revenue);
            // Example: two entries with OrderAmount 1000 and 500 and Revenue 800 and 300 give an
            // OrderSum of 1500 when ordersAreOperational is set, and 1100 otherwise.
            var orderSum = ordersAreOperational
                ? rows.Sum(x => x.OrderAmount)
                : revenue;
            // A missing stock entry gives 0, and missing daily data gives no days, so opens and
            // carts are 0.
            var stock = stocks.GetValueOrDefault(productId);
            var daily = dailyById.GetValueOrDefault(productId, []);
            previousById.TryGetValue(productId, out var old);
            // NumberStyles.None accepts only plain digits, so "12345" becomes 12345, while "AB-12"
            // or " 12" becomes 0. Price is an average: revenue 3000 over 4 buyouts gives 750.
            // CartToOrderRate divides all orders by funnel carts. Roi divides effective profit by
            // cost of goods plus external expenses. CalculationContext stays null unless some
            // entry has a positive marketplace discount.
            var operational = new OperationalProductRow
            {
                NmId = int.TryParse(productId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var nm) ? nm : 0,
                ProductId = productId,
                Marketplace = marketplace,
                Title = rows.Select(x => x.ProductName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? productId,
                VendorCode = rows.Select(x => x.Article).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "",
                BrandName = rows.Select(x => x.Brand).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "",
                Category = rows.Select(x => x.Category).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "",
                StoreName = rows.Select(x => x.StoreName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "",
                Orders = orders,
                OrderSum = orderSum,
                Buyouts = buyouts,
                BuyoutSum = revenue,
                Opens = daily.Sum(day => day.OpenCount),
                Carts = daily.Sum(day => day.CartCount),
                OpenToCartRate = Divide(daily.Sum(day => day.CartCount), daily.Sum(day => day.OpenCount)),
                CartToOrderRate = Divide(orders, daily.Sum(day => day.CartCount)),
                StockQuantity = stock,
                Price = ordersAreOperational ? Divide(orderSum, orders) : Divide(revenue, buyouts),
                DiscountedPrice = ordersAreOperational ? Divide(orderSum, orders) : Divide(revenue, buyouts),
                BuyoutRate = Divide(buyouts, orders),
                OrdersDelta = old is null ? 0 : orders - old.Orders,
                OrderSumDelta = old is null ? 0 : orderSum - old.OrderSum,
                StockDelta = old is null ? 0 : stock - old.StockQuantity,
                MarketplacePayout = rows.Sum(x => x.Payout),
                MarketplaceDiscountAmount = rows.Sum(x => x.MarketplaceDiscount),
                CalculationContext = rows.Any(x => x.MarketplaceDiscount > 0)
                    ? new OperationalCalculationContext { HasMarketplaceDiscount = true }
                    : null,
                WbMediaSpend = rows.Where(x => x.Marketplace == MarketplaceKind.Wildberries)
                    .Sum(x => x.WbPromotion),
                SalesUnits = rows.Sum(x => x.SalesUnits == 0 ? x.Buyouts : x.SalesUnits),
                SalesAmount = rows.Sum(x => x.SalesAmount == 0 ? x.Revenue : x.SalesAmount),
                OrderAmount = rows.Sum(x => x.OrderAmount == 0 ? x.Revenue : x.OrderAmount),
                CostOfGoods = rows.Sum(x => x.CostOfGoods),
                UnitCost = OperationalEconomicsReference.WeightedUnitCost(rows),
                OwnExpenses = rows.Sum(OperatingExpenses),
                Tax = rows.Sum(x => x.Tax),
                TaxBase = rows.Sum(x => x.TaxBase),
                Logistics = rows.Sum(x => x.Logistics),
                Commission = rows.Sum(x => x.Commission),
                Acquiring = rows.Sum(x => x.Acquiring),
                Storage = rows.Sum(x => x.Storage),
                Roi = Divide(rows.Sum(x => x.EffectiveProfit), rows.Sum(x => x.CostOfGoods + x.ExternalExpenses)),
                Profit = rows.Sum(x => x.EffectiveProfit),
                HasProfitData = rows.Any(x => x.HasProfitabilityData || x.HasFinancialData),
                ConfiguredTaxRate = configuredTax,
                Days = daily
            };
            if (referenceById.TryGetValue(productId, out var reference)) ApplyReferenceEconomics(operational, reference);
            // Here margin is profit over revenue, not over sales amount as in Enrich. It is 0 when
            // the row has no profit data or no revenue.
            operational.Margin = operational.HasProfitData && revenue != 0 ? operational.Profit / revenue : 0;
            // Advertising is applied last and sets the row's AdSpend, which the report total below
            // sums.
            if (advertisingById.TryGetValue(productId, out var ad))
            {
                ApplyAdvertising(operational, ad);
            }

            return operational;
        }

        // Entries with blank or synthetic ProductIds are excluded before grouping, so they produce
        // no rows. The ordering is the same as in Calculate.
        var rows = economics.Where(x => !string.IsNullOrWhiteSpace(x.ProductId))
            .Where(x => !MarketplaceSyntheticProducts.IsSynthetic(x.ProductId))
            .GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(Build)
            .OrderByDescending(x => x.OrderSum)
            .ThenByDescending(x => x.Orders)
            .ThenBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Unlike Calculate, in-way-to-client and in-way-from-client totals are not summed here.
        return new OperationalReport
        {
            Rows = rows,
            Orders = rows.Sum(x => x.Orders),
            OrderSum = rows.Sum(x => x.OrderSum),
            Buyouts = rows.Sum(x => x.Buyouts),
            BuyoutSum = rows.Sum(x => x.BuyoutSum),
            StockQuantity = rows.Sum(x => x.StockQuantity),
            Opens = rows.Sum(x => x.Opens),
            Carts = rows.Sum(x => x.Carts),
            AdSpend = rows.Sum(x => x.AdSpend),
            Profit = rows.Where(x => x.HasProfitData).Sum(x => x.Profit),
            HasProfitData = rows.Any(x => x.HasProfitData)
        };
    }

    /// <summary>
    /// Keeps only the identity fields plus orders, order sum, stock and discounted price. These are
    /// what the next run needs to match rows and compute deltas.
    /// </summary>
    public static OperationalSnapshot CreateSnapshot(OperationalReport report, DateTimeOffset capturedAt) => new()
    {
        CapturedAt = capturedAt,
        Rows = report.Rows.Select(x => new OperationalSnapshotRow
        {
            NmId = x.NmId,
            ProductId = x.ProductId,
            Marketplace = x.Marketplace,
            Orders = x.Orders,
            OrderSum = x.OrderSum,
            StockQuantity = x.StockQuantity,
            DiscountedPrice = x.DiscountedPrice
        }).ToArray()
    };

    /// <summary>
    /// Decimal division by zero throws. This returns 0 instead, so rates for products with no
    /// activity read as 0.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) =>
        denominator == 0 ? 0 : numerator / denominator;

    /// <summary>
    /// Zeros and negative values count as missing rather than as prices, so they do not pull the
    /// average down.
    /// </summary>
    private static decimal PositiveAverage(IEnumerable<decimal> values)
    {
        var positive = values.Where(x => x > 0).ToArray();
        return positive.Length == 0 ? 0 : positive.Average();
    }

    /// <summary>
    /// Example for Wildberries: external expenses 500 with advertising 200 gives 300, and
    /// advertising 600 gives 0, not a negative value. Other marketplaces return external expenses
    /// unchanged.
    /// </summary>
    private static decimal OperatingExpenses(MarketplaceProductMetric metric) => metric.Marketplace == MarketplaceKind.Wildberries
        ? Math.Max(0, metric.ExternalExpenses - metric.AdvertisingTotal)
        : metric.ExternalExpenses;

    /// <summary>
    /// Called with a group that comes from GroupBy, which is never empty, so First always has an
    /// element. Per-entry SalesUnits and SalesAmount fall back to Buyouts and Revenue when zero,
    /// before summing.
    /// </summary>
    private static MarketplaceProductMetric AggregateReferenceEconomics(
        IEnumerable<MarketplaceProductMetric> source)
    {
        var rows = source.ToArray();
        return new MarketplaceProductMetric
        {
            Marketplace = rows.First().Marketplace,
            ProductId = rows.First().ProductId,
            Buyouts = rows.Sum(row => row.Buyouts),
            Returns = rows.Sum(row => row.Returns),
            Cancellations = rows.Sum(row => row.Cancellations),
            SalesUnits = rows.Sum(row => row.SalesUnits == 0 ? row.Buyouts : row.SalesUnits),
            SalesAmount = rows.Sum(row => row.SalesAmount == 0 ? row.Revenue : row.SalesAmount),
            RealizationAmount = rows.Sum(row => row.RealizationAmount),
            Payout = rows.Sum(row => row.Payout),
            Tax = rows.Sum(row => row.Tax),
            Logistics = rows.Sum(row => row.Logistics),
            Commission = rows.Sum(row => row.Commission),
            Acquiring = rows.Sum(row => row.Acquiring),
            CostOfGoods = rows.Sum(row => row.CostOfGoods),
            UnitCost = OperationalEconomicsReference.WeightedUnitCost(rows),
            HasFinancialData = rows.Any(row => row.HasFinancialData),
            HasProfitabilityData = rows.Any(row => row.HasProfitabilityData)
        };
    }

    /// <summary>
    /// ReferenceSalesUnits prefers positive Buyouts and falls back to SalesUnits. This is the
    /// reverse of the preference used for the row's own SalesUnits. HasReferenceEconomics is true
    /// when the reference has either kind of data.
    /// </summary>
    private static void ApplyReferenceEconomics(OperationalProductRow row, MarketplaceProductMetric reference)
    {
        row.ReferenceSalesUnits = reference.Buyouts > 0 ? reference.Buyouts : reference.SalesUnits;
        row.ReferenceBuyouts = reference.Buyouts;
        row.ReferenceReturns = reference.Returns;
        row.ReferenceCancellations = reference.Cancellations;
        row.ReferenceSalesAmount = reference.SalesAmount == 0 ? reference.Revenue : reference.SalesAmount;
        row.ReferenceRealizationAmount = reference.RealizationAmount;
        row.ReferencePayout = reference.Payout;
        row.ReferenceTax = reference.Tax;
        row.ReferenceLogistics = reference.Logistics;
        row.ReferenceCommission = reference.Commission;
        row.ReferenceAcquiring = reference.Acquiring;
        row.ReferenceCostOfGoods = reference.CostOfGoods;
        row.ReferenceUnitCost = reference.UnitCost;
        row.HasReferenceEconomics = reference.HasFinancialData || reference.HasProfitabilityData;
    }

    /// <summary>
    /// Combines advertising entries per ProductId, ignoring case; blank ids are skipped. When an
    /// entry has attribution but both its direct and associated orders are 0, its total orders
    /// count as direct. For example, 5 orders with 0 direct and 0 associated add 5 direct orders.
    /// The merged metric has attribution only if every entry has it.
    /// </summary>
    private static IReadOnlyDictionary<string, OperationalAdvertisingMetric> MergeAdvertising(
        IEnumerable<OperationalAdvertisingMetric> source) =>
        source.Where(x => !string.IsNullOrWhiteSpace(x.ProductId))
            .GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x =>
                {
                    var rows = x.ToArray();
                    return new OperationalAdvertisingMetric
                    {
                        ProductId = x.Key,
                        ProductName = rows.Select(y => y.ProductName).FirstOrDefault(y => !string.IsNullOrWhiteSpace(y)) ?? "",
                        Impressions = rows.Sum(y => y.Impressions),
                        Clicks = rows.Sum(y => y.Clicks),
                        Baskets = rows.Sum(y => y.Baskets),
                        Orders = rows.Sum(y => y.Orders),
                        DirectOrders = rows.Sum(y => y.HasOrderAttribution && y.DirectOrders + y.AssociatedOrders == 0 ? y.Orders : y.DirectOrders),
                        AssociatedOrders = rows.Sum(y => y.AssociatedOrders),
                        HasOrderAttribution = rows.All(y => y.HasOrderAttribution),
                        Revenue = rows.Sum(y => y.Revenue),
                        OrderedAmount = rows.Sum(y => y.OrderedAmount),
                        Spend = rows.Sum(y => y.Spend),
                        Breakdowns = MergeAdvertisingBreakdowns(rows)
                    };
                },
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sums the breakdowns from all entries of one product by segment, ordered by the segment's
    /// enum value.
    /// </summary>
    private static IReadOnlyList<OperationalAdvertisingBreakdown> MergeAdvertisingBreakdowns(
        IReadOnlyCollection<OperationalAdvertisingMetric> source) =>
        source.SelectMany(ExpandAdvertisingBreakdowns)
            .GroupBy(item => item.Segment)
            .Select(group => new OperationalAdvertisingBreakdown
            {
                Segment = group.Key,
                Impressions = group.Sum(item => item.Impressions),
                Clicks = group.Sum(item => item.Clicks),
                Baskets = group.Sum(item => item.Baskets),
                DirectOrders = group.Sum(item => item.DirectOrders),
                AssociatedOrders = group.Sum(item => item.AssociatedOrders),
                Revenue = group.Sum(item => item.Revenue),
                OrderedAmount = group.Sum(item => item.OrderedAmount),
                Spend = group.Sum(item => item.Spend)
            })
            .OrderBy(item => item.Segment)
            .ToArray();

    private static IEnumerable<OperationalAdvertisingBreakdown> ExpandAdvertisingBreakdowns(
        OperationalAdvertisingMetric source)
    {
        // Explicit breakdowns are used as given. Without them, the metric's full totals are copied
        // into every segment flagged in SegmentFlags except None, so a metric flagged for two
        // segments adds its whole spend to both. Segment sums can then exceed the product total.
        if (source.Breakdowns.Count > 0) return source.Breakdowns;
        // This is the same direct-order rule MergeAdvertising uses for product totals.
        var directOrders = source.HasOrderAttribution && source.DirectOrders + source.AssociatedOrders == 0
            ? source.Orders
            : source.DirectOrders;
        // Enum.GetValues lists every declared segment. HasFlag keeps those whose bits are set in
        // SegmentFlags.
        return Enum.GetValues<OperationalAdvertisingSegment>()
            .Where(segment => segment != OperationalAdvertisingSegment.None &&
                              source.SegmentFlags.HasFlag(segment))
            .Select(segment => new OperationalAdvertisingBreakdown
            {
                Segment = segment,
                Impressions = source.Impressions,
                Clicks = source.Clicks,
                Baskets = source.Baskets,
                DirectOrders = directOrders,
                AssociatedOrders = source.AssociatedOrders,
                Revenue = source.Revenue,
                OrderedAmount = source.OrderedAmount,
                Spend = source.Spend
            });
    }

    /// <summary>
    /// Overwrites every advertising field on the row. The with expression keeps the context's other
    /// flags, such as the discount flag set earlier, and sets only the attribution flag.
    /// </summary>
    private static void ApplyAdvertising(OperationalProductRow row, OperationalAdvertisingMetric advertising)
    {
        row.AdImpressions = advertising.Impressions;
        row.AdClicks = advertising.Clicks;
        row.AdBaskets = advertising.Baskets;
        row.AdOrders = advertising.Orders;
        row.AdDirectOrders = advertising.DirectOrders;
        row.AdAssociatedOrders = advertising.AssociatedOrders;
        row.CalculationContext = (row.CalculationContext ?? new()) with
        {
            HasAdvertisingAttribution = advertising.HasOrderAttribution
        };
        row.AdRevenue = advertising.Revenue;
        row.AdOrderedAmount = advertising.OrderedAmount;
        row.AdSpend = advertising.Spend;
        row.AdvertisingBreakdowns = advertising.Breakdowns;
    }
}
