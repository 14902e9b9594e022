/*
 * Turns one product row into a set of article metrics and merges several such sets into one.
 * Calculate sends rows that the period calculator can split by day to that calculator, and all
 * other rows to CalculateSingle. CalculateSingle works out prices, the marketplace discount,
 * per-unit costs, forecast profit, breakeven, advertising and funnel ratios. Aggregate sums counts
 * and money, weights per-unit values by forecast sales, and keeps a nullable total only when every
 * input row has it. The division helpers return 0 or null on a zero denominator instead of
 * throwing.
 */
using System.Runtime.CompilerServices;

namespace SelmeBex.Domain.Operational;

public static class OperationalArticleMetricCalculator
{
    /// <summary>
    /// OperationalPeriodMetricCalculator.CanAggregateDays alone decides the path, so both branches
    /// must return the same shape of values.
    /// </summary>
    public static OperationalArticleMetricValues Calculate(OperationalProductRow product)
    {
        return OperationalPeriodMetricCalculator.CanAggregateDays(product)
            ? OperationalPeriodMetricCalculator.Calculate(product)
            : CalculateSingle(product);
    }

    /// <summary>
    /// Each product-level total has a fallback. When context trading days exist, daily sums replace
    /// the product totals for sales, amount, discount and returns.
    /// </summary>
    internal static OperationalArticleMetricValues CalculateSingle(OperationalProductRow product)
    {
        // days is null when there is no context or the context has no trading days. Later steps
        // test this null to choose between the per-day path and the product-total path.
        var days = product.CalculationContext?.TradingDays is null ? null : OperationalTradingFacts.ForPeriod(product.CalculationContext);
        // A zero figure falls back to the buyout figure, so SalesUnits 0 with Buyouts 7 gives 7. A
        // genuine zero is treated the same way.
        var sales = product.SalesUnits == 0 ? product.Buyouts : product.SalesUnits;
        var amount = product.SalesAmount == 0 ? product.BuyoutSum : product.SalesAmount;
        var orderAmount = product.OrderAmount == 0 ? product.OrderSum : product.OrderAmount;
        if (days is not null)
        {
            // Missing daily values count as 0. An empty day array sets both sales and amount to 0
            // and overrides the product totals.
            sales = days.Sum(static day => day.Sales ?? 0);
            amount = days.Sum(static day => day.SalesAmount ?? 0);
        }
        // Reference cost fields are used only with a positive reference unit count. That count is
        // then the divisor for every per-unit cost below.
        var historicalReference = product.HasReferenceEconomics && product.ReferenceSalesUnits > 0;
        // Negative sales are floored at 0, so costs are never divided by a negative count.
        var referenceUnits = historicalReference ? product.ReferenceSalesUnits : Math.Max(0, sales);
        var tax = historicalReference ? product.ReferenceTax : product.Tax;
        var logistics = historicalReference ? product.ReferenceLogistics : product.Logistics;
        var commission = historicalReference ? product.ReferenceCommission : product.Commission;
        var acquiring = historicalReference ? product.ReferenceAcquiring : product.Acquiring;
        var costOfGoods = historicalReference ? product.ReferenceCostOfGoods : product.CostOfGoods;
        // With orders and an order amount, this is the average order price, e.g. 12000 / 10 =
        // 1200. Otherwise it is the first positive of DiscountedPrice and Price, or 0 when neither
        // is positive.
        var priceBeforeSpp = product.Orders > 0 && orderAmount > 0
            ? orderAmount / product.Orders
            : FirstPositive(product.DiscountedPrice, product.Price);
        // Trading days are passed as price history only for the one marketplace name checked here,
        // ignoring case. For any other marketplace, AtEndOfPeriod sees only the seller price
        // observations.
        var priceHistory = string.Equals(
            product.Marketplace,
            "Wildberries",
            StringComparison.OrdinalIgnoreCase)
            ? product.CalculationContext?.TradingDays ?? []
            : [];
        // The result may be null. Its Price and FromOrders feed SellerDiscountedPrice and its
        // flag, and serve as the price fallback when there are no orders.
        var sellerPriceValue = OperationalSellerPriceHistory.AtEndOfPeriod(
            product.CalculationContext?.SellerPriceObservations ?? [],
            priceHistory,
            product.CalculationContext?.To);
        var sellerDiscountedPrice = sellerPriceValue?.Price;
        // Only days with orders count toward the after-discount price. When days is null this
        // stays null.
        var orderedDays = days?.Where(static day => day.Orders > 0).ToArray();
        // This value is set only when every ordered day reports OrderAfterSppAmount. For example,
        // 900 + 1800 over 1 + 2 orders gives 900.
        var priceAfterSpp = orderedDays is { Length: > 0 } && orderedDays.All(static day => day.OrderAfterSppAmount.HasValue)
            ? orderedDays.Sum(static day => day.OrderAfterSppAmount!.Value) / orderedDays.Sum(static day => day.Orders)
            : (decimal?)null;
        // The period rate is 1 minus the after-discount amount over the order amount, clamped to
        // 0..1, e.g. 1 − 2700 / 3000 = 0.1. orderedDays is non-null here because priceAfterSpp is
        // set.
        var periodDiscountRate = priceAfterSpp is not null && orderedDays!.Sum(static day => day.OrderAmount) > 0
            ? Math.Clamp(1 - orderedDays!.Sum(static day => day.OrderAfterSppAmount!.Value) / orderedDays.Sum(static day => day.OrderAmount), 0, 1)
            : (decimal?)null;
        // With days, the period rate is used, or else the context's known rate; the context is
        // non-null because days came from it. Without days, the rate is discount amount / sales
        // amount when a discount amount or the context flag exists and the amount is positive.
        // Otherwise the product rate is used when it is positive and historical economics are not
        // required, or when the context flag is set. In every other case the rate is null.
        var discountRate = days is not null
            ? periodDiscountRate ?? product.CalculationContext!.KnownMarketplaceDiscountRate
            : (product.MarketplaceDiscountAmount > 0 || product.CalculationContext?.HasMarketplaceDiscount == true) && amount > 0
                ? Math.Clamp(product.MarketplaceDiscountAmount / amount, 0, 1)
                : product.MarketplaceDiscountRate > 0 && product.CalculationContext?.RequireHistoricalEconomics != true ||
                  product.CalculationContext?.HasMarketplaceDiscount == true
                    ? Math.Clamp(product.MarketplaceDiscountRate, 0, 1)
                    : (decimal?)null;
        // The computed after-discount price wins. Otherwise the order price, or the seller price
        // when there are no orders, is scaled by 1 − rate, e.g. 1200 × (1 − 0.25) = 900. A null
        // rate or seller price gives null.
        var reportedPriceBeforeSpp = priceAfterSpp ?? (product.Orders > 0 ? priceBeforeSpp : sellerDiscountedPrice) * (1 - discountRate);
        var buyoutRate = ReferenceBuyoutRate(product);
        // The buyout rate counts as complete unless historical economics are required. When they
        // are required, it needs reference economics with a nonzero buyout + return + cancellation
        // total.
        var historicalDataComplete = product.CalculationContext?.RequireHistoricalEconomics != true ||
            product.HasReferenceEconomics && product.ReferenceBuyouts + product.ReferenceReturns + product.ReferenceCancellations > 0;
        // With zero orders the forecast is simply zero, so missing history does not block it.
        var hasForecastData = historicalDataComplete || product.Orders == 0;
        var hasOrderData = product.CalculationContext?.HasCompleteOrderHistory ?? true;
        // The forecast is dropped when order history is incomplete. It is also dropped when a
        // multi-day range with both bounds set could not be split by day.
        if (!hasOrderData || product.CalculationContext is { IsDay: false, From: not null, To: not null } &&
            !OperationalPeriodMetricCalculator.CanAggregateDays(product))
        {
            hasForecastData = false;
        }
        var rate = Math.Clamp(buyoutRate, 0, 1);
        // Forecast units are orders times the clamped buyout rate, e.g. 10 × 0.8 = 8.
        var forecastOrders = Math.Max(0, product.Orders) * rate;
        var forecastSales = forecastOrders * priceBeforeSpp;
        // Media spend is added to ad spend, and the total is floored at 0.
        var advertisingSpend = Math.Max(0, product.AdSpend + product.WbMediaSpend);
        // Divide returns 0 for zero reference units, so these per-unit costs become 0 rather than
        // failing.
        var taxRate = Divide(tax, referenceUnits);
        var logisticsRate = Divide(logistics, referenceUnits);
        var commissionRate = CommissionRate(
            historicalReference,
            product.ReferenceSalesAmount,
            commission,
            acquiring,
            referenceUnits,
            priceBeforeSpp);
        // CommissionRate is a share of revenue. Multiplying by price gives money per unit, e.g.
        // 0.02 × 1200 = 24.
        var acquiringRate = commissionRate * priceBeforeSpp;
        // Unit cost is chosen in order: ReferenceUnitCost, then UnitCost, then cost of goods per
        // reference unit.
        var additionalCost = product.ReferenceUnitCost > 0
            ? product.ReferenceUnitCost
            : product.UnitCost > 0 ? product.UnitCost : Divide(costOfGoods, referenceUnits);
        // With no forecast units the whole storage total is used as the per-unit figure.
        var storageRate = forecastOrders == 0 ? product.Storage : product.Storage / forecastOrders;
        var ownExpenses = Math.Max(0, product.OwnExpenses);
        var hasEconomics = product.HasProfitData || product.HasReferenceEconomics;
        // When historical economics are required, economics need reference values and a positive
        // unit cost. Otherwise margin and breakeven stay null.
        if (product.CalculationContext?.RequireHistoricalEconomics == true && !historicalReference)
        {
            hasEconomics = false;
        }
        if (product.CalculationContext?.RequireHistoricalEconomics == true && additionalCost <= 0)
        {
            hasEconomics = false;
        }
        // Margin per unit, times forecast units, minus storage and ad spend. Example: (1200 − 100
        // − 60 − 24 − 500) × 8 − 200 − 1000 = 2928. With zero orders it is computed without
        // economics and equals −storage − ad spend.
        var margin = hasForecastData && (product.Orders == 0 || hasEconomics && priceBeforeSpp > 0)
            ? (priceBeforeSpp - logisticsRate - taxRate - acquiringRate - additionalCost) * forecastOrders - product.Storage - advertisingSpend
            : (decimal?)null;
        var marginPerUnit = DivideNullable(margin, forecastOrders);
        // Without attribution only direct orders count. Otherwise direct orders count unless
        // direct + associated is zero, in which case AdOrders is used.
        var adOrders = product.CalculationContext?.HasAdvertisingAttribution == false
            ? product.AdDirectOrders
            : product.AdDirectOrders + product.AdAssociatedOrders == 0
                ? product.AdOrders
                : product.AdDirectOrders;
        // Ad spend is added back, e.g. 2928 + 1000 = 3928. This gives the margin before
        // advertising for the per-order and ratio metrics.
        var baseMargin = margin is { } knownMargin ? knownMargin + advertisingSpend : (decimal?)null;
        var orders = Math.Max(0, product.Orders);
        // Organic clicks are opens minus the paid clicks from the marketplace's two segments,
        // floored at 0.
        var traffic = Math.Max(0, product.Opens - AdvertisingClicks(product));
        // PeriodDays wins when positive. Otherwise the day count is used, and 0 days gives a daily
        // rate of 0.
        var periodDays = product.PeriodDays > 0 ? product.PeriodDays : product.Days.Count;
        var daily = periodDays == 0 ? 0m : forecastOrders / periodDays;
        var hasFunnelCoverage = product.HasFunnelCoverage;
        // With no day rows all orders count. Otherwise only orders on days with funnel data count,
        // so the order conversion matches the covered carts.
        var funnelOrders = product.Days.Count == 0 ? orders : product.Days.Where(static day => day.HasFunnel).Sum(static day => day.OrderCount);
        // Advertising spend per forecast unit, e.g. 1000 / 8 = 125.
        var advertisingSpendPerUnit = forecastOrders == 0 ? 0m : advertisingSpend / forecastOrders;
        // Breakeven is per-unit costs divided by the share left after commission. Example: (500 +
        // 100 + 60 + 25 + 125) / (1 − 0.02) ≈ 826.53. The check commissionRate < 1 keeps the
        // divisor from reaching zero.
        var breakevenPrice = hasEconomics && hasForecastData && commissionRate < 1
            ? (additionalCost + logisticsRate + taxRate + storageRate + advertisingSpendPerUnit) / (1 - commissionRate)
            : (decimal?)null;
        // Return, amount and cancellation totals are set only when every day reports them. The
        // availability flags default to true when there is no context.
        var values = new OperationalArticleMetricValues
        {
            ActualOrders = Math.Max(0, product.Orders),
            ActualOrderAmount = orderAmount,
            ActualBuyouts = Math.Max(0, sales), ActualBuyoutAmount = Math.Max(0, amount),
            HasActualSales = OperationalSalesAvailability.HasSales(product, amount: false),
            HasActualSalesAmount = OperationalSalesAvailability.HasSales(product, amount: true),
            ActualReturns = days is { Length: > 0 } && days.All(static day => day.Returns.HasValue)
                ? days.Sum(static day => day.Returns!.Value)
                : null,
            ActualReturnAmount = days is { Length: > 0 } && days.All(static day => day.ReturnAmount.HasValue)
                ? days.Sum(static day => day.ReturnAmount!.Value)
                : null,
            ActualCancellations = days is { Length: > 0 } && days.All(static day => day.Cancellations.HasValue)
                ? days.Sum(static day => day.Cancellations!.Value)
                : null,
            HasFunnelData = hasFunnelCoverage,
            FunnelOrders = funnelOrders,
            HasStockData = product.CalculationContext?.HasStockAtPeriodEnd ?? true,
            HasTransitData = product.CalculationContext?.HasTransitAtPeriodEnd ?? true,
            HasEconomics = hasEconomics, HasForecastData = hasForecastData,
            HasBuyoutRate = historicalDataComplete,
            HasOrderData = hasOrderData,
            AdvertisingIsEstimated = product.CalculationContext?.AdvertisingIsEstimated == true,
            HasAdvertisingStatistics = product.CalculationContext?.HasAdvertisingStatistics ?? true,
            HasAdvertisingTrafficStatistics = product.CalculationContext?.HasAdvertisingTrafficStatistics ?? true,
            HasAdvertisingAttribution = product.CalculationContext?.HasAdvertisingAttribution ?? true,
            AdOrdersShare = product.CalculationContext?.HasAdvertisingAttribution == false
                ? null
                : DivideNullable(adOrders, orders),
            BreakevenPrice = breakevenPrice,
            ForecastSales = forecastOrders,
            ForecastSalesBeforeSpp = forecastOrders * priceBeforeSpp,
            PriceBeforeSpp = priceBeforeSpp,
            SellerDiscountedPrice = sellerDiscountedPrice,
            SellerDiscountedPriceFromOrders = sellerPriceValue?.FromOrders == true,
            PriceAfterSpp = reportedPriceBeforeSpp,
            MarketplaceDiscountRate = discountRate,
            BuyoutRate = rate,
            EffectiveAdvertisingSpend = advertisingSpend,
            OperatingExpenses = ownExpenses,
            TaxRate = Math.Max(0, product.ConfiguredTaxRate), TaxPerUnit = taxRate,
            LogisticsPerUnit = logisticsRate, CommissionAcquiringPerUnit = acquiringRate,
            CommissionAcquiringRate = commissionRate, StoragePerUnit = storageRate,
            CostPerUnit = additionalCost, StorageTotal = product.Storage, ForecastProfit = margin,
            ForecastProfitPerUnit = marginPerUnit,
            ForecastMargin = DivideNullable(marginPerUnit, priceBeforeSpp),
            Roi = DivideNullable(marginPerUnit, additionalCost),
            BaseMargin = baseMargin,
            BaseMarginRate = DivideNullable(baseMargin, forecastSales),
            BaseMarginPerOrder = DivideNullable(baseMargin, orders),
            MarginPerOrder = DivideNullable(margin, orders),
            MarginPerOrderAfterCpo = product.CalculationContext?.HasAdvertisingAttribution == false
                ? null
                : MarginAfterCpo(DivideNullable(baseMargin, orders), advertisingSpend, adOrders),
            DrrMargin = MarginDrr(advertisingSpend, baseMargin), DailySalesRate = daily,
            DaysOfStock = hasForecastData && product.CalculationContext?.HasStockAtPeriodEnd != false
                ? DivideNullable(product.StockQuantity, daily) : null,
            MarketplaceStock = product.StockQuantity,
            AllStock = product.StockQuantity + product.InWayFromClient + product.InWayToClient,
            DrrSales = Divide(advertisingSpend, forecastSales),
            DrrOrders = Divide(advertisingSpend, priceBeforeSpp * product.Orders),
            Transitions = product.Opens, Carts = product.Carts,
            CartConversion = Divide(product.Carts, product.Opens),
            OrderConversion = Divide(funnelOrders, product.Carts),
            OrganicClicks = traffic, AdImpressions = product.AdImpressions, AdClicks = product.AdClicks,
            AdBaskets = product.AdBaskets, AdOrders = adOrders, AdAssociatedOrders = product.AdAssociatedOrders
        };
        return values;
    }

