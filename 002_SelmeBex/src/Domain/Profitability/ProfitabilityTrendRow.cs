/*
 * Holds one period of a profitability trend and formats its money, margin and units in the current
 * culture; the two bar widths are the only mutable members, so they can be set after the row
 * exists.
 */
using System.Globalization;

namespace SelmeBex.Domain.Profitability;

public sealed class ProfitabilityTrendRow
{
    public string Label { get; init; } = string.Empty;

    public DateOnly PeriodStart { get; init; }

    public decimal Revenue { get; init; }

    public decimal PaymentToAccount { get; init; }

    public decimal Profit { get; init; }

    /// <summary>
    /// Margin is a fraction, because P1 multiplies by 100: a margin of 0.125 is shown as about 12.5
    /// %.
    /// </summary>
    public decimal Margin { get; init; }

    public decimal NetUnits { get; init; }

    public decimal ReturnedUnits { get; init; }

    public decimal WbDeductions { get; init; }

    /// <summary>
    /// Нормированная ширина столбца выручки для встроенного графика.
    /// </summary>
    public double RevenueBarWidth { get; set; }

    /// <summary>
    /// Нормированная ширина столбца прибыли для встроенного графика.
    /// </summary>
    public double ProfitBarWidth { get; set; }

    public string RevenueText => Money(Revenue);

    public string ProfitText => Money(Profit);

    public string MarginText => Percent(Margin);

    /// <summary>
    /// Only net units get a text form, rounded to whole units; returned units and deductions have
    /// no display string here.
    /// </summary>
    public string UnitsText =>
        NetUnits.ToString("N0", CultureInfo.CurrentCulture);

    private static string Money(decimal value) =>
        value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    private static string Percent(decimal value) =>
        value.ToString("P1", CultureInfo.CurrentCulture);
}
