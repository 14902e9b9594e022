/*
 * Holds one product's figures for one store and period as an immutable record. It carries order,
 * buyout, return and cancellation counts, money amounts split by charge type, and merged breakdown
 * items. Two properties are derived from the stored values. Revenue combines order and return
 * revenue, and HasMovement reports whether any core count or amount is nonzero. Identity strings
 * default to empty text, while descriptive fields such as store name, article, brand, category and
 * photo stay nullable.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record OzonProfitabilityInput
{
    /// <summary>
    /// Defaults to an empty list, so an input built without breakdowns can still be enumerated.
    /// </summary>
    public IReadOnlyList<MarketplaceMetricBreakdownItem> Breakdowns { get; init; } = [];

    public string StoreId { get; init; } = "";

    public string? StoreName { get; init; }

    public string ProductId { get; init; } = "";

    public string ProductName { get; init; } = "";

    public string? Article { get; init; }

    public string? Brand { get; init; }

    public string? Category { get; init; }

    public string? PhotoUrl { get; init; }

    public DateOnly PeriodStart { get; init; }

    public int Orders { get; init; }

    public int Units { get; init; }

    public int Buyouts { get; init; }

    public int Returns { get; init; }

    public int Cancellations { get; init; }

    public decimal UtilizationUnits { get; init; }

    public decimal UtilizationDeduction { get; init; }

    public decimal OrderAmount { get; init; }

    public decimal OrderRevenue { get; init; }

    public decimal ReturnRevenue { get; init; }

    public decimal RealizationAmount { get; init; }

    public decimal Commission { get; init; }

    public decimal Acquiring { get; init; }

    public decimal Logistics { get; init; }

    public decimal DeliveryLogistics { get; init; }

    public decimal ReturnLogistics { get; init; }

    public decimal Storage { get; init; }

    public decimal Advertising { get; init; }

    public decimal OtherExpenses { get; init; }

    public decimal Compensation { get; init; }

    public decimal CompensationWithPoints { get; init; }

    public decimal CompensationWithoutPoints { get; init; }

    public decimal MarketplaceDiscount { get; init; }

    public decimal Coinvestment { get; init; }

    public decimal Payout { get; init; }

    public bool HasFinancialData { get; init; }

    /// <summary>
    /// ReturnRevenue is added rather than subtracted, so returns lower Revenue only when stored as
    /// negative values; OrderRevenue 1000 and ReturnRevenue -200 give 800.
    /// </summary>
    public decimal Revenue => OrderRevenue + ReturnRevenue;

    /// <summary>
    /// True when any listed field is nonzero. DeliveryLogistics, ReturnLogistics,
    /// MarketplaceDiscount, Coinvestment, HasFinancialData and Breakdowns are not checked, so a
    /// record with only those set reports no movement.
    /// </summary>
    public bool HasMovement =>
        Orders != 0 ||
        Units != 0 ||
        Buyouts != 0 ||
        Returns != 0 ||
        Cancellations != 0 ||
        UtilizationUnits != 0 ||
        UtilizationDeduction != 0 ||
        OrderAmount != 0 ||
        OrderRevenue != 0 ||
        ReturnRevenue != 0 ||
        RealizationAmount != 0 ||
        Commission != 0 ||
        Acquiring != 0 ||
        Logistics != 0 ||
        Storage != 0 ||
        Advertising != 0 ||
        OtherExpenses != 0 ||
        Compensation != 0 ||
        CompensationWithPoints != 0 ||
        CompensationWithoutPoints != 0 ||
        Payout != 0;
}