    /// <summary>
    /// An empty input gives default values. Nullable totals such as profit stay null if any row
    /// lacks them, and per-unit costs are weighted by each row's ForecastSales.
    /// </summary>
    public static OperationalArticleMetricValues Aggregate(IReadOnlyCollection<OperationalArticleMetricValues> rows)
    {
        if (rows.Count == 0) return new OperationalArticleMetricValues();
        var forecastUnits = rows.Sum(static row => row.ForecastSales);
        var forecastBeforeSpp = rows.Sum(static row => row.ForecastSalesBeforeSpp);
        var orders = rows.Sum(static row => row.ActualOrders);
        var orderAmount = rows.Sum(static row => row.ActualOrderAmount);
        var adSpend = rows.Sum(static row => row.EffectiveAdvertisingSpend);
        var margin = rows.All(static row => row.ForecastProfit.HasValue)
            ? rows.Sum(static row => row.ForecastProfit!.Value) : (decimal?)null;
        var marginRate = DivideNullable(margin, forecastUnits);
        // The combined price is total order amount / total orders, or 0 with no orders.
        var priceBeforeSpp = Divide(orderAmount, orders);
        var costPerUnit = WeightedAverage(rows, static row => row.CostPerUnit, static row => row.ForecastSales);
        var storage = rows.Sum(static row => row.StorageTotal);
        var baseMargin = rows.All(static row => row.BaseMargin.HasValue)
            ? rows.Sum(static row => row.BaseMargin!.Value) : (decimal?)null;
        var adOrders = rows.Sum(static row => row.AdOrders);
        var organicClicks = rows.Sum(static row => row.OrganicClicks);
        var daily = rows.Sum(static row => row.DailySalesRate);
        var stock = rows.Sum(static row => row.MarketplaceStock);
        // Funnel totals come only from rows that have funnel data, so rows without coverage do not
        // dilute the conversions.
        var weightedRows = rows.Where(static row => row.HasFunnelData).ToArray();
        var funnelOrders = weightedRows.Sum(static row => row.FunnelOrders);
        var transitions = weightedRows.Sum(static row => row.Transitions);
        var carts = weightedRows.Sum(static row => row.Carts);
        var priceRows = rows.Where(static row => row.ActualOrders > 0).ToArray();
        // The average is weighted by orders over rows that have orders, e.g. (900 × 3 + 1000 × 1)
        // / 4 = 925. Any such row without a price makes it null.
        var priceAfterSpp = priceRows.Length > 0 &&
            priceRows.All(static row => row.PriceAfterSpp.HasValue)
            ? priceRows.Sum(static row => row.PriceAfterSpp!.Value *
                row.ActualOrders) / orders
            : (decimal?)null;
        var discountedRows = rows
            .Where(static row => row.ActualOrders > 0 && row.MarketplaceDiscountRate.HasValue)
            .ToArray();
        // The discount rate is weighted by order amount over rows that have orders and a rate. It
        // is null when any row with orders lacks PriceAfterSpp.
        var discountRate = discountedRows.Length > 0 &&
            !rows.Any(static row => row.ActualOrders > 0 && !row.PriceAfterSpp.HasValue)
            ? Divide(discountedRows.Sum(static row => row.MarketplaceDiscountRate!.Value *
                row.ActualOrderAmount), discountedRows.Sum(static row =>
                row.ActualOrderAmount))
            : (decimal?)null;
        var breakevenRows = rows.Where(static row => row.BreakevenPrice.HasValue).ToArray();
        // When the chosen rows all have zero forecast sales, WeightedAverage returns 0, not null.
        var breakevenPrice = breakevenRows.Length > 0
            ? WeightedAverage(breakevenRows, static row => row.BreakevenPrice!.Value, static row => row.ForecastSales)
            : (decimal?)null;
        // BuyoutRate is recomputed as forecast units / orders, and TaxRate is a plain average. The
        // commission rate is weighted per-unit commission over the combined price, and the seller
        // price is not combined.
        return new OperationalArticleMetricValues
        {
            ActualOrders = orders, ActualOrderAmount = orderAmount,
            ActualBuyouts = rows.Sum(static row => row.ActualBuyouts), ActualBuyoutAmount = rows.Sum(static row => row.ActualBuyoutAmount),
            HasActualSales = rows.All(static row => row.HasActualSales),
            HasActualSalesAmount = rows.All(static row => row.HasActualSalesAmount),
            ActualReturns = rows.All(static row => row.ActualReturns.HasValue)
                ? rows.Sum(static row => row.ActualReturns!.Value) : null,
            ActualReturnAmount = rows.All(static row => row.ActualReturnAmount.HasValue)
                ? rows.Sum(static row => row.ActualReturnAmount!.Value) : null,
            ActualCancellations = rows.All(static row => row.ActualCancellations.HasValue)
                ? rows.Sum(static row => row.ActualCancellations!.Value) : null,
            HasFunnelData = weightedRows.Length > 0, FunnelOrders = funnelOrders,
            HasStockData = rows.All(static row => row.HasStockData),
            HasTransitData = rows.All(static row => row.HasTransitData),
            HasEconomics = rows.All(static row => row.HasEconomics),
            HasForecastData = rows.All(static row => row.HasForecastData),
            HasBuyoutRate = rows.All(static row => row.HasBuyoutRate || row.ActualOrders == 0),
            HasOrderData = rows.All(static row => row.HasOrderData),
            AdvertisingIsEstimated = rows.Any(static row => row.AdvertisingIsEstimated),
            HasAdvertisingStatistics = rows.All(static row => row.HasAdvertisingStatistics),
            HasAdvertisingTrafficStatistics = rows.All(static row => row.HasAdvertisingTrafficStatistics),
            HasAdvertisingAttribution = rows.All(static row => row.HasAdvertisingAttribution),
            AdOrdersShare = DivideNullable(adOrders, orders), BreakevenPrice = breakevenPrice,
            ForecastSales = forecastUnits, ForecastSalesBeforeSpp = forecastBeforeSpp,
            PriceBeforeSpp = priceBeforeSpp,
            SellerDiscountedPrice = null,
            PriceAfterSpp = priceAfterSpp, MarketplaceDiscountRate = discountRate,
            BuyoutRate = Divide(forecastUnits, orders), EffectiveAdvertisingSpend = adSpend,
            OperatingExpenses = rows.Sum(static row => row.OperatingExpenses),
            TaxRate = rows.Average(static row => row.TaxRate),
            TaxPerUnit = WeightedAverage(rows, static row => row.TaxPerUnit, static row => row.ForecastSales),
            LogisticsPerUnit = WeightedAverage(rows, static row => row.LogisticsPerUnit, static row => row.ForecastSales),
            CommissionAcquiringPerUnit = WeightedAverage(rows, static row => row.CommissionAcquiringPerUnit, static row => row.ForecastSales),
            CommissionAcquiringRate = priceBeforeSpp == 0 ? 0 : WeightedAverage(rows, static row => row.CommissionAcquiringPerUnit, static row => row.ForecastSales) / priceBeforeSpp,
            StoragePerUnit = forecastUnits == 0 ? storage : storage / forecastUnits,
            CostPerUnit = costPerUnit, StorageTotal = storage, ForecastProfit = margin,
            ForecastProfitPerUnit = marginRate, ForecastMargin = DivideNullable(margin, forecastBeforeSpp),
            Roi = DivideNullable(marginRate, costPerUnit), BaseMargin = baseMargin,
            BaseMarginRate = DivideNullable(baseMargin, forecastBeforeSpp),
            BaseMarginPerOrder = DivideNullable(baseMargin, orders),
            MarginPerOrder = DivideNullable(margin, orders),
            MarginPerOrderAfterCpo = rows.All(static row => row.HasAdvertisingAttribution)
                ? MarginAfterCpo(DivideNullable(baseMargin, orders), adSpend, adOrders) : null,
            DrrMargin = MarginDrr(adSpend, baseMargin), DailySalesRate = daily,
            DaysOfStock = rows.All(static row => row.HasStockData && row.HasForecastData)
                ? DivideNullable(stock, daily) : null,
            MarketplaceStock = stock, AllStock = rows.Sum(static row => row.AllStock),
            DrrSales = Divide(adSpend, forecastBeforeSpp), DrrOrders = Divide(adSpend, orderAmount),
            Transitions = transitions, Carts = carts,
            CartConversion = Divide(carts, transitions), OrderConversion = Divide(funnelOrders, carts),
            OrganicClicks = organicClicks, AdImpressions = rows.Sum(static row => row.AdImpressions),
            AdClicks = rows.Sum(static row => row.AdClicks), AdBaskets = rows.Sum(static row => row.AdBaskets),
            AdOrders = adOrders,
            AdAssociatedOrders = rows.Sum(static row => row.AdAssociatedOrders)
        };
    }

