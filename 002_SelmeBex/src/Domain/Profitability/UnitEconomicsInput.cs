/*
 * Holds the prices, costs, rates and party values for a unit economics calculation as one
 * immutable record. Each value can be set only at creation, through its init accessor. Being a
 * record, two inputs with equal values compare as equal.
 */
namespace SelmeBex.Domain.Profitability;

public sealed record UnitEconomicsInput
{
    public decimal ListPrice { get; init; }
    public decimal UnitCost { get; init; }
    public decimal PurchaseCommissionRate { get; init; }

    public decimal SellerDiscountRate { get; init; }
    public decimal MarketplaceDiscountRate { get; init; }

    /// <summary>
    /// Defaults to 1, while the other unset decimal properties stay 0.
    /// </summary>
    public decimal BuyoutRate { get; init; } = 1m;
    public decimal CommissionRate { get; init; }
    public decimal AcquiringRate { get; init; }

    public decimal TaxRate { get; init; }
    public decimal VatRate { get; init; }
    /// <summary>
    /// Uses Income when no mode is given.
    /// </summary>
    public TaxCalculationMode TaxMode { get; init; } = TaxCalculationMode.Income;

    public decimal DefectRate { get; init; }

    public decimal ForwardLogistics { get; init; }
    public decimal ReturnLogistics { get; init; }

    public decimal StoragePerOrder { get; init; }
    public decimal StorageRate { get; init; }

    public decimal AcceptancePerOrder { get; init; }
    public decimal AcceptanceRate { get; init; }

    public decimal AdvertisingPerOrder { get; init; }
    public decimal AdvertisingRate { get; init; }

    public decimal OtherCostsPerOrder { get; init; }
    public decimal OtherCostsRate { get; init; }

    public decimal TargetMarginRate { get; init; }

    /// <summary>
    /// Defaults to 1 when unset, but nothing here stops zero or a negative count from being set.
    /// </summary>
    public int PartyQuantity { get; init; } = 1;
    public decimal PartyFixedCosts { get; init; }
    public decimal PurchaseDeliveryPerUnit { get; init; }
    public decimal PackagingPerUnit { get; init; }
    public decimal PartyReserveRate { get; init; }
}
