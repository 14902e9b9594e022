/*
 * Fulfilment schemes, delivery types, tax regimes and size categories for the Wildberries unit
 * economics calculator.
 */
namespace SelmeBex.Domain.UnitEconomics;

public enum WbCalculatorScheme
{
    Fbw,
    Fbs,
    Dbs
}

public enum WbDeliveryType
{
    PickupPoint,
    WbCourierSmall,
    CargoOversized,
    CargoWbCourier
}

public enum WbTaxSystem
{
    UsnIncome,
    UsnIncomeMinusExpenses,
    AusnIncome,
    AusnIncomeMinusExpenses,
    None
}

public enum WbSizeCategory
{
    /// <summary>
    /// Unknown is the zero default, so an unset size category is never taken for Small.
    /// </summary>
    Unknown,
    Small,
    Oversized,
    Large
}
