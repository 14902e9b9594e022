/*
 * Keeps a fixed table of WB API data sources with display text and default refresh intervals, and
 * turns caller-supplied interval rules into exactly one rule per source. Normalize is the single
 * gate that Defaults, ResolveIntervalMinutes and the schedule all use, so every interval they see
 * is positive and lies between the definition's MinimumMinutes and the one-week maximum.
 * WbApiRefreshSchedule keeps the last attempt time for each store and source in memory. Prime
 * seeds those times, GetDue reports which sources have waited a full interval, and MarkAttempt
 * restarts the wait for one source.
 */
namespace SelmeBex.Domain.Integrations;

public static class WbApiRefreshCatalog
{
    /// <summary>
    /// Upper clamp for any interval: 10,080 minutes is seven days.
    /// </summary>
    public const int MaximumMinutes = 10_080;
    /// <summary>
    /// Normalize emits its rules in this order, and ResolveIntervalMinutes relies on each
    /// DataSource appearing here exactly once, because Single throws on duplicates.
    /// </summary>
    public static IReadOnlyList<WbApiRefreshDefinition> Definitions { get; } = new[]
    {
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.Products,
            DisplayName = "Товары",
            Description = "Карточки, артикулы, размеры и баркоды.",
            RateLimitText = "Лимит WB: 100 запросов/мин, интервал 0,6 сек.",
            DefaultMinutes = 60
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.Prices,
            DisplayName = "Цены",
            Description = "Текущие цены, скидки и цена WB Клуба.",
            RateLimitText = "Лимит WB: 10 запросов за 6 сек, интервал 0,6 сек.",
            DefaultMinutes = 15
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.Stocks,
            DisplayName = "Остатки",
            Description = "Количество товаров на складах Wildberries.",
            RateLimitText = "Лимит WB: 3 запроса/мин, интервал 20 сек. Данные WB обновляются раз в 30 минут.",
            DefaultMinutes = 30
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.Sales,
            DisplayName = "Продажи и возвраты",
            Description = "Оперативные продажи, возвраты и баркоды.",
            RateLimitText = "Лимит WB: 1 запрос/мин. Данные WB обновляются раз в 30 минут.",
            DefaultMinutes = 30
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.SalesAnalytics,
            DisplayName = "Отчёт по товарам",
            Description = "Просмотры, корзины, заказы, выкупы и воронка.",
            RateLimitText = "Лимит WB: 3 запроса/мин, интервал 20 сек. Данные WB обновляются раз в час.",
            DefaultMinutes = 60
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.Finance,
            DisplayName = "Финансы",
            Description = "Детализация отчёта реализации для расчёта прибыли.",
            RateLimitText = "Лимит WB: 1 запрос/мин.",
            DefaultMinutes = 60
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.PaidStorage,
            DisplayName = "Платное хранение",
            Description = "Начисления WB за хранение товаров.",
            RateLimitText = "Лимит WB: 1 запрос/мин на создание отчёта.",
            DefaultMinutes = 180
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.Advertising,
            DisplayName = "Реклама",
            Description = "Кампании, расходы и рекламная статистика.",
            RateLimitText = "Лимит статистики WB: 3 запроса/мин, интервал 20 сек.",
            DefaultMinutes = 30
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.Supplies,
            DisplayName = "Поставки",
            Description = "Принятые приёмки FBW для себестоимости поставок.",
            RateLimitText = "Лимит WB: 30 запросов/мин, карточка поставки — отдельный запрос.",
            DefaultMinutes = 1_440
        },
        new WbApiRefreshDefinition
        {
            DataSource = WbApiDataSource.StockHistory,
            DisplayName = "История остатков",
            Description = "Дневные остатки на складах WB и продавца за последние три месяца.",
            RateLimitText = "Лимит WB: 3 запроса/мин, интервал 20 сек; до 20 новых отчётов в день.",
            DefaultMinutes = 360
        }
    };

    /// <summary>
    /// Must stay declared after Definitions: static initializers run in textual order, and
    /// Normalize reads Definitions.
    /// </summary>
    public static IReadOnlyList<WbApiRefreshRule> Defaults { get; } = Normalize(null);

    /// <summary>
    /// First throws InvalidOperationException when no definition has that source.
    /// </summary>
    public static WbApiRefreshDefinition GetDefinition(WbApiDataSource dataSource) =>
        Definitions.First(definition => definition.DataSource == dataSource);

    /// <summary>
    /// A missing, zero or negative rule yields the clamped default, and Single throws if the source
    /// has no definition.
    /// </summary>
    public static int ResolveIntervalMinutes(IEnumerable<WbApiRefreshRule>? rules, WbApiDataSource dataSource) =>
        Normalize(rules).Single(rule => rule.DataSource == dataSource).IntervalMinutes;

    /// <summary>
    /// Input rules for sources without a definition are dropped, and a null input gives every
    /// default.
    /// </summary>
    public static IReadOnlyList<WbApiRefreshRule> Normalize(IEnumerable<WbApiRefreshRule>? rules)
    {
        // When a source appears more than once, its last rule in input order wins.
        var requested = (rules ?? [])
            .GroupBy(rule => rule.DataSource)
            .ToDictionary(group => group.Key, group => group.Last().IntervalMinutes);
        return Definitions
            .Select(definition =>
            {
                var minutes = requested.GetValueOrDefault(definition.DataSource, definition.DefaultMinutes);
                // Zero or negative requests count as unset and fall back to the default; they are
                // not clamped up to the minimum.
                if (minutes <= 0)
                {
                    minutes = definition.DefaultMinutes;
                }
                // The interval is clamped into the range MinimumMinutes to MaximumMinutes, so a
                // Prices request of 0 becomes 15 before clamping and a request of 20,000 becomes
                // 10,080.
                return new WbApiRefreshRule
                {
                    DataSource = definition.DataSource,
                    IntervalMinutes = Math.Clamp(minutes, definition.MinimumMinutes, MaximumMinutes)
                };
            })
            .ToArray();
    }
}

