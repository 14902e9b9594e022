namespace SelmeBex.Domain.Marketplaces;

/// <summary>Запись размещения товаров на складах за день (один SKU, один склад).</summary>
public sealed record OzonPlacementRecord
{
    public DateOnly Date { get; init; }

    /// <summary>ID товара на Ozon (для сопоставления с отчётом продаж).</summary>
    public string Sku { get; init; } = "";

    /// <summary>Артикул продавца (для сопоставления с отчётом продаж).</summary>
    public string OfferId { get; init; } = "";

    public string Warehouse { get; init; } = "";

    public int Quantity { get; init; }

    /// <summary>Количество, за которое платит продавец (без бесплатного хранения).</summary>
    public int PaidQuantity { get; init; }

    /// <summary>Объём на складе, мл.</summary>
    public decimal VolumeMl { get; init; }

    /// <summary>Платный объём, мл.</summary>
    public decimal PaidVolumeMl { get; init; }

    /// <summary>Сумма хранения, руб.</summary>
    public decimal Amount { get; init; }
}

/// <summary>
/// Сумма хранения SKU за один календарный месяц.
/// </summary>
public sealed record OzonPlacementSkuCost(DateOnly Month, string Sku, string OfferId, decimal Amount);

/// <summary>
/// Уже выгруженный отчёт по размещению за период; <c>CompletedAt</c> — момент завершения выгрузки.
/// </summary>
public readonly record struct OzonPlacementStoredPeriod(DateOnly From, DateOnly To, DateTimeOffset CompletedAt);

/// <summary>Период отчёта по размещению (границы включительно).</summary>
public readonly record struct OzonPlacementReportPeriod(DateOnly From, DateOnly To);

/// <summary>
/// Запрошенный у источника отчёт по размещению, ожидающий выгрузки: код отчёта, период и время запроса.
/// </summary>
public sealed record OzonPlacementPendingReport(
    string Code,
    DateOnly From,
    DateOnly To,
    DateTimeOffset RequestedAt);

/// <summary>
/// Расписание отчётов по размещению: отчёты запрашиваются по календарным месяцам, от последнего
/// законченного дня назад до глубины истории.
/// </summary>
public static class OzonPlacementReportPolicy
{
    /// <summary>Суточный лимит запросов отчётов.</summary>
    public const int DailyReportBudget = 4;

    /// <summary>Глубина истории размещения, дней.</summary>
    public const int HistoryDays = 365;

    /// <summary>Число дней после конца месяца, по прошествии которых (по Москве) выгрузка месяца считается окончательной.</summary>
    public const int SettleDays = 3;

    /// <summary>
    /// Следующий период для запроса: самый поздний месяц в пределах истории, по которому выгрузки нет,
    /// либо выгрузка не покрывает нужный период или ещё не окончательна и устарела не менее чем на
    /// <see cref="RefreshInterval"/>. Null — запрашивать нечего.
    /// </summary>
    public static OzonPlacementReportPeriod? Next(
        DateOnly today,
        DateOnly earliest,
        IReadOnlyCollection<OzonPlacementStoredPeriod> stored,
        DateTimeOffset now)
    {
        // Yesterday is the last finished day; today is never requested.
        DateOnly end = today.AddDays(-1);
        DateOnly start = Max(earliest, today.AddDays(-HistoryDays));
        // Nothing to request when earliest falls after yesterday.
        if (end < start)
        {
            return null;
        }

        // Newest month first, so the latest month is requested before older ones. The oldest month
        // is clipped only by earliest, so it may start before the 365-day edge.
        for (DateOnly month = FirstOfMonth(end); month >= FirstOfMonth(start); month = month.AddMonths(-1))
        {
            DateOnly monthEnd = month.AddMonths(1).AddDays(-1);
            // The current month runs only up to yesterday: with today 15 March the candidate is
            // 1–14 March.
            var candidate = new OzonPlacementReportPeriod(Max(month, earliest), Min(monthEnd, end));
            if (candidate.From > candidate.To)
            {
                continue;
            }

            // Exports are matched to a month by their From date; among several, the most recently
            // completed one counts.
            OzonPlacementStoredPeriod? latest = stored
                .Where(item => item.From.Year == month.Year && item.From.Month == month.Month)
                .OrderByDescending(item => item.CompletedAt)
                .Select(item => (OzonPlacementStoredPeriod?)item)
                .FirstOrDefault();
            if (latest is not { } latestExport)
            {
                return candidate;
            }

            bool coversWanted = latestExport.From <= candidate.From && latestExport.To >= candidate.To;
            // Final when the export reaches the month's last day and finished at least SettleDays
            // later by Moscow date: for January, on 3 February or after.
            bool closedChecked = latestExport.To >= monthEnd && MoscowDate(latestExport.CompletedAt) >= monthEnd.AddDays(SettleDays);
            if (!coversWanted || !closedChecked)
            {
                // A recent non-final export is left alone and the loop moves to older months, so
                // one fresh month does not block the rest.
                if (now - latestExport.CompletedAt >= RefreshInterval)
                {
                    return candidate;
                }
            }
        }

        // Every month in range is either final or was refreshed less than RefreshInterval ago.
        return null;
    }

    public static DateOnly MoscowDate(DateTimeOffset value) =>
        DateOnly.FromDateTime(value.ToOffset(MoscowOffset).DateTime);

    private static DateOnly FirstOfMonth(DateOnly value) => new(value.Year, value.Month, 1);

    private static DateOnly Max(DateOnly left, DateOnly right) => left > right ? left : right;

    private static DateOnly Min(DateOnly left, DateOnly right) => left < right ? left : right;

    /// <summary>Минимальный интервал перед повторным запросом месяца, выгрузка которого ещё не окончательна.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(20);

    /// <summary>
    /// Fixed UTC+3 offset with no daylight-saving shift.
    /// </summary>
    private static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);
}
