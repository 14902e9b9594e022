/*
 * Fulfilment schemes and tax regimes for the Ozon unit economics calculator.
 */
namespace SelmeBex.Domain.UnitEconomics;

public enum OzonCalculatorScheme
{
    Fbo,
    Fbs,
    Rfbs
}

public enum OzonTaxSystem
{
    UsnIncome,
    UsnIncomeMinusExpenses,
    AusnIncome,
    AusnIncomeMinusExpenses,
    None
}
