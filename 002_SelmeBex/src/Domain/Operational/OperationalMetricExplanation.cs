/*
 * Builds the multi-line tooltip that explains a metric in the operational table. For starts with
 * the table display name and adds fixed notes chosen by key. When the row carries a calculation
 * context, it then adds notes on source freshness, incomplete order history, stock snapshot dates,
 * the reference weeks behind forecasts, and estimated advertising spread. UsesAdvertising
 * separately flags keys whose values include ad charges, either by the ads_, wb_ or ozon_ prefix
 * or by exact name.
 */
using SelmeBex.Domain.Insights;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Operational;

public static class OperationalMetricExplanation
{
    /// <summary>Keys whose values include advertising charges.</summary>
    public static bool UsesAdvertising(string key) => key.StartsWith("ads_", StringComparison.Ordinal)
        || key.StartsWith("wb_", StringComparison.Ordinal) || key.StartsWith("ozon_", StringComparison.Ordinal)
        || key is "forecast_profit_before_operating" or "forecast_profit_before_operating_per_unit" or "forecast_margin" or "ad_orders_share" or "roi"
            or "drr_orders" or "drr_margin" or "drr_sales" or "margin_per_order";
    public static string For(OperationalMetricDefinition metric, OperationalProductRow? row)
    {
        // The display name always comes first, so the remaining notes read as clarifications
        // beneath it.
        var parts = new List<string> { OperationalMetricMarketplacePolicy.TableDisplayName(metric) };
        if (OperationalMetricMarketplacePolicy.IsWildberriesOnly(metric.Key))
        {
            parts.Add("В своде учитываются только товары Wildberries. Для Ozon строка отключена: полная воронка требует расширенного доступа Seller API.");
        }
        if (OperationalWbPlacementCoverage.IsPlacementMetric(metric.Key))
        {
            parts.Add("Разбивка WB учитывает кампании, которые по сохранённым настройкам имеют одно размещение. Статистика смешанных кампаний остаётся в общей «Ручной ставке». Изменения размещения в прошлом могут повлиять на исторический срез.");
            // Placement budgets get an extra note because the number shown is spend from campaign
            // statistics, not the configured budget.
            if (metric.Key.EndsWith("_budget", StringComparison.Ordinal))
            {
                parts.Add("Здесь показан расход по статистике кампаний, а не установленный бюджет. Расход WB.Медиа без привязки к размещению сюда не распределяется.");
            }
        }
        if (metric.Key is "forecast_profit_before_operating" or "forecast_margin" or "forecast_profit_before_operating_per_unit")
        {
            parts.Add("Прогнозная выручка минус себестоимость, логистика, комиссия, налог, хранение и реклама. Общехозяйственные расходы учитываются в P&L.");
        }
        if (metric.Key == "operating_expenses")
        {
            parts.Add("Справочно из затрат. В прогнозный вклад после рекламы не входят.");
        }
        if (metric.Key is "actual_orders_units" or "actual_orders_amount")
        {
            parts.Add("Оперативные заказы по дате оформления. У Ozon сумма заказов не является суммой доставленных продаж.");
        }
        if (metric.Key is "actual_buyouts_units" or "actual_buyouts_amount")
        {
            parts.Add("Фактические продажи за выбранный период показываются только при подтверждённой дате события. Финансовые начисления используются отдельно для экономики и не определяют дату вручения.");
        }
        // Here `or` belongs to the `is` pattern, so the Ozon check applies to both buyout keys;
        // the same grouping holds in the later Ozon conditions.
        if (row?.Marketplace == "Ozon" && metric.Key is "actual_buyouts_units" or "actual_buyouts_amount")
        {
            parts.Add("Ozon: фактическая дата доставки из выгрузок FBO и FBS (UTC+3), а не плановый срок или дата начисления. Сумма — цена покупателя после скидок Ozon × количество; возвраты не вычитаются из выкупов.");
        }
        if (metric.Key is "forecast_sales_units" or "forecast_sales_before_spp")
        {
            parts.Add("Оценка будущего выкупа оформленных заказов: оперативные заказы × исторический процент выкупа. Сумма прогноза — ожидаемое количество × средняя цена заказа. Это не фактические продажи за эти дни.");
        }
        if (metric.Key == "buyout_rate")
        {
            parts.Add("Исторический коэффициент для прогноза по завершённой финансовой истории товара. Не является долей сегодняшних заказов, уже вручённых покупателям.");
        }
        if (OperationalAdvertisingSummaryAvailability.IsSummaryMetric(metric.Key))
        {
            parts.Add("Сводный показатель рекламы за выбранный период. Показы, клики и рекламные заказы берутся из статистики кампаний.");
        }
        if (metric.Key == "ads_summary_orders")
        {
            parts.Add("Прямые рекламные заказы товара; ассоциированные заказы показаны отдельно. Все заказы товара показаны в строке «Факт. заказы, шт».");
        }
        if (metric.Key == "ads_summary_ctr")
        {
            parts.Add("Клики по рекламе / показы рекламы × 100%. Без показов — прочерк.");
        }
        if (metric.Key == "ads_summary_cr")
        {
            parts.Add("Рекламные заказы / рекламные клики × 100%. Без кликов — прочерк.");
        }
        if (metric.Key == "ads_summary_cpc")
        {
            parts.Add("Расход на рекламу / рекламные клики. Без кликов — прочерк.");
        }
        if (metric.Key == "ads_summary_cpm")
        {
            parts.Add("Расход на рекламу / показы рекламы × 1 000. Без показов — прочерк.");
        }
        if (metric.Key == "ads_summary_cpo_ad")
        {
            parts.Add("Расход на рекламу / прямые рекламные заказы. Без рекламных заказов — прочерк.");
        }
        if (metric.Key == "ads_summary_cpo_all")
        {
            parts.Add("Расход на рекламу / все заказы товара, включая органические. Без заказов — прочерк.");
        }
        if (metric.Key == "ads_summary_cpl")
        {
            parts.Add("Расход на рекламу / все добавления товара в корзину, включая органические. Без корзин — прочерк.");
        }
        if (metric.Key == "ads_summary_cps")
        {
            parts.Add("Расход на рекламу / прогнозное количество продаж товара. Без прогноза или при нулевом прогнозе — прочерк.");
        }
        if (metric.Key == "ads_summary_associated_orders")
        {
            parts.Add("WB: заказы артикула из статистики кампании, который не входит в её рекламируемый состав. Если состав на дату заказа неизвестен, показывается прочерк.");
        }
        if (metric.Key == "ad_orders_share")
        {
            parts.Add("Прямые рекламные заказы / все заказы товара × 100%. Расход и клики не влияют на доступность этой доли. Без заказов — прочерк.");
        }
        if (metric.Key == "order_conversion")
        {
            parts.Add("Заказы / корзины только по дням с полной воронкой.");
        }
        if (metric.Key is "price_after_spp" or "marketplace_discount")
        {
            parts.Add("WB: СПП из заказов на дату оформления. Ozon: средняя цена покупателя из отправлений, взвешенная по количеству; количество и сумма заказов должны совпадать с аналитикой. При отсутствии цен — оценка по подтверждённой скидке из финансового отчёта. Изменение цены продавца не считается СПП.");
        }
        if (metric.Key == "marketplace_stock")
        {
            parts.Add("Доступные остатки на складах площадки и продавца (FBW/FBO + FBS/rFBS). Товары в пути не включены.");
        }
        // A null row makes row?.Orders null, which is not equal to 0, so this note appears only
        // for a real row with zero orders.
        if (metric.Key == "price_after_spp" && row?.Orders == 0)
        {
            parts.Add("Без заказов расчёт возможен только при снимке цены продавца в этот день и подтверждённой ставке скидки площадки.");
        }

        // Every note in this block needs the row's calculation context, so with no row or no
        // context the explanation keeps only the key-based notes.
        if (row?.CalculationContext is { } context)
        {
            // A non-null TradingDays gates the operational-source notes, and they apply only to
            // actual_ keys.
            if (context.TradingDays is not null && metric.Key.StartsWith("actual_", StringComparison.Ordinal))
            {
                parts.Add("Оперативные данные заказов и продаж. Финансовые начисления не заменяют эти показатели.");
                // Ozon buyouts come from the sales export, so their freshness uses
                // SalesCapturedAt; every other actual_ metric uses TradingCapturedAt.
                var salesFreshness = row.Marketplace == "Ozon" && metric.Key is "actual_buyouts_units" or "actual_buyouts_amount"
                    ? context.SalesCapturedAt : context.TradingCapturedAt;
                // The capture time is converted with ToLocalTime, so the shown time depends on the
                // machine's time zone.
                if (salesFreshness is { } captured) parts.Add($"Источник обновлён {captured.ToLocalTime():dd.MM.yyyy HH:mm}.");
                if (metric.Key == "actual_cancellations_units") parts.Add("Отмены заказов выбранного периода. Для WB группировка по дате оформления заказа.");
                if (row.Marketplace == "Ozon" && metric.Key is "actual_buyouts_amount" or "actual_returns_amount") parts.Add("Сумма заказов Ozon не подменяет сумму доставленных продаж или возвратов; без подтверждённой суммы — прочерк.");
            }
            // The warning appears if the stored order history is incomplete, or if a multi-day
            // range with both ends set cannot be summed day by day for this row.
            if (!context.HasCompleteOrderHistory || (!context.IsDay && context.From is not null && context.To is not null && !OperationalPeriodMetricCalculator.CanAggregateDays(row)))
            {
                parts.Add("Дневная история заказов неполная: прогноз и неполные дневные заказы не показываются.");
            }
            if (metric.Key is "marketplace_stock" or "days_of_stock" or "all_stock" or "sizes_in_stock")
            {
                // The branches are tried in order: an Ozon row with a capture time, then any
                // end-of-day as-of date, then any capture time, and finally a note that no dated
                // snapshot exists.
                parts.Add(row.Marketplace == "Ozon" && context.StockCapturedAt is { } freshness
                    ? $"Снимок остатка Ozon на складах площадки и продавца: {freshness.ToLocalTime():dd.MM.yyyy HH:mm}. На другую дату остаток не восстанавливается предположением."
                    : context.StockAsOfDate is { } stockDate
                        ? $"Остаток товаров WB на складах площадки и продавца по состоянию на {stockDate:dd.MM.yyyy} 23:59."
                        : context.StockCapturedAt is { } captured
                            ? $"Снимок остатка: {captured.ToLocalTime():dd.MM.yyyy HH:mm}. На другую дату остаток не восстанавливается предположением."
                            : "Нет датированного снимка остатка на конец периода.");
            }
            if (metric.Key is "buyout_rate" or "forecast_sales_units" or "forecast_sales_before_spp" or "commission_acquiring_rate" or "forecast_margin" or "forecast_profit_before_operating" or "cost_per_unit" or "logistics_per_unit" or "tax_per_unit" or "commission_acquiring_per_unit")
            {
                // A reference qualifies only when the period has both ends and the reference ends
                // before To. It must also end no more than seven days before From, or be the
                // reference chosen for From. With From on day 10 and To on day 16, a reference
                // ending on day 5 passes and one ending on day 1 passes only as From's own
                // reference. Results are sorted by end date.
                var formulaReferences = context.References
                    .Where(value => context.From is { } from && context.To is { } to && value.To < to
                        && (value.To >= from.AddDays(-7) || value == context.ReferenceForDate(from)))
                    .OrderBy(value => value.To)
                    .ToArray();
                // Each reference is listed as its start day and month, then its full end date; an
                // empty set gets a note that no completed week with sales exists yet.
                parts.Add(formulaReferences.Length > 0
                    ? "База прогноза: " + string.Join(", ", formulaReferences.Select(value => $"{value.From:dd.MM}–{value.To:dd.MM.yyyy}"))
                    : "Нет завершённой недели с продажами. Прогноз появится после накопления финансовой истории товара.");
            }
            // This note only flags estimated daily advertising detail and is added alongside any
            // other notes.
            if (context.AdvertisingIsEstimated)
            {
                parts.Add("Оценка: недостающая дневная детализация рекламы распределена по календарным дням. Общий расход сохранён.");
            }
        }
        // This check sits outside the context block, so the tax note appears even when no row is
        // given.
        if (metric.Key == "tax_rate")
        {
            parts.Add("Текущая настройка магазина; не история налоговых ставок. Расход на единицу берётся из базы прогноза.");
        }

        // Notes are joined in the order they were added, one per line, using the platform newline.
        return string.Join(Environment.NewLine, parts);
    }
}
