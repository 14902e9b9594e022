namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Входы калькулятора юнит-экономики Ozon.
/// </summary>
public sealed record OzonUnitEconomicsInput
{
    public decimal PurchasePrice { get; init; }
    public decimal BatchQuantity { get; init; }
    public decimal LengthCm { get; init; }
    public decimal WidthCm { get; init; }
    public decimal HeightCm { get; init; }
    public decimal PurchaseCommissionRate { get; init; }
    public decimal ExtraCostPerUnit { get; init; }
    public decimal ExtraCostPerBatch { get; init; }
    public decimal ListPrice { get; init; }
    public decimal CommissionRate { get; init; }
    public OzonCalculatorScheme Scheme { get; init; }
    /// <summary>
    /// Defaults to 25 when not set, while the other amounts default to zero.
    /// </summary>
    public decimal FbsProcessingFee { get; init; } = 25m;
    public decimal IssueFee { get; init; }
    public decimal OwnDeliveryCost { get; init; }
    public decimal OwnReturnCost { get; init; }
    public decimal BuyoutPercent { get; init; }
    public decimal OtherServicesRate { get; init; }
    public decimal AdvertisingRate { get; init; }
    /// <summary>
    /// Defaults to 0.02 when not set, the only rate in this record that starts nonzero.
    /// </summary>
    public decimal AcquiringRate { get; init; } = 0.02m;
    public OzonTaxSystem TaxSystem { get; init; }
    public decimal TaxRate { get; init; }
    public decimal VatRate { get; init; }
}