    /// <summary>
    /// Media spend for the two media segments is shared in proportion to their spend across both.
    /// The CPC segment gets a share relative to AdSpend, and other segments get none. Example:
    /// media 300, segment 600 of 1000 total gives 180.
    /// </summary>
    public static OperationalAdvertisingBreakdown AdvertisingFor(OperationalProductRow product, OperationalAdvertisingSegment segment)
    {
        var breakdown = product.AdvertisingFor(segment);
        var mediaSpend = segment is OperationalAdvertisingSegment.WbUnified or OperationalAdvertisingSegment.WbManual
            ? AllocateWbMedia(product, breakdown.Spend, product.AdvertisingFor(OperationalAdvertisingSegment.WbUnified).Spend + product.AdvertisingFor(OperationalAdvertisingSegment.WbManual).Spend)
            : segment == OperationalAdvertisingSegment.WbCpc ? AllocateWbMedia(product, breakdown.Spend, product.AdSpend) : 0m;
        return breakdown with { Spend = breakdown.Spend + mediaSpend };
    }

    /// <summary>
    /// (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6. A Wednesday gives 2, so the current
    /// Monday is two days back, and the week before runs from 7 to 1 days before it.
    /// </summary>
    public static (DateOnly From, DateOnly To) PreviousCalendarWeek(DateOnly date)
    {
        var daysSinceMonday = ((int)date.DayOfWeek + 6) % 7;
        var currentMonday = date.AddDays(-daysSinceMonday);
        var previousSunday = currentMonday.AddDays(-1);
        var previousMonday = previousSunday.AddDays(-6);
        return (previousMonday, previousSunday);
    }

