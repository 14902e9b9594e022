/*
 * Computes a restock quantity for one item and separate inventory economics figures, using decimal
 * arithmetic on inputs that are first clamped to non-negative ranges. SupplyQuantityCalculator
 * turns a SupplyRecommendationInput into a SupplyRecommendation. It estimates daily unit demand
 * and subtracts what that demand consumes during the lead time from stock plus incoming supply. It
 * then orders enough to reach coverage demand plus safety stock. InventoryEconomicsCalculator
 * derives days of stock, capitalization and annualized turnover from a daily sales figure.
 * SupplyFinanceBuyoutCounter is an immutable accumulator of unit counts that yields a buyout rate
 * in the same 0 to 1 range.
 */
namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyWorkbookCustomSheet(
    string Key,
    string Title);

public static class SupplyQuantityCalculator
{
    public static SupplyRecommendation Calculate(SupplyRecommendationInput input)
    {
        int analysisDays = Math.Max(1, input.AnalysisDays);
        // Clamping to at least 1 keeps the division below from dividing by zero; an AvailableDays
        // above AnalysisDays is cut down to AnalysisDays.
        int availableDays = Math.Clamp(input.AvailableDays, 1, analysisDays);
        decimal ordersPerAvailableDay = Math.Max(0, input.Orders) / (decimal)availableDays;
        decimal buyoutRate = Math.Clamp(input.BuyoutRate, 0m, 1m);
        int leadTimeDays = Math.Max(0, input.LeadTimeDays);
        int coverageDays = Math.Max(0, input.CoverageDays);

        // Any positive redeemed rate switches to realization demand even when DemandSource names
        // another source.
        bool useRealizations = input.DemandSource == SupplyDemandSource.RealizationReports ||
                               input.RedeemedUnitsPerDay > 0;
        decimal redeemedUnitsPerDay = Math.Max(0m, input.RedeemedUnitsPerDay);
        // Back-derives an order rate from redeemed units; a zero buyout rate yields 0 instead of
        // dividing by zero.
        decimal ordersBasisPerDay = buyoutRate > 0
            ? redeemedUnitsPerDay / buyoutRate
            : 0m;
        decimal unitsPerDay = useRealizations
            ? redeemedUnitsPerDay
            : ordersPerAvailableDay * buyoutRate;
        decimal expectedDemand = unitsPerDay * coverageDays;

        int stockQuantity = Math.Max(0, input.StockQuantity);
        decimal leadTimeDemand = unitsPerDay * leadTimeDays;
        // Example: stock 100 plus incoming 20, less 5 units/day over 10 lead days, leaves 70 units
        // when the new supply arrives.
        decimal remainingInventory = Math.Max(0m, stockQuantity + Math.Max(0, input.IncomingSupply) - leadTimeDemand);
        // The percent is capped at 100, so the multiplier runs from 1 to 2; 20 gives 1.2.
        decimal targetCoverMultiplier = 1m + Math.Clamp(input.SafetyStockPercent, 0m, 100m) / 100m;
        decimal targetDemand = expectedDemand * targetCoverMultiplier;
        decimal requiredAdditionalSupply = Math.Max(0m, targetDemand - remainingInventory);
        // Continuing the example with 30 coverage days: demand 150, target 180, shortfall 110; a
        // fractional shortfall such as 110.2 rounds up to 111.
        int suggestedQuantity = requiredAdditionalSupply <= 0
            ? 0
            : (int)Math.Ceiling(requiredAdditionalSupply);

        // AvailableInventory reports raw stock only, without incoming supply or lead-time
        // consumption.
        return new SupplyRecommendation
        {
            OrdersPerAvailableDay = useRealizations ? ordersBasisPerDay : ordersPerAvailableDay,
            BuyoutRate = buyoutRate,
            ForecastDemand = expectedDemand,
            AvailableInventory = stockQuantity,
            SuggestedQuantity = suggestedQuantity,
        };
    }
}

public sealed record SupplyRecommendationInput
{
    public int Orders { get; init; }

    public int AnalysisDays { get; init; }

    public int AvailableDays { get; init; }

    public int CoverageDays { get; init; }

    public int LeadTimeDays { get; init; }

