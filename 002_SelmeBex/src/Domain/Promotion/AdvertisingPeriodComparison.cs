/*
 * Compares the advertising profitability report of one period with that of a comparison period and
 * produces display-ready deltas. PreviousPeriod finds the window of equal length that ends the day
 * before the start. The short Compare overload uses it and then passes to the full overload, which
 * builds ten metric deltas from the report totals and one delta per current campaign, matched by
 * id against the previous report. The delta records work out change, ratio, improvement flags and
 * culture-formatted text from their stored values, and show a dash when there is no previous data.
 */
namespace SelmeBex.Domain.Promotion;

/// <summary>
/// Comparison of one aggregate metric with the same-length previous period.
/// Percent metrics keep fractions (0.186), not pre-multiplied percentages.
/// </summary>
public sealed record AdvertisingMetricDelta
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public decimal Current { get; init; }
    public decimal Previous { get; init; }
    public AdvertisingMetricDirection Direction { get; init; }
    public bool IsPercentMetric { get; init; }
    public bool IsMoneyMetric { get; init; }
    public bool HasPrevious { get; init; }
    public decimal Absolute => Current - Previous;
    /// <summary>
    /// The ratio is taken against the size of Previous, so a negative base still gives the sign of
    /// the change: a previous value of −100 and a current value of −50 give an absolute change of
    /// 50 and a ratio of +0.5. A zero base yields 0 instead of dividing.
    /// </summary>
    public decimal Ratio => Previous == 0 ? 0 : Absolute / Math.Abs(Previous);
    /// <summary>
    /// A Neutral direction (used for spend) is neither an improvement nor a degradation, and a
    /// change of zero is neither for any direction.
    /// </summary>
    public bool IsImprovement => Direction switch {
        AdvertisingMetricDirection.HigherIsBetter => Absolute > 0,
        AdvertisingMetricDirection.LowerIsBetter => Absolute < 0,
        _ => false
    };
    public bool IsDegradation => Direction switch {
        AdvertisingMetricDirection.HigherIsBetter => Absolute < 0,
        AdvertisingMetricDirection.LowerIsBetter => Absolute > 0,
        _ => false
    };

    public string CurrentText => Format(Current);
    public string PreviousText => HasPrevious ? Format(Previous) : "—";
    /// <summary>
    /// The sign is added separately and only the magnitude is formatted, so negatives show the "−"
    /// character instead of the hyphen that a formatted negative number would carry.
    /// </summary>
    public string AbsoluteText => HasPrevious
        ? (Absolute > 0 ? "+" : Absolute < 0 ? "−" : "") + Format(Math.Abs(Absolute))
        : "—";
    /// <summary>
    /// The ratio is hidden when the base is zero, because Ratio is forced to 0 then and would read
    /// as "no change".
    /// </summary>
    public string RatioText => !HasPrevious || Previous == 0 ? "—"
        : (Ratio > 0 ? "+" : Ratio < 0 ? "−" : "") + Math.Abs(Ratio).ToString("P1", System.Globalization.CultureInfo.CurrentCulture);
    public string SummaryText => HasPrevious
        ? $"{CurrentText} · было {PreviousText} · {AbsoluteText}"
        : CurrentText;

    /// <summary>
    /// The percent flag is checked before the money flag. "P1" multiplies by 100, so a stored
    /// fraction of 0.186 displays as about 18.6 %. A metric with neither flag shows as a whole
    /// number.
    /// </summary>
    private string Format(decimal value)
        => IsPercentMetric ? value.ToString("P1", System.Globalization.CultureInfo.CurrentCulture)
            : IsMoneyMetric ? value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽"
            : value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>
/// Holds per-campaign differences already worked out by Compare. When no previous campaign matched,
/// the deltas equal the current values, but HasPrevious is false, so every text shows a dash.
/// </summary>
public sealed record AdvertisingCampaignDelta
{
    public long CampaignId { get; init; }
    public decimal SpendDelta { get; init; }
    public int OrdersDelta { get; init; }
    public decimal DrrDelta { get; init; }
    public bool HasPrevious { get; init; }

