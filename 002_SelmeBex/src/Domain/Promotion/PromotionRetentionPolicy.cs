using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.Promotion;

/// <summary>Разбиение истории WB-статистики на периоды запросов.</summary>
public static class PromotionHistoryPeriodSplitter
{
    public const int WbMaximumDaysPerRequest = 31;

    /// <summary>Разбивает любую историю на последовательные периоды ≤ лимита WB, включая обе границы.</summary>
    public static IReadOnlyList<(DateOnly From, DateOnly To)> Split(DateOnly from, DateOnly to, int maximumDays = WbMaximumDaysPerRequest)
    {
        if (from > to) throw new ArgumentException("Начало периода не может быть позже конца.");
        if (maximumDays <= 0) throw new ArgumentOutOfRangeException(nameof(maximumDays));
        var periods = new List<(DateOnly From, DateOnly To)>();
        // Both bounds are inclusive, and the last period is clipped to `to`. Example: 1 Jan–3 Mar
        // of a 28-day February with 31 days gives 1 Jan–31 Jan and 1 Feb–3 Mar.
        for (var start = from; start <= to;)
        {
            var end = start.AddDays(maximumDays - 1);
            if (end > to) end = to;
            periods.Add((start, end));
            start = end.AddDays(1);
        }
        return periods;
    }
}

/// <summary>Календарная политика авто-обновления рекламной аналитики WB.</summary>
public static class WbAdvertisingRefreshPeriodPolicy
{
    public const int RecentDays = 30;
    public const int DefaultViewDays = 14;

    /// <summary>Ровно последние 30 календарных дней, включая дату обновления.</summary>
    public static (DateOnly From, DateOnly To) ResolveRecent(DateOnly to) => (to.AddDays(-29), to);
}
