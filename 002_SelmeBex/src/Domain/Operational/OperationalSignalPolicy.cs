namespace SelmeBex.Domain.Operational;

/// <summary>Сигналы по товару: превышение ДРР, минус вклада, остаток, падение заказов.</summary>
public static class OperationalSignalPolicy
{
    public const int LowStockDays = 14;

    /// <summary>Пороги для раскраски ячеек таблицы. Округлённое на экране число делит ячейку на
    /// сигнальную и обычную, поэтому входом остаётся сырое значение, а не форматированный текст.</summary>
    public static bool? IsThresholdBroken(string metricKey, decimal? value)
    {
        // A null value gives no verdict; unknown keys also return null.
        if (value is not { } number) return null;
        return metricKey switch
        {
            // Строго выше целевого ДРР – красный.
            "drr_orders" => number > DrrTarget,
            // Реклама съедает больше, чем приносит.
            "forecast_profit_before_operating" => number < 0,
            // Товар уже не продаётся, потому что его нет в наличии.
            "marketplace_stock" => number <= 0,
            "days_of_stock" => number < LowStockDays,
            "base_margin_rate" => number < ThinBaseMarginRate,
            _ => null
        };
    }

    /// <summary>
    /// Keys without a threshold get an empty caption.
    /// </summary>
    public static string ThresholdCaption(string metricKey) => metricKey switch
    {
        "drr_orders" => $"ДРР выше {DrrTarget:P0}",
        "forecast_profit_before_operating" => "прогнозный вклад после рекламы отрицательный",
        "marketplace_stock" => "остатка нет",
        "days_of_stock" => $"остатка меньше чем на {LowStockDays} дней",
        "base_margin_rate" => $"базовая маржинальность ниже {ThinBaseMarginRate:P0}",
        _ => ""
    };

    public const decimal DrrTarget = 0.15m;
    public const decimal ThinBaseMarginRate = 0.10m;
    public const decimal OrdersDropShare = 0.30m;

    public static IReadOnlyList<OperationalSignal> Evaluate(
        OperationalProductRow product,
        OperationalArticleMetricValues values)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(values);
        var result = new List<OperationalSignal>(4);
        // Requires real spend and real orders, so a ratio over zero orders never raises the
        // signal.
        if (values.EffectiveAdvertisingSpend > 0 && values.HasOrderData && values.ActualOrders > 0 && values.DrrOrders > DrrTarget)
            result.Add(new OperationalSignal("drr", $"ДРР {values.DrrOrders:P0}"));
        // Only a known negative forecast raises this; null raises nothing.
        if (values.ForecastProfit is < 0) result.Add(new OperationalSignal("contribution_loss", "Вклад в минус"));
        // Out of stock takes priority, so a row gets at most one of the two stock signals.
        if (values.HasStockData && values.MarketplaceStock <= 0)
            result.Add(new OperationalSignal("out_of_stock", "Нет остатка"));
        else if (values.DaysOfStock is { } days && days < LowStockDays)
            result.Add(new OperationalSignal("low_stock", $"Остатка на {Math.Max(0, days):N0} дн."));
        if (OrdersDrop(product) is { } drop)
            result.Add(new OperationalSignal("orders_drop", $"Заказы −{drop:P0}"));
        return result;
    }

    /// <summary>Полностью календарные дни сравнивают последние 3 с медианой предыдущих 7.</summary>
    private static decimal? OrdersDrop(OperationalProductRow product)
    {
        // Сегодняшний день по определению неполный: его суточный набор всегда мельче
        // последних полных суток, и сигнал каждое утро кричал бы о падении несуществующего спроса.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Entries with the same date are summed into one day.
        var byDate = product.Days.Where(day => day.Date < today).GroupBy(day => day.Date).ToDictionary(group => group.Key, group => group.Sum(day => day.OrderCount));
        // At least 10 full days give 3 recent days and 7 previous days.
        if (byDate.Count < 10) return null;
        var dates = byDate.Keys.OrderByDescending(date => date).ToArray();
        var recent = dates.Take(3).Select(date => (decimal)byDate[date]).ToArray();
        var previous = dates.Skip(3).Take(7).Select(date => (decimal)byDate[date]).ToArray();
        if (previous.Length < 7) return null;
        var median = Median(previous);
        // A zero median gives no signal and avoids dividing by zero.
        if (median <= 0) return null;
        // Example: median 10 and recent average 6 give 0.4, which passes the 0.30 threshold.
        var drop = 1 - recent.Average() / median;
        return drop >= OrdersDropShare ? drop : null;
    }

    /// <summary>Вычисляет медиану коллекции. Поддерживает нечетное и четное количество элементов.
    /// Возвращает 0, если коллекция пуста.</summary>
    public static decimal Median(IReadOnlyList<decimal> values)
    {
        if (values.Count == 0) return 0;
        var ordered = values.OrderBy(value => value).ToArray();
        var middle = ordered.Length / 2;
        // Even count averages the two middle values, e.g. 1, 3, 5, 7 gives 4.
        return ordered.Length % 2 == 0 ? (ordered[middle - 1] + ordered[middle]) / 2 : ordered[middle];
    }
}