    /// <summary>
    /// Defaults to 1, so an input that omits it treats every order as redeemed.
    /// </summary>
    public decimal BuyoutRate { get; init; } = 1m;

    public int StockQuantity { get; init; }

    public int IncomingSupply { get; init; }

    public SupplyDemandSource DemandSource { get; init; }

    public decimal RedeemedUnitsPerDay { get; init; }

    public decimal SafetyStockPercent { get; init; }
}

public sealed record SupplyRecommendation
{
    public decimal OrdersPerAvailableDay { get; init; }

    public decimal BuyoutRate { get; init; }

    public decimal ForecastDemand { get; init; }

    public int AvailableInventory { get; init; }

    public int SuggestedQuantity { get; init; }
}

public sealed record InventoryEconomics
{
    public decimal DailySales { get; init; }

    public decimal? DaysOfStock { get; init; }

    public int StockCoverUnits { get; init; }

    public int InventoryUnits { get; init; }

    public decimal CapitalizationAtCost { get; init; }

    public decimal CapitalizationAtRetail { get; init; }

    public decimal AnnualizedTurnover { get; init; }
}

public static class InventoryEconomicsCalculator
{
    public static InventoryEconomics CalculateFromDailySales(
        decimal expectedDailySales,
        double analysisDays,
        int stockQuantity,
        int inWayToClient,
        int inWayFromClient,
        decimal unitCost,
        decimal retailPrice)
    {
        // A non-positive period returns all zeros with a null DaysOfStock, which also avoids
        // dividing by zero in the annual multiplier.
        if (analysisDays <= 0d)
        {
            return new InventoryEconomics();
        }

        decimal analysisDaysDecimal = Convert.ToDecimal(analysisDays);
        decimal dailySales = Math.Max(0m, expectedDailySales);
        decimal salesInAnalysisPeriod = dailySales * analysisDaysDecimal;
        int stockCoverUnits = Math.Max(0, stockQuantity);
        // Inventory counts units in transit both ways, while stock cover uses warehouse stock
        // alone.
        int inventoryUnits = stockCoverUnits + Math.Max(0, inWayFromClient) + Math.Max(0, inWayToClient);
        decimal capitalizationAtCost = inventoryUnits * Math.Max(0m, unitCost);
        decimal capitalizationAtRetail = inventoryUnits * Math.Max(0m, retailPrice);
        decimal annualMultiplier = 365m / analysisDaysDecimal;

        // Example: 2 sales/day over 30 days is 60 units; against 50 inventory units that is 1.2
        // per period, times 365/30, about 14.6 turns a year.
        return new InventoryEconomics
        {
            DailySales = dailySales,
            DaysOfStock = dailySales > 0 ? stockCoverUnits / dailySales : null,
            StockCoverUnits = stockCoverUnits,
            InventoryUnits = inventoryUnits,
            CapitalizationAtCost = capitalizationAtCost,
            CapitalizationAtRetail = capitalizationAtRetail,
            AnnualizedTurnover = inventoryUnits > 0
                ? salesInAnalysisPeriod / inventoryUnits * annualMultiplier
                : 0m,
        };
    }
}
/// <summary>
/// Accumulates sold, returned and cancelled units.
/// <c>buyoutRate = (sold − returned) / (sold + canceled)</c>.
/// </summary>
public readonly record struct SupplyFinanceBuyoutCounter(
    int SoldUnits,
    int ReturnedUnits,
    int CancellationUnits)
{
    public int Denominator => SoldUnits + CancellationUnits;

    /// <summary>
    /// Example: 10 sold, 2 returned, 2 cancelled gives 8/12, about 0.667; more returns than sales
    /// would go negative and clamp to 0.
    /// </summary>
    public decimal Rate => Denominator <= 0
        ? 0m
        : Math.Clamp((decimal)(SoldUnits - ReturnedUnits) / Denominator, 0m, 1m);

    /// <summary>
    /// Returns a new counter with the sums and leaves this readonly value unchanged.
    /// </summary>
    public SupplyFinanceBuyoutCounter Add(int soldUnits, int returnedUnits, int cancellationUnits)
        => new(
            SoldUnits + soldUnits,
            ReturnedUnits + returnedUnits,
            CancellationUnits + cancellationUnits);
}