    public string SpendDeltaText => Signed(SpendDelta, true);
    public string OrdersDeltaText => HasPrevious
        ? (OrdersDelta > 0 ? "+" : OrdersDelta < 0 ? "−" : "") + Math.Abs(OrdersDelta).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
        : "—";
    /// <summary>
    /// DrrDelta is a difference of fractions, so the text is in percentage points: a move from 0.12
    /// to 0.10 shows as −2.0 %, not as a relative change.
    /// </summary>
    public string DrrDeltaText => HasPrevious
        ? (DrrDelta > 0 ? "+" : DrrDelta < 0 ? "−" : "") + Math.Abs(DrrDelta).ToString("P1", System.Globalization.CultureInfo.CurrentCulture)
        : "—";

    /// <summary>
    /// The money flag picks a two-decimal rouble amount; without it the value is a whole number.
    /// </summary>
    private string Signed(decimal value, bool money)
    {
        if (!HasPrevious) return "—";
        string sign = value > 0 ? "+" : value < 0 ? "−" : "";
        string body = money ? Math.Abs(value).ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽"
            : Math.Abs(value).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        return sign + body;
    }
}

public sealed record AdvertisingComparisonReport
{
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public DateOnly PreviousFrom { get; init; }
    public DateOnly PreviousTo { get; init; }
    public bool HasPrevious { get; init; }
    public IReadOnlyList<AdvertisingMetricDelta> Metrics { get; init; } = Array.Empty<AdvertisingMetricDelta>();
    public IReadOnlyDictionary<long, AdvertisingCampaignDelta> Campaigns { get; init; } = new Dictionary<long, AdvertisingCampaignDelta>();

    /// <summary>
    /// The comparison dates appear only when previous data exists; otherwise the text says there is
    /// nothing to compare against.
    /// </summary>
    public string PeriodText => HasPrevious
        ? $"Сравнение с {PreviousFrom:dd.MM.yyyy}–{PreviousTo:dd.MM.yyyy}"
        : "Период сравнения не найден в базе — сравнивать не с чем.";
}

public static class AdvertisingPeriodComparison
{
    /// <summary>
    /// Reversed bounds are swapped first and the length counts both ends. For example, a 7-day
    /// range starting on the 10th yields the 3rd through the 9th.
    /// </summary>
    public static (DateOnly From, DateOnly To) PreviousPeriod(DateOnly from, DateOnly to)
    {
        if (from > to) (from, to) = (to, from);
        int days = to.DayNumber - from.DayNumber + 1;
        DateOnly previousTo = from.AddDays(-1);
        return (previousTo.AddDays(-(days - 1)), previousTo);
    }

    /// <summary>
    /// Uses the adjacent equal-length period as the comparison range.
    /// </summary>
    public static AdvertisingComparisonReport Compare(
        AdvertisingProfitabilityReport current,
        AdvertisingProfitabilityReport? previous,
        DateOnly from,
        DateOnly to)
    {
        var (previousFrom, previousTo) = PreviousPeriod(from, to);
        return Compare(current, previous, from, to, previousFrom, previousTo);
    }

