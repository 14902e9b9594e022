/*
 * Holds immutable records for an advertising profitability report, which groups campaign, daily
 * and platform rows with totals and the length of the period. Each platform row keeps raw counters
 * and money amounts, formats them as display text in the current culture, and can be merged with
 * other rows into one by summing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Promotion;

/// <summary>
/// Collections default to empty arrays, so a report built without them still enumerates safely.
/// </summary>
public sealed record AdvertisingProfitabilityReport
{
    public IReadOnlyCollection<PromotionCampaignProfitRow> Campaigns { get; init; } =
        Array.Empty<PromotionCampaignProfitRow>();

    public AdvertisingProfitabilityTotals Totals { get; init; } = new();

    public IReadOnlyCollection<PromotionDailyProfitRow> Days { get; init; } =
        Array.Empty<PromotionDailyProfitRow>();

    public IReadOnlyCollection<PromotionPlatformProfitRow> Platforms { get; init; } =
        Array.Empty<PromotionPlatformProfitRow>();

    public int DaysInPeriod { get; init; }
}

public sealed record PromotionPlatformProfitRow
{
    public int PlatformType { get; init; }

    public int Views { get; init; }

    public int Clicks { get; init; }

    public int Baskets { get; init; }

    public int Orders { get; init; }

    public decimal Revenue { get; init; }

    public decimal Spend { get; init; }

    /// <summary>
    /// Codes not listed here fall back to a generic label that includes the number.
    /// </summary>
    public string PlatformName => PlatformType switch
    {
        1 => "Сайт",
        32 => "Android",
        64 => "iOS",
        _ => $"Платформа {PlatformType}"
    };

    public string ViewsText =>
        Views.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public string ClicksText =>
        Clicks.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public string OrdersText =>
        Orders.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    public string SpendText =>
        Spend.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// Spend as a share of revenue; zero revenue yields 0, e.g. 150 spend on 1000 revenue gives
    /// 0.15, shown as about 15.0%.
    /// </summary>
    public string DrrText =>
        (Revenue == 0m ? 0m : Spend / Revenue).ToString(
            "P1",
            System.Globalization.CultureInfo.CurrentCulture);

    public static PromotionPlatformProfitRow Aggregate(
        IEnumerable<PromotionPlatformProfitRow> rows)
    {
        // Needs at least one row, since an empty sequence throws at array[0]; the platform code is
        // taken from the first row only.
        var array = rows.ToArray();
        return new PromotionPlatformProfitRow
        {
            PlatformType = array[0].PlatformType,
            Views = array.Sum(x => x.Views),
            Clicks = array.Sum(x => x.Clicks),
            Baskets = array.Sum(x => x.Baskets),
            Orders = array.Sum(x => x.Orders),
            Revenue = array.Sum(x => x.Revenue),
            Spend = array.Sum(x => x.Spend)
        };
    }
}
