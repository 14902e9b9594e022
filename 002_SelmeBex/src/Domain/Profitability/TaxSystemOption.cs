/*
 * Lists selectable tax regimes and a separate numbered tax calculation mode.
 */
namespace SelmeBex.Domain.Profitability;

public enum TaxSystemOption
{
    UsnIncome,
    UsnIncomeMinusExpenses,
    AusnIncome,
    AusnIncomeMinusExpenses,
    NoTax,
    PaymentToAccount
}

public enum TaxCalculationMode
{
    /// <summary>
    /// Numbering starts at 1, so a zero default matches no member.
    /// </summary>
    Income = 1,
    IncomeMinusExpenses = 2,
    NoTax = 3,
    PaymentToAccount = 4
}