    public static AdvertisingComparisonReport Compare(
        AdvertisingProfitabilityReport current,
        AdvertisingProfitabilityReport? previous,
        DateOnly from,
        DateOnly to,
        DateOnly comparisonFrom,
        DateOnly comparisonTo)
    {
        ArgumentNullException.ThrowIfNull(current);
        // A previous report with no campaigns counts as missing, even though its totals are still
        // used as the Previous values.
        bool hasPrevious = previous is not null && previous.Campaigns.Count > 0;
        AdvertisingProfitabilityTotals now = current.Totals;
        AdvertisingProfitabilityTotals before = previous?.Totals ?? new AdvertisingProfitabilityTotals();
        // The list keeps this order; the keys are the identifiers of each metric and the labels
        // are display text.
        List<AdvertisingMetricDelta> metrics = new()
        {
            Money("spend", "Расход", now.Spend, before.Spend, AdvertisingMetricDirection.Neutral, hasPrevious),
            Count("orders", "Заказы", now.Orders, before.Orders, AdvertisingMetricDirection.HigherIsBetter, hasPrevious),
            Money("revenue", "Выручка", now.Revenue, before.Revenue, AdvertisingMetricDirection.HigherIsBetter, hasPrevious),
            Percent("drr", "ДРРз", now.Drr, before.Drr, AdvertisingMetricDirection.LowerIsBetter, hasPrevious),
            Percent("drr_buyout", "ДРРв", now.DrrBuyout, before.DrrBuyout, AdvertisingMetricDirection.LowerIsBetter, hasPrevious),
            Money("cpo", "CPO", now.Cpo, before.Cpo, AdvertisingMetricDirection.LowerIsBetter, hasPrevious),
            Percent("cr", "CR", now.Cr, before.Cr, AdvertisingMetricDirection.HigherIsBetter, hasPrevious),
            Percent("ctr", "CTR", now.Ctr, before.Ctr, AdvertisingMetricDirection.HigherIsBetter, hasPrevious),
            Money("cpc", "CPC", now.Cpc, before.Cpc, AdvertisingMetricDirection.LowerIsBetter, hasPrevious),
            Money("profit", "Прибыль после рекламы", now.AdProfit, before.AdProfit, AdvertisingMetricDirection.HigherIsBetter, hasPrevious)
        };
        // ToDictionary throws if either report lists the same campaign id twice.
        var previousByCampaign = previous?.Campaigns.ToDictionary(campaign => campaign.CampaignId)
            ?? new Dictionary<long, PromotionCampaignProfitRow>();
        // Only campaigns in the current report get an entry; campaigns present only in the
        // previous report are dropped.
        Dictionary<long, AdvertisingCampaignDelta> campaigns = current.Campaigns.ToDictionary(
            campaign => campaign.CampaignId,
            campaign =>
            {
                PromotionCampaignProfitRow? before = previousByCampaign.GetValueOrDefault(campaign.CampaignId);
                return new AdvertisingCampaignDelta {
                    CampaignId = campaign.CampaignId,
                    HasPrevious = hasPrevious && before is not null,
                    SpendDelta = campaign.Spend - (before?.Spend ?? 0),
                    OrdersDelta = campaign.Orders - (before?.Orders ?? 0),
                    DrrDelta = campaign.Drr - (before?.Drr ?? 0)
                };
            });
        // The comparison dates are stored as given, not checked against the dates the previous
        // report covers.
        return new AdvertisingComparisonReport {
            From = from,
            To = to,
            PreviousFrom = comparisonFrom,
            PreviousTo = comparisonTo,
            HasPrevious = hasPrevious,
            Metrics = metrics,
            Campaigns = campaigns
        };
    }

    /// <summary>
    /// The three factories differ only in the format flag they set.
    /// </summary>
    private static AdvertisingMetricDelta Money(string key, string label, decimal current, decimal previous,
        AdvertisingMetricDirection direction, bool hasPrevious) => new() {
            Key = key, Label = label, Current = current, Previous = previous, Direction = direction,
            IsMoneyMetric = true, HasPrevious = hasPrevious
        };

    private static AdvertisingMetricDelta Percent(string key, string label, decimal current, decimal previous,
        AdvertisingMetricDirection direction, bool hasPrevious) => new() {
            Key = key, Label = label, Current = current, Previous = previous, Direction = direction,
            IsPercentMetric = true, HasPrevious = hasPrevious
        };

    /// <summary>
    /// Neither flag is set, so values format as whole numbers.
    /// </summary>
    private static AdvertisingMetricDelta Count(string key, string label, decimal current, decimal previous,
        AdvertisingMetricDirection direction, bool hasPrevious) => new() {
            Key = key, Label = label, Current = current, Previous = previous, Direction = direction,
            HasPrevious = hasPrevious
        };
}
