/*
 * Breaks a few headline article metrics into named, signed parts read from an
 * OperationalArticleMetricValues instance. CanExpand reports which keys have a breakdown.
 * Components builds the parts, negating costs so they read as deductions. PerUnit turns per-unit
 * costs into totals.
 */
using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.Operational;

public static class OperationalMetricBreakdown
{
    public const string BaseMarginKey = "base_margin";
    public const string ForecastProfitKey = "forecast_profit_before_operating";
    public const string StockKey = "marketplace_stock";

    public static bool CanExpand(string key) =>
        key is BaseMarginKey or ForecastProfitKey or StockKey;

    public static IReadOnlyList<OperationalMetricComponent> Components(
        string key,
        OperationalArticleMetricValues values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // If the headline total itself is null, an empty list is returned, so no parts are shown
        // for a value that is missing.
        if ((key == BaseMarginKey && values.BaseMargin == null)
            || (key == ForecastProfitKey && values.ForecastProfit == null))
            return [];

        // For ForecastProfitKey only ForecastProfit is checked above, so a null BaseMargin is
        // shown as 0 here.
        return key switch
        {
            BaseMarginKey =>
            [
                new("Прогноз. продажи до СПП", values.ForecastSalesBeforeSpp),
                new("Себестоимость", -PerUnit(values.CostPerUnit, values)),
                new("Логистика", -PerUnit(values.LogisticsPerUnit, values)),
                new("Комиссия + эквайринг", -PerUnit(values.CommissionAcquiringPerUnit, values)),
                new("Налоги", -PerUnit(values.TaxPerUnit, values)),
                new("Хранение", -values.StorageTotal)
            ],
            ForecastProfitKey =>
            [
                new("Маржа базовая", values.BaseMargin ?? 0m),
                new("Рекламный расход", -values.EffectiveAdvertisingSpend)
            ],
            _ => []
        };
    }

    /// <summary>
    /// Scales a per-unit cost by forecast sales: CostPerUnit 50 with ForecastSales 10 gives 500,
    /// which Components shows as -500.
    /// </summary>
    private static decimal PerUnit(
        decimal perUnit,
        OperationalArticleMetricValues values) =>
        perUnit * values.ForecastSales;
}

public sealed record OperationalMetricComponent(string Name, decimal Value);