    /// <summary>
    /// Paid clicks are summed from two segments chosen by marketplace name, ignoring case. Any
    /// other name uses the other pair.
    /// </summary>
    private static decimal AdvertisingClicks(OperationalProductRow product)
    {
        return product.Marketplace.Equals("Ozon", StringComparison.OrdinalIgnoreCase)
            ? product.AdvertisingFor(OperationalAdvertisingSegment.OzonSearch).Clicks +
              product.AdvertisingFor(OperationalAdvertisingSegment.OzonSearchAndRecommendations).Clicks
            : product.AdvertisingFor(OperationalAdvertisingSegment.WbUnified).Clicks +
              product.AdvertisingFor(OperationalAdvertisingSegment.WbManual).Clicks;
    }

    /// <summary>
    /// With reference economics the rate is buyouts over all outcomes, e.g. 80 / (80 + 15 + 5) =
    /// 0.8. A zero total falls back to the row's BuyoutRate.
    /// </summary>
    private static decimal ReferenceBuyoutRate(OperationalProductRow product)
    {
        if (!product.HasReferenceEconomics) return product.BuyoutRate;
        var total = product.ReferenceBuyouts + product.ReferenceReturns + product.ReferenceCancellations;
        return total == 0 ? product.BuyoutRate : Math.Clamp(product.ReferenceBuyouts / total, 0, 1);
    }

