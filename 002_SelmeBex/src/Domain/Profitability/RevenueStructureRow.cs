/*
 * Holds one named part of a revenue breakdown, with its amount, share and bar width, and combines
 * them into a tooltip.
 */
using System.Globalization;

namespace SelmeBex.Domain.Profitability;

public sealed class RevenueStructureRow
{
    public string Name { get; init; } = string.Empty;

    public decimal Amount { get; init; }

    public decimal Share { get; init; }

    public string Details { get; init; } = string.Empty;

    public double BarWidth { get; set; }

    public string AmountText =>
        Amount.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    public string ShareText =>
        Share.ToString("P1", CultureInfo.CurrentCulture);

    /// <summary>
    /// Details go on a second tooltip line only when they are not blank, so empty details add no
    /// trailing newline.
    /// </summary>
    public string TooltipText =>
        $"{Name}: {AmountText} · {ShareText}" +
        (string.IsNullOrWhiteSpace(Details)
            ? string.Empty
            : Environment.NewLine + Details);
}
