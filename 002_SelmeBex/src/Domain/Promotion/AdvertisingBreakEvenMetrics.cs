/*
 * Holds the break-even economics of an advertising campaign or window and derives target, actual,
 * headroom and display values from them. The stored inputs are set once at initialisation. Targets
 * scale each break-even limit by TargetProfitShare. Actual ratios come from Spend, Revenue and
 * Orders. The text properties format these values with the current culture and show a dash when
 * HasEconomics is false or a limit is not positive.
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingBreakEvenMetrics
{
    public bool HasEconomics { get; init; }

    /// <summary>0 … 1, share of break-even advertising budget user accepts (0.3 = 30%).</summary>
    public decimal TargetProfitShare { get; init; } = 0.30m;

    public decimal ProfitBeforeAds { get; init; }

    public decimal Revenue { get; init; }

    public decimal Spend { get; init; }

    public int Orders { get; init; }

    public decimal ProfitPerOrder { get; init; }

    /// <summary>DRR = spend/revenue at which EBITDA would be zero.</summary>
    public decimal BreakEvenDrr { get; init; }

    /// <summary>Max cost per order at break-even.</summary>
    public decimal MaxCpo { get; init; }

    /// <summary>Max cost per click: MaxCpo × CR(orders / clicks).</summary>
    public decimal MaxCpc { get; init; }

    /// <summary>Max cost per 1000 shows: MaxCpc × CTR(clicks / shows).</summary>
    public decimal MaxCpm { get; init; }

    public decimal Cr { get; init; }

    public decimal Ctr { get; init; }

    public AdvertisingSampleReliability Reliability { get; init; } = new();

    /// <summary>
    /// Example: a BreakEvenDrr of 0.20 with the default share of 0.30 gives a TargetDrr of 0.06;
    /// the other Target properties scale the same way.
    /// </summary>
    public decimal TargetDrr => BreakEvenDrr * TargetProfitShare;

    public decimal TargetCpo => MaxCpo * TargetProfitShare;

    public decimal TargetCpc => MaxCpc * TargetProfitShare;

    public decimal TargetCpm => MaxCpm * TargetProfitShare;

    /// <summary>
    /// Zero revenue yields 0 instead of a division error, so a window with no revenue reads as 0%
    /// rather than failing; ActualCpo guards zero orders the same way.
    /// </summary>
    public decimal ActualDrr => Revenue == 0m ? 0m : Spend / Revenue;

    public decimal ActualCpo => Orders == 0 ? 0m : Spend / Orders;

    /// <summary>
    /// A non-positive ProfitBeforeAds returns 0, so loss-making items report no share used instead
    /// of a negative or infinite ratio.
    /// </summary>
    public decimal ProfitShareUsed => ProfitBeforeAds <= 0m ? 0m : Spend / ProfitBeforeAds;

    /// <summary>
    /// A positive value means spend is below break-even; with BreakEvenDrr 0.20, Spend 50 and
    /// Revenue 1000, ActualDrr is 0.05 and the headroom is 0.15.
    /// </summary>
    public decimal DrrHeadroom => BreakEvenDrr - ActualDrr;

    public decimal SpendHeadroomToBreakEven => ProfitBeforeAds - Spend;

    /// <summary>
    /// Example: with ProfitBeforeAds 1000, share 0.30 and Spend 200, the headroom is 300 − 200 =
    /// 100; a negative value means spend is over target.
    /// </summary>
    public decimal SpendHeadroomToTarget => ProfitBeforeAds * TargetProfitShare - Spend;

    public string BreakEvenDrrText => HasEconomics ? Percent(BreakEvenDrr) : "—";

    public string TargetDrrText => HasEconomics ? Percent(TargetDrr) : "—";

    public string MaxCpoText => HasEconomics && MaxCpo > 0m ? Money(MaxCpo) : "—";

    public string TargetCpoText => HasEconomics && TargetCpo > 0m ? Money(TargetCpo) : "—";

    public string MaxCpcText => HasEconomics && MaxCpc > 0m ? Money(MaxCpc) : "—";

    public string MaxCpmText => HasEconomics && MaxCpm > 0m ? Money(MaxCpm) : "—";

    public string ProfitPerOrderText => HasEconomics ? Money(ProfitPerOrder) : "Нет данных";

    public string ProfitShareUsedText => HasEconomics && ProfitBeforeAds > 0m ? Percent(ProfitShareUsed) : "—";

    /// <summary>
    /// The sign is prefixed separately and the magnitude is formatted from Math.Abs, giving a
    /// typographic minus; zero revenue shows a dash because ActualDrr would be a placeholder 0.
    /// </summary>
    public string DrrHeadroomText =>
        HasEconomics && Revenue != 0m
            ? (DrrHeadroom >= 0m ? "+" : "−") + Percent(Math.Abs(DrrHeadroom))
            : "—";

    public string SpendHeadroomText => HasEconomics
        ? (SpendHeadroomToBreakEven >= 0m ? "+" : "−") + Money(Math.Abs(SpendHeadroomToBreakEven))
        : "—";

    /// <summary>
    /// N2 uses the current culture's separators, but the rouble sign is appended whatever the
    /// culture.
    /// </summary>
    private static string Money(decimal value)
        => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// P1 multiplies by 100, so callers pass fractions: 0.123 renders as roughly 12.3%.
    /// </summary>
    private static string Percent(decimal value)
        => value.ToString("P1", CultureInfo.CurrentCulture);
}