    /// <summary>
    /// Revenue is the reference sales amount when it is used and positive. Otherwise it is units
    /// times price, and a zero revenue gives a rate of 0.
    /// </summary>
    private static decimal CommissionRate(bool useReference, decimal referenceSalesAmount, decimal commission, decimal acquiring, decimal referenceSales, decimal priceBeforeSpp)
    {
        var salesAmount = useReference && referenceSalesAmount > 0 ? referenceSalesAmount : referenceSales * priceBeforeSpp;
        return Math.Clamp(Divide(commission + acquiring, salesAmount), 0, 1);
    }

    /// <summary>
    /// Media spend is split in proportion to segment spend. A non-positive total gives 0, which
    /// avoids division by zero.
    /// </summary>
    private static decimal AllocateWbMedia(OperationalProductRow product, decimal segmentSpend, decimal totalSpend)
    {
        return totalSpend <= 0 ? 0 : product.WbMediaSpend * segmentSpend / totalSpend;
    }

    /// <summary>
    /// Returns 0 when no value is positive.
    /// </summary>
    private static decimal FirstPositive(params decimal[] values) => values.FirstOrDefault(static value => value > 0);

    /// <summary>
    /// A total weight of 0 gives 0. The rows are enumerated twice, once for the weight and once for
    /// the weighted sum.
    /// </summary>
    private static decimal WeightedAverage(IEnumerable<OperationalArticleMetricValues> rows, Func<OperationalArticleMetricValues, decimal> value, Func<OperationalArticleMetricValues, decimal> weight)
    {
        var totalWeight = rows.Sum(weight);
        return totalWeight == 0 ? 0 : rows.Sum(row => value(row) * weight(row)) / totalWeight;
    }

