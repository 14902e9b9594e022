/*
 * Carries the results of a unit-economics calculation as immutable decimal figures for costs,
 * logistics, commission, withholdings, taxes and profit; it holds them and computes nothing.
 */
namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// As a sealed record with init-only properties, an instance is fixed once its initializer runs,
/// and two results are equal when every property matches; use a with expression to make a changed
/// copy.
/// </summary>
public sealed record WbUnitEconomicsResult
{
    /// <summary>
    /// Any property left out of the initializer stays at zero, or false for UsesFbsTariff, so a
    /// partly filled result reads as zeros rather than failing.
    /// </summary>
    public decimal BatchCost { get; init; }

    public decimal BatchCostWithExtras { get; init; }

    public decimal UnitCost { get; init; }

    public WbSizeCategory SizeCategory { get; init; }

    public decimal VolumeLiters { get; init; }

    public decimal FirstLiterTariff { get; init; }

    public decimal ExtraLiterTariff { get; init; }

    public decimal BaseLogistics { get; init; }

    public decimal LogisticsCoefficient { get; init; }

    public bool UsesFbsTariff { get; init; }

    public decimal CommissionDelta { get; init; }

    public decimal EffectiveCommissionRate { get; init; }

    public decimal Commission { get; init; }

    public decimal Acquiring { get; init; }

    public decimal AutoReturnCost { get; init; }

    public decimal DeliveryCost { get; init; }

    public decimal ReturnLogistics { get; init; }

    public decimal TotalLogistics { get; init; }

    public decimal LogisticsShare { get; init; }

    public decimal Advertising { get; init; }

    public decimal WarehouseServices { get; init; }

    public decimal TotalWithholdings { get; init; }

    public decimal WithholdingsShare { get; init; }

    public decimal PriceWithSpp { get; init; }

    public decimal Vat { get; init; }

    public decimal UsnTax { get; init; }

    public decimal TotalTaxes { get; init; }

    public decimal TaxShare { get; init; }

    public decimal TotalCostPerUnit { get; init; }

    public decimal ProfitPerUnit { get; init; }

    public decimal ProfitPerBatch { get; init; }

    public decimal Margin { get; init; }

    public decimal Roi { get; init; }
}
