/*
 * Works out the relative change between a current and a previous metric value, formats it as text
 * and marks it as good, bad or neutral using the metric's growth direction. GrowthDirection checks
 * exact keys before substring patterns. Because of that order, margin_per_order_after_cpo stays
 * higher-is-better even though it contains _cpo, and days_of_stock is not caught by the stock
 * rule. Any key that matches nothing counts as higher-is-better.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Tables;
using System;
using System.Globalization;

namespace SelmeBex.Domain.Operational;

/// <summary>
/// Displays metric change without mistaking it for a performance signal.
/// </summary>
public static class OperationalMetricChangePolicy
{
    public static (string Text, TableValueSignal Signal) Change(decimal? current, decimal? previous, string metricKey)
    {
        if (current is null || previous is null)
        {
            return ("", TableValueSignal.Neutral);
        }
        if (previous == 0)
        {
            // With a zero baseline no ratio exists: zero against zero is blank, and any other
            // value is labelled as new and left neutral, whichever way it moved.
            return current == 0 ? ("", TableValueSignal.Neutral) : ("новый", TableValueSignal.Neutral);
        }
        // Dividing by the absolute previous value keeps the sign tied to the direction of
        // movement: 80 to 120 gives 0.5, and a loss of -100 shrinking to -50 also gives +0.5.
        var value = (current.Value - previous.Value) / Math.Abs(previous.Value);
        var direction = GrowthDirection(metricKey);
        // A change is Positive when its sign matches the preferred direction, so storage_total
        // rising gives Negative because it is LowerIsBetter.
        var signal = value == 0m || direction == MetricGrowthDirection.Neutral
            ? TableValueSignal.Neutral
            : (value > 0m) == (direction == MetricGrowthDirection.HigherIsBetter)
                ? TableValueSignal.Positive
                : TableValueSignal.Negative;
        // P1 adds the minus sign itself, so only increases get an explicit plus: 0.5 renders as
        // +50.0%, laid out by the current culture.
        return ((value > 0m ? "+" : "") + value.ToString("P1", CultureInfo.CurrentCulture), signal);
    }

    /// <summary>Returns the value-direction for a metric without assigning a company verdict.</summary>
    public static MetricGrowthDirection GrowthDirection(string key) => key switch
    {
        "margin_per_order_after_cpo" or "days_of_stock" => MetricGrowthDirection.HigherIsBetter,
        "storage_total" or "breakeven_price" => MetricGrowthDirection.LowerIsBetter,
        "transitions" => MetricGrowthDirection.HigherIsBetter,
        "marketplace_discount" or "ad_orders_share" => MetricGrowthDirection.Neutral,
        _ when key.Contains("drr", StringComparison.Ordinal) || key.Contains("_cpc", StringComparison.Ordinal)
            || key.Contains("_cpm", StringComparison.Ordinal) || key.Contains("_cpo", StringComparison.Ordinal)
            || key.Contains("_cpl", StringComparison.Ordinal) || key.Contains("_cps", StringComparison.Ordinal)
            || key is "operating_expenses" or "logistics_per_unit" or "tax_rate" or "tax_per_unit"
                or "commission_acquiring_per_unit" or "commission_acquiring_rate" or "storage_per_unit" or "cost_per_unit"
            => MetricGrowthDirection.LowerIsBetter,
        _ when key.Contains("budget", StringComparison.Ordinal) || key.Contains("price_", StringComparison.Ordinal)
            || key.Contains("stock", StringComparison.Ordinal) || key.Contains("impressions", StringComparison.Ordinal)
            || key.Contains("clicks", StringComparison.Ordinal)
            => MetricGrowthDirection.Neutral,
        _ => MetricGrowthDirection.HigherIsBetter,
    };
}