    /// <summary>
    /// Ad spend per ad order is subtracted, e.g. 392.8 − 1000 / 4 = 142.8. With no ad orders the
    /// per-order margin is kept only if nothing was spent; otherwise the result is null.
    /// </summary>
    private static decimal? MarginAfterCpo(decimal? baseMarginPerOrder, decimal advertisingSpend, decimal adOrders)
    {
        if (baseMarginPerOrder is not { } perOrder) return null;
        if (adOrders <= 0) return advertisingSpend <= 0 ? perOrder : null;
        return perOrder - advertisingSpend / adOrders;
    }

    /// <summary>
    /// Spend over base margin, e.g. 1000 / 3928 ≈ 0.255. The result is null unless base margin is
    /// positive.
    /// </summary>
    private static decimal? MarginDrr(decimal advertisingSpend, decimal? baseMargin)
    {
        return baseMargin is > 0 ? advertisingSpend / baseMargin.Value : null;
    }

    /// <summary>
    /// A zero denominator gives 0, so ratios over empty periods read as 0.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;

    /// <summary>
    /// A null numerator or a zero denominator gives null, which marks the result as unknown rather
    /// than 0.
    /// </summary>
    private static decimal? DivideNullable(decimal? numerator, decimal denominator)
    {
        return numerator.HasValue && denominator != 0 ? numerator.Value / denominator : null;
    }
}