/// <summary>
/// Holds the last attempt time in memory, keyed by store id and data source.
/// </summary>
public sealed class WbApiRefreshSchedule
{
    private readonly Dictionary<(string StoreId, WbApiDataSource DataSource), DateTimeOffset> _lastAttempts = new();

    /// <summary>
    /// TryAdd leaves existing entries untouched, so only untracked sources get now as their time,
    /// and they first become due one interval after now.
    /// </summary>
    public void Prime(string storeId, IEnumerable<WbApiRefreshRule> rules, DateTimeOffset now)
    {
        foreach (var rule in WbApiRefreshCatalog.Normalize(rules))
        {
            _lastAttempts.TryAdd((storeId, rule.DataSource), now);
        }
    }

    /// <summary>
    /// A source is due when it was never attempted for this store or its interval has fully passed:
    /// with an interval of 30 and a last attempt at 10:00, it is due at 10:30 but not at 10:29.
    /// </summary>
    public IReadOnlyList<WbApiDataSource> GetDue(
        string storeId,
        IEnumerable<WbApiRefreshRule> rules,
        DateTimeOffset now) =>
        WbApiRefreshCatalog.Normalize(rules)
            .Where(rule => !_lastAttempts.TryGetValue((storeId, rule.DataSource), out var lastAttempt) ||
                now - lastAttempt >= TimeSpan.FromMinutes(rule.IntervalMinutes))
            .Select(rule => rule.DataSource)
            .ToArray();

    /// <summary>
    /// Overwrites the stored time unconditionally, so the next due moment counts from attemptedAt.
    /// </summary>
    public void MarkAttempt(string storeId, WbApiDataSource dataSource, DateTimeOffset attemptedAt) =>
        _lastAttempts[(storeId, dataSource)] = attemptedAt;
}
