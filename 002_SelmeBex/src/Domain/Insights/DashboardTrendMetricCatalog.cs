/*
 * Fixed list of dashboard trend metrics, each a stable key with a Russian display label, plus
 * helpers to look up labels, read a metric's value from MarketplaceDashboardMetrics by key, and
 * clean up a chosen set of keys. Keys are compared ordinally, so case matters. Normalize gates
 * selections: it maps operating_expenses to external_costs, drops unknown keys and duplicates,
 * caps the list at MaximumSeries and falls back to DefaultKeys; ColorHex then gives each series
 * position a colour.
 */
namespace SelmeBex.Domain.Insights;

using SelmeBex.Domain.Marketplaces;

public sealed record DashboardTrendMetric(string Key, string Name);

public static class DashboardTrendMetricCatalog
{
    /// <summary>
    /// Six colours, one per allowed series; indices past the end wrap around.
    /// </summary>
    private static readonly string[] SeriesColors =
    [
        "#435BD8",
        "#12A866",
        "#F79009",
        "#8B5CF6",
        "#E5484D",
        "#0EA5E9"
    ];

    /// <summary>
    /// Order here is the order All exposes; operating_expenses is not listed, so Contains rejects
    /// it even though Value still resolves it.
    /// </summary>
    private static readonly DashboardTrendMetric[] Metrics =
    [
        new("revenue", "Продажи без возвратов"),
        new("operational_sales", "Продажи: оперативный обзор"),
        new("realization", "Реализация"),
        new("orders_amount", "Заказы ₽"),
        new("returns", "Возвраты"),
        new("payout", "Оплата на Р/С"),
        new("marketplace_discount", "СПП"),
        new("profit", "Чистая прибыль"),
        new("profit_without_operating", "Прибыль без опер. расх."),
        new("cost", "Себестоимость"),
        new("wb_deductions", "Все удержания МП"),
        new("commission", "Факт комиссия"),
        new("nominal_commission", "Номинальная комиссия"),
        new("acquiring", "Эквайринг"),
        new("logistics", "Логистика"),
        new("advertising", "Реклама всего"),
        new("penalties", "Штрафы"),
        new("other_deductions", "Прочие удержания"),
        new("taxes", "Всего налогов"),
        new("external_costs", "Внешние расходы")
    ];

    public static IReadOnlyList<string> DefaultKeys { get; } =
        [
            "revenue",
            "profit",
            "cost",
            "wb_deductions"
        ];

    public const int MaximumSeries = 6;

    public static IReadOnlyList<DashboardTrendMetric> All => Metrics;

    /// <summary>
    /// Math.Abs folds negative indices back into range; index 7 wraps to colour 1.
    /// </summary>
    public static string ColorHex(int seriesIndex) =>
        SeriesColors[Math.Abs(seriesIndex) % SeriesColors.Length];

    public static bool Contains(string key) =>
        Metrics.Any(metric => string.Equals(
            metric.Key,
            key,
            StringComparison.Ordinal));

    /// <summary>
    /// An unknown key is returned as its own label.
    /// </summary>
    public static string Name(string key) =>
        Metrics.FirstOrDefault(metric => string.Equals(
            metric.Key,
            key,
            StringComparison.Ordinal))?.Name ?? key;

    /// <summary>
    /// An unknown key yields 0 rather than throwing.
    /// </summary>
    public static decimal Value(
        MarketplaceDashboardMetrics metrics,
        string key) => key switch
        {
            "revenue" => metrics.EffectiveSalesAmount,
            "operational_sales" => metrics.OperationalSalesAmount,
            "realization" => metrics.EffectiveRealization,
            "orders_amount" => metrics.EffectiveOrderAmount,
            "returns" => metrics.ReturnAmount,
            "payout" => metrics.Payout,
            "marketplace_discount" => metrics.MarketplaceDiscount,
            "profit" => metrics.Profit,
            "profit_without_operating" =>
                metrics.ProfitWithoutOperatingExpenses,
            "cost" => metrics.CostOfGoods,
            "wb_deductions" => metrics.TotalMarketplaceDeductions,
            "commission" => metrics.FactCommission,
            "nominal_commission" => metrics.NominalCommission,
            "acquiring" => metrics.Acquiring,
            "logistics" => metrics.Logistics,
            "advertising" => metrics.AdvertisingTotal,
            "penalties" => metrics.Penalties,
            "other_deductions" => metrics.Deductions,
            "taxes" => metrics.Tax,
            "operating_expenses" => metrics.OwnExpenses,
            "external_costs" => metrics.ExternalExpenses,
            _ => 0m
        };

    public static IReadOnlyList<string> Normalize(
        IEnumerable<string> keys)
    {
        // Renaming runs before Contains, so operating_expenses survives as external_costs;
        // Distinct after the rename drops it if external_costs was also chosen, and Take keeps the
        // first six in input order.
        var normalized = keys
            .Select(key => key == "operating_expenses" ? "external_costs" : key)
            .Where(Contains)
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumSeries)
            .ToArray();
        // An empty result, including input made only of unknown keys, falls back to the four
        // default keys.
        return normalized.Length == 0 ? DefaultKeys : normalized;
    }
}
