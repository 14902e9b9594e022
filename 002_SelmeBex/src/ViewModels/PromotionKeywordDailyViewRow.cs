/*
 * Flattens one daily keyword statistic into display strings for a table row. The constructor reads
 * every value once, so the row does not follow later changes to the source. The date is formatted
 * here, and the other texts are copied from the statistic's own formatted properties.
 */
using System.Globalization;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.ViewModels;

public sealed class PromotionKeywordDailyViewRow
{
    public PromotionKeywordDailyViewRow(PromotionKeywordDailyStatistic source)
    {
        // The custom pattern fixes the layout: the 5th day of the 3rd month shows as 05.03
        // followed by the four-digit year.
        DateText = source.Date.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
        ViewsText = source.Statistic.ViewsText;
        ClicksText = source.Statistic.ClicksText;
        BasketsText = source.Statistic.BasketsText;
        OrdersText = source.Statistic.OrdersText;
        SpendText = source.Statistic.SpendText;
        CtrText = source.Statistic.CtrText;
        CpcText = source.Statistic.CpcText;
        CpoText = source.Statistic.CpoText;
        // The position column shows the statistic's average position text.
        PositionText = source.Statistic.AveragePositionText;
    }

    public string DateText { get; }

    public string ViewsText { get; }

    public string ClicksText { get; }

    public string BasketsText { get; }

    public string OrdersText { get; }

    public string SpendText { get; }

    public string CtrText { get; }

    public string CpcText { get; }

    public string CpoText { get; }

    public string PositionText { get; }
}
