/*
 * Defines named column presets, each a key, a display name and an ordered list of metric keys.
 * Find looks presets up by exact, case-sensitive key, and DefaultKey points to the morning preset.
 * LegacyMorningKeys holds an older morning column list separately from the current one. The
 * recommended preset takes its keys from OperationalMetricCatalog.DefaultVisibleKeys, so it
 * changes with that catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Operational;

/// <summary>Named column set for repeatable manager views; not a separate SKU×period cell store.</summary>
public sealed record OperationalMetricPreset(string Key, string Name, IReadOnlyList<string> MetricKeys);

/// <summary>Built-in roles plus legacy morning defaults.</summary>
public static class OperationalMetricPresets
{
    /// <summary>
    /// This must equal a Key in All, or Find(DefaultKey) returns null.
    /// </summary>
    public const string DefaultKey = "morning";
    /// <summary>
    /// Ordinal comparison makes "Morning" miss, and an unknown key returns null. Keys in All are
    /// distinct, so the first match is the only one.
    /// </summary>
    public static OperationalMetricPreset? Find(string key)
        => All.FirstOrDefault(preset => string.Equals(preset.Key, key, StringComparison.Ordinal));

    /// <summary>Historical morning default; retained to upgrade an unchanged layout.</summary>
    public static IReadOnlyList<string> LegacyMorningKeys { get; } =
    [
        "actual_orders_units", "actual_orders_amount", "price_before_spp", "order_conversion", "drr_orders", "ads_summary_budget", "margin_per_order_after_cpo",
        "marketplace_stock", "days_of_stock", "sizes_in_stock",
    ];

    /// <summary>
    /// Several presets include Wildberries-only keys such as transitions, carts and
    /// cart_conversion. OperationalMetricMarketplacePolicy.ForProducts drops those columns when no
    /// product is from Wildberries. The morning preset also includes the comment key.
    /// </summary>
    public static IReadOnlyList<OperationalMetricPreset> All { get; } =
    [
        new("morning", "Утро", [
            "actual_orders_units", "actual_orders_amount", "forecast_sales_units", "buyout_rate", "price_before_spp", "price_after_spp", "transitions", "carts",
            "cart_conversion", "order_conversion", "ads_summary_budget", "ads_summary_orders", "ads_summary_ctr", "ads_summary_cpc", "ads_summary_cpo_ad",
            "drr_orders", "forecast_profit_before_operating", "forecast_margin", "marketplace_stock", "days_of_stock", "comment",
        ]),
        new("recommended", "Рекомендуемый", OperationalMetricCatalog.DefaultVisibleKeys),
        new("funnel", "Воронка", [
            "transitions", "carts", "actual_orders_units", "actual_orders_amount", "cart_conversion", "order_conversion", "ads_summary_cr", "buyout_rate",
            "price_before_spp", "marketplace_discount", "price_after_spp",
        ]),
        new("advertising", "Реклама", [
            "ads_summary_impressions", "ads_summary_clicks", "ads_summary_ctr", "ads_summary_cr", "ads_summary_cpc", "ads_summary_cpm", "ads_summary_orders",
            "ads_summary_cpo_ad", "ads_summary_budget", "forecast_profit_before_operating", "drr_orders", "drr_sales", "drr_margin",
        ]),
        new("economics", "Экономика", [
            "actual_orders_units", "forecast_sales_units", "price_before_spp", "price_after_spp", "base_margin_rate", "base_margin", "base_margin_per_order",
            "storage_total", "forecast_profit_before_operating", "forecast_profit_before_operating_per_unit", "forecast_margin", "roi", "cost_per_unit",
            "logistics_per_unit", "commission_acquiring_per_unit", "tax_per_unit",
        ]),
        new("stock", "Запас", [
            "actual_orders_units", "forecast_sales_units", "buyout_rate", "marketplace_stock", "all_stock", "days_of_stock", "storage_total",
        ]),
    ];
}
