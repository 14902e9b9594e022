/*
 * Holds a fixed, ordered table of metric definitions, each pairing a string key with a display
 * name, group name, unit and default-visibility flag. The table is built once in the All property
 * initializer through the helper M, which only forwards its arguments to the record constructor.
 * DefaultVisibleKeys filters the table down to flagged keys in table order, and Find returns one
 * definition by exact key. The keys OperationalMetricBreakdown compares against ("base_margin",
 * "forecast_profit_before_operating" and "marketplace_stock") are among the entries here. The
 * property has only a getter, so the list reference is set once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Operational;

/// <summary>
/// Describes one column-like metric. Key is the identifier that Find matches with ordinal,
/// case-sensitive comparison. DisplayName is the text meant for people and carries its own unit
/// suffix, such as "₽" or "%". GroupName is a label shared by several entries. Unit takes one of
/// the OperationalMetricUnit values used in the table: Units, Money, Percent, Number or Text.
/// IsVisibleByDefault defaults to false, so a definition built without it is left out of
/// DefaultVisibleKeys. Because this is a record, two definitions with the same five values compare
/// equal.
/// </summary>
public sealed record OperationalMetricDefinition(
    string Key,
    string DisplayName,
    string GroupName,
    OperationalMetricUnit Unit,
    bool IsVisibleByDefault = false);

/// <summary>
/// Entries are kept in one flat list that is not sorted or grouped by GroupName. The same group
/// shows up in separate runs: "Воронка" covers the first two entries, comes back for
/// cart_conversion and order_conversion, and appears again for organic_clicks near the end. A
/// caller that displays metrics by group has to group them itself. The order of All is the order
/// that DefaultVisibleKeys returns and the order Find scans, so moving an entry changes both. Each
/// key in the table appears once. If a key were added twice, Find would return the earlier entry,
/// and DefaultVisibleKeys could list that key twice.
/// </summary>
public static class OperationalMetricCatalog
{
    /// <summary>
    /// The initializer runs once for the type, and every member below reads this same list. Each
    /// row passes key, display name, group name and unit, and some rows pass true as a fifth
    /// argument to be shown by default. To add a metric, add a row here. Its key must be new,
    /// because Find stops at the first match. Its unit must fit the values the metric will hold:
    /// Money for amounts in rubles, Percent for rates, Units for counts, Number for plain figures
    /// such as days_of_stock, and Text for comment. Where a row sits decides where it appears in
    /// DefaultVisibleKeys and in any display that follows table order.
    /// </summary>
    public static IReadOnlyList<OperationalMetricDefinition> All { get; } =
    [
        M("transitions", "Переходы, шт (WB)", "Воронка", OperationalMetricUnit.Units, true),
        M("carts", "Корзины, шт (WB)", "Воронка", OperationalMetricUnit.Units, true),
        M("actual_orders_units", "Факт. заказы, шт", "Экономика и продажи", OperationalMetricUnit.Units, true),
        M("actual_orders_amount", "Факт. заказы, ₽", "Экономика и продажи", OperationalMetricUnit.Money, true),
        M("forecast_sales_units", "Прогноз. продажи, шт", "Экономика и продажи", OperationalMetricUnit.Units, true),
        M("actual_buyouts_units", "Факт. выкупы, шт", "Экономика и продажи", OperationalMetricUnit.Units),
        M("actual_buyouts_amount", "Факт. выкупы, ₽", "Экономика и продажи", OperationalMetricUnit.Money),
        M("actual_returns_units", "Факт. возвраты, шт", "Экономика и продажи", OperationalMetricUnit.Units),
        M("actual_returns_amount", "Факт. возвраты, ₽", "Экономика и продажи", OperationalMetricUnit.Money),
        M("actual_cancellations_units", "Отменённые заказы, шт", "Экономика и продажи", OperationalMetricUnit.Units),
        M("buyout_rate", "Процент выкупа, %", "Экономика и продажи", OperationalMetricUnit.Percent, true),
        M("price_before_spp", "Цена до СПП, ₽", "Экономика и продажи", OperationalMetricUnit.Money, true),
        M("marketplace_discount", "Скидка МП, %", "Экономика и продажи", OperationalMetricUnit.Percent),
        M("price_after_spp", "Цена после СПП, ₽", "Экономика и продажи", OperationalMetricUnit.Money, true),
        M("cart_conversion", "Конверсия в корзину, % (WB)", "Воронка", OperationalMetricUnit.Percent, true),
        M("order_conversion", "Конверсия в заказ, % (WB)", "Воронка", OperationalMetricUnit.Percent, true),
        M("base_margin_rate", "Безубыточный ДРР (маржинальность базовая), %", "Экономика до рекламы", OperationalMetricUnit.Percent),
        M("base_margin", "Маржа базовая, ₽", "Экономика до рекламы", OperationalMetricUnit.Money),
        M("base_margin_per_order", "Маржа базовая с заказа, ₽", "Экономика до рекламы", OperationalMetricUnit.Money),
        M("breakeven_price", "Безубыточная цена, ₽", "Экономика до рекламы", OperationalMetricUnit.Money),
        M("storage_total", "Стоимость хранения, ₽", "Экономика до рекламы", OperationalMetricUnit.Money),
        M("ads_summary_impressions", "Реклама: показы, шт", "Реклама — сводный", OperationalMetricUnit.Units),
        M("ads_summary_clicks", "Реклама: клики, шт", "Реклама — сводный", OperationalMetricUnit.Units),
        M("ads_summary_ctr", "Реклама: CTR, %", "Реклама — сводный", OperationalMetricUnit.Percent, true),
        M("ads_summary_cr", "Реклама: CR клик → заказ, %", "Реклама — сводный", OperationalMetricUnit.Percent),
        M("ads_summary_cpc", "Реклама: CPC, ₽", "Реклама — сводный", OperationalMetricUnit.Money, true),
        M("ads_summary_orders", "Реклама: заказы, шт", "Реклама — сводный", OperationalMetricUnit.Units, true),
        M("ads_summary_cpo_ad", "Реклама: CPO, ₽", "Реклама — сводный", OperationalMetricUnit.Money, true),
        M("ads_summary_budget", "Реклама: расход, ₽", "Реклама — сводный", OperationalMetricUnit.Money, true),
        M("ad_orders_share", "Доля рекламных заказов, %", "Реклама — сводный", OperationalMetricUnit.Percent),
        M("drr_orders", "ДРР по заказам, %", "Экономика и продажи", OperationalMetricUnit.Percent, true),
        M("drr_margin", "ДРР к марже, %", "Экономика и продажи", OperationalMetricUnit.Percent),
        M("operating_expenses", "Операционные расходы (справочно), ₽", "Экономика и продажи", OperationalMetricUnit.Money),
        M("forecast_profit_before_operating", "Прогнозный вклад после рекламы, ₽", "Экономика и продажи", OperationalMetricUnit.Money, true),
        M("forecast_profit_before_operating_per_unit", "Прогнозный вклад после рекламы на 1 ед., ₽", "Экономика и продажи", OperationalMetricUnit.Money),
        M("forecast_margin", "Маржинальность вклада после рекламы, %", "Экономика и продажи", OperationalMetricUnit.Percent, true),
        M("roi", "ROI, %", "Экономика и продажи", OperationalMetricUnit.Percent),
        M("marketplace_stock", "Остатки МП, шт", "Экономика и продажи", OperationalMetricUnit.Units, true),
        M("days_of_stock", "Дней до обнуления остатка", "Экономика и продажи", OperationalMetricUnit.Number, true),
        M("comment", "Комментарий", "Расходы и комментарии", OperationalMetricUnit.Text, true),
        M("forecast_sales_before_spp", "Прогноз. продажи до СПП, ₽", "Экономика и продажи", OperationalMetricUnit.Money),
        M("margin_per_order", "Маржа с заказа, ₽", "Экономика и продажи", OperationalMetricUnit.Money),
        M("all_stock", "Все остатки, шт", "Экономика и продажи", OperationalMetricUnit.Units),
        M("drr_sales", "ДРР к прогнозной выручке, %", "Экономика и продажи", OperationalMetricUnit.Percent),
        M("ads_summary_cpo_all", "Реклама: CPO по всем заказам, ₽", "Реклама — сводный", OperationalMetricUnit.Money),
        M("ads_summary_cpm", "Реклама: CPM, ₽", "Реклама — сводный", OperationalMetricUnit.Money),
        M("ads_summary_cpl", "Реклама: CPL по всем корзинам, ₽ (WB)", "Реклама — сводный", OperationalMetricUnit.Money),
        M("ads_summary_cps", "Реклама: CPS по прогнозу продаж, ₽", "Реклама — сводный", OperationalMetricUnit.Money),
        M("ads_summary_associated_orders", "Реклама: ассоц. заказы, шт", "Реклама — сводный", OperationalMetricUnit.Units),
        M("wb_unified_budget", "Бюджет РК, ₽ (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Money),
        M("wb_unified_ctr", "CTR, % (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Percent),
        M("wb_unified_impressions", "Показы, шт (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Units),
        M("wb_unified_clicks", "Клики, шт (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Units),
        M("wb_unified_cpc", "CPC, ₽ (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Money),
        M("wb_unified_cpm", "CPM, ₽ (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Money),
        M("wb_unified_cpo", "CPO, ₽ (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Money),
        M("wb_unified_orders", "Заказы, шт (Единая ставка)", "WB — единая ставка", OperationalMetricUnit.Units),
        M("wb_manual_budget", "Бюджет РК, ₽ (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Money),
        M("wb_manual_ctr", "CTR, % (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Percent),
        M("wb_manual_impressions", "Показы, шт (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Units),
        M("wb_manual_clicks", "Клики, шт (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Units),
        M("wb_manual_cpc", "CPC, ₽ (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Money),
        M("wb_manual_cpm", "CPM, ₽ (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Money),
        M("wb_manual_cpo", "CPO, ₽ (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Money),
        M("wb_manual_orders", "Заказы, шт (Ручная ставка)", "WB — ручная ставка", OperationalMetricUnit.Units),
        M("wb_manual_search_budget", "Расход на рекламу, ₽ (Ручная, Поиск)", "WB — ручная: Поиск", OperationalMetricUnit.Money),
        M("wb_manual_search_ctr", "CTR, % (Ручная, Поиск)", "WB — ручная: Поиск", OperationalMetricUnit.Percent),
        M("wb_manual_search_impressions", "Показы, шт (Ручная, Поиск)", "WB — ручная: Поиск", OperationalMetricUnit.Units),
        M("wb_manual_search_clicks", "Клики, шт (Ручная, Поиск)", "WB — ручная: Поиск", OperationalMetricUnit.Units),
        M("wb_manual_search_cpc", "CPC, ₽ (Ручная, Поиск)", "WB — ручная: Поиск", OperationalMetricUnit.Money),
        M("wb_manual_search_cpm", "CPM, ₽ (Ручная, Поиск)", "WB — ручная: Поиск", OperationalMetricUnit.Money),
        M("wb_manual_recommendations_budget", "Расход на рекламу, ₽ (Ручная, Полки/Каталог)", "WB — ручная: Полки/Каталог", OperationalMetricUnit.Money),
        M("wb_manual_recommendations_ctr", "CTR, % (Ручная, Полки/Каталог)", "WB — ручная: Полки/Каталог", OperationalMetricUnit.Percent),
        M("wb_manual_recommendations_impressions", "Показы, шт (Ручная, Полки/Каталог)", "WB — ручная: Полки/Каталог", OperationalMetricUnit.Units),
        M("wb_manual_recommendations_clicks", "Клики, шт (Ручная, Полки/Каталог)", "WB — ручная: Полки/Каталог", OperationalMetricUnit.Units),
        M("wb_manual_recommendations_cpc", "CPC, ₽ (Ручная, Полки/Каталог)", "WB — ручная: Полки/Каталог", OperationalMetricUnit.Money),
        M("wb_manual_recommendations_cpm", "CPM, ₽ (Ручная, Полки/Каталог)", "WB — ручная: Полки/Каталог", OperationalMetricUnit.Money),
        M("wb_cpc_budget", "Расход на рекламу, ₽ (CPC)", "WB — CPC", OperationalMetricUnit.Money),
        M("wb_cpc_ctr", "CTR, % (CPC)", "WB — CPC", OperationalMetricUnit.Percent),
        M("wb_cpc_impressions", "Показы, шт (CPC)", "WB — CPC", OperationalMetricUnit.Units),
        M("wb_cpc_clicks", "Клики, шт (CPC)", "WB — CPC", OperationalMetricUnit.Units),
        M("wb_cpc_cpc", "CPC, ₽ (CPC)", "WB — CPC", OperationalMetricUnit.Money),
        M("wb_cpc_cpm", "CPM, ₽ (CPC)", "WB — CPC", OperationalMetricUnit.Money),
        M("wb_cpc_cpo", "CPO, ₽ (CPC)", "WB — CPC", OperationalMetricUnit.Money),
        M("wb_cpc_orders", "Заказы, шт (CPC)", "WB — CPC", OperationalMetricUnit.Units),
        M("organic_clicks", "Клики, шт (орган) (WB)", "Воронка", OperationalMetricUnit.Units),
        M("tax_rate", "Налоги, %", "Расходы и комментарии", OperationalMetricUnit.Percent),
        M("tax_per_unit", "Налоги на 1 ед., ₽", "Расходы и комментарии", OperationalMetricUnit.Money),
        M("logistics_per_unit", "Логистика на 1 ед., ₽", "Расходы и комментарии", OperationalMetricUnit.Money),
        M("commission_acquiring_per_unit", "Комиссия + экв., на 1 ед., ₽", "Расходы и комментарии", OperationalMetricUnit.Money),
        M("commission_acquiring_rate", "Комиссия + экв., %", "Расходы и комментарии", OperationalMetricUnit.Percent),
        M("storage_per_unit", "Хранение на 1 ед., ₽", "Расходы и комментарии", OperationalMetricUnit.Money),
        M("cost_per_unit", "Себестоимость на 1 ед., ₽", "Расходы и комментарии", OperationalMetricUnit.Money),
        M("ozon_search_budget", "Бюджет РК (ОЗК поиск), ₽", "Ozon — ОЗК поиск", OperationalMetricUnit.Money),
        M("ozon_search_ctr", "CTR (ОЗК поиск), %", "Ozon — ОЗК поиск", OperationalMetricUnit.Percent),
        M("ozon_search_cr", "CR (ОЗК поиск), %", "Ozon — ОЗК поиск", OperationalMetricUnit.Percent),
        M("ozon_search_impressions", "Показы (ОЗК поиск), шт", "Ozon — ОЗК поиск", OperationalMetricUnit.Units),
        M("ozon_search_clicks", "Клики (ОЗК поиск), шт", "Ozon — ОЗК поиск", OperationalMetricUnit.Units),
        M("ozon_search_cpc", "CPC (ОЗК поиск), ₽", "Ozon — ОЗК поиск", OperationalMetricUnit.Money),
        M("ozon_search_cpm", "CPM (ОЗК поиск), ₽", "Ozon — ОЗК поиск", OperationalMetricUnit.Money),
        M("ozon_search_orders", "Заказы (ОЗК поиск), шт", "Ozon — ОЗК поиск", OperationalMetricUnit.Units),
        M("ozon_search_cpo", "CPO (ОЗК поиск), ₽", "Ozon — ОЗК поиск", OperationalMetricUnit.Money),
        M("ozon_search_recommendations_budget", "Расход на рекламу (ОЗК поиск и рек.), ₽", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Money),
        M("ozon_search_recommendations_ctr", "CTR (ОЗК поиск и рек.), %", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Percent),
        M("ozon_search_recommendations_cr", "CR (ОЗК поиск и рек.), %", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Percent),
        M("ozon_search_recommendations_impressions", "Показы (ОЗК поиск и рек.), шт", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Units),
        M("ozon_search_recommendations_clicks", "Клики (ОЗК поиск и рек.), шт", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Units),
        M("ozon_search_recommendations_cpc", "CPC (ОЗК поиск и рек.), ₽", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Money),
        M("ozon_search_recommendations_cpm", "CPM (ОЗК поиск и рек.), ₽", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Money),
        M("ozon_search_recommendations_orders", "Заказы (ОЗК поиск и рек.), шт", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Units),
        M("ozon_search_recommendations_cpo", "CPO (ОЗК поиск и рек.), ₽", "Ozon — ОЗК поиск и рекомендации", OperationalMetricUnit.Money),
        M("ozon_pay_per_order_budget", "Расход на рекламу (Оплата за зак.), ₽", "Ozon — оплата за заказ", OperationalMetricUnit.Money),
        M("ozon_pay_per_order_orders", "Факт заказы (Оплата за зак.), шт", "Ozon — оплата за заказ", OperationalMetricUnit.Units),
        M("ozon_pay_per_order_amount", "Заказы (Оплата за зак.), ₽", "Ozon — оплата за заказ", OperationalMetricUnit.Money),
        M("ozon_pay_per_order_cpo", "CPO (Оплата за зак.), ₽", "Ozon — оплата за заказ", OperationalMetricUnit.Money),
        M("ozon_pay_per_order_average_bid", "Доля рекламных расходов в сумме заказов, %", "Ozon — оплата за заказ", OperationalMetricUnit.Percent)
    ];

    /// <summary>
    /// The expression body runs on every access, so each read scans All again and returns a new
    /// array. Callers do not share one instance, and changes they make to a cast array do not
    /// affect later reads. The order follows All: the result starts with "transitions", "carts" and
    /// "actual_orders_units", because those rows pass true. Rows that omit the flag, such as
    /// "actual_buyouts_units" or any of the per-campaign advertising rows, are not included. A
    /// caller that reads this often can cache the result, since the table it is built from does not
    /// change.
    /// </summary>
    public static IReadOnlyList<string> DefaultVisibleKeys =>
        All.Where(metric => metric.IsVisibleByDefault).Select(metric => metric.Key).ToArray();

    /// <summary>
    /// Scans All from the start and returns the first entry whose key is ordinally equal to the
    /// argument. The match is case-sensitive, so "Transitions" finds nothing and only "transitions"
    /// matches. For an unknown key, an empty string or a null key, no entry compares equal and the
    /// result is null, so callers must handle a null result. The scan walks the list on each call,
    /// with cost growing with the number of entries.
    /// </summary>
    public static OperationalMetricDefinition? Find(string key) =>
        All.FirstOrDefault(metric => string.Equals(metric.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Forwards its five arguments unchanged to the OperationalMetricDefinition constructor. Its
    /// own default of false matches the record's default, so a row that omits the last argument is
    /// hidden from DefaultVisibleKeys.
    /// </summary>
    private static OperationalMetricDefinition M(
        string key,
        string displayName,
        string groupName,
        OperationalMetricUnit unit,
        bool isVisibleByDefault = false) =>
        new(key, displayName, groupName, unit, isVisibleByDefault);
}
