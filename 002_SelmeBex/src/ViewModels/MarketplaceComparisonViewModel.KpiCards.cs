/*
 * Turns a marketplace dashboard report into the ordered list of KPI cards that the comparison view
 * shows. RebuildKpiCards builds one card per metric from the current and previous periods. It adds
 * stock, summary-source and custom cards, then filters, orders and sizes them by the active
 * dashboard view's layout before filling KpiCards. Each card goes through Card, which picks a
 * growth direction and asks Change for the change caption and the brush resource keys that colour
 * it. Captions and brush keys are plain strings, so the view resolves the brushes by key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, IDataTableHost, IDataTableRowPinHost
{
    /// <summary>
    /// Replaces the whole KpiCards collection on every call, so no card carries over from an
    /// earlier call. The result depends on the report, SelectedMarketplace and the active dashboard
    /// view, so a change to any of them needs another call.
    /// </summary>
    private void RebuildKpiCards(MarketplaceDashboardReport? report)
    {
        // Clearing before the null check means a null report leaves the dashboard with no cards
        // rather than stale ones.
        KpiCards.Clear();
        if (report is null)
        {
            return;
        }

        // Every card compares the same metric taken from these two periods. Previous is
        // dereferenced without a null check on each card below.
        MarketplaceDashboardMetrics current = report.Current;
        MarketplaceDashboardMetrics previous = report.Previous;
        // Computed once and used three times: to show a dash instead of the cashback amount, to
        // mark that card as incomplete, and to withhold its breakdown rows in the loop below.
        bool buyerCashbackMissing = MarketplaceBuyerCashbackAvailability.IsDashboardValueMissing(current, previous, SelectedMarketplace());
        // Each entry passes key, label, display text, then the current and previous numbers that
        // drive the change caption. These numbers are not always the displayed ones:
        // advertising_orders shows spend in money but compares TotalAdvertisingDrrByOrders in
        // percentage points, and loyalty_program sums LoyaltyParticipation and AccruedCashback for
        // both periods. Capitalization and turnover cards set comparisonUnavailable, so they
        // always get the snapshot caption. Cards fed by order or Ozon data become incomplete when
        // either period lacks that data. Where lowerIsBetter is omitted, as for profit, margin and
        // ROI, a rise counts as an improvement.
        MarketplaceKpiCard[] coreCards =
        [
            Card("profit", "Чистая прибыль", MoneyPercent(current.Profit, current.Margin), current.Profit, previous.Profit, percentagePoints: false),
            Card("profit_without_operating", "Прибыль без опер. расх./Марж. без опер. расх.", MoneyPercent(current.ProfitWithoutOperatingExpenses, current.MarginWithoutOperatingExpenses), current.ProfitWithoutOperatingExpenses, previous.ProfitWithoutOperatingExpenses, percentagePoints: false),
            Card("margin", "Маржинальность по прибыли", Percent(current.Margin), current.Margin, previous.Margin, percentagePoints: true),
            Card("revenue", "Продажи без возвратов", MoneyPieces(current.EffectiveSalesAmount, current.SalesUnits), current.EffectiveSalesAmount, previous.EffectiveSalesAmount, lowerIsBetter: false),
            Card("orders", current.SummaryOrdersUseFinance ? "Заказы *" : "Заказы", current.HasOrderData ? MoneyPieces(current.EffectiveOrderAmount, current.Orders) : "—", current.EffectiveOrderAmount, previous.EffectiveOrderAmount, lowerIsBetter: false, percentagePoints: false, growthDirection: null, comparisonUnavailable: false, incompleteData: !current.HasOrderData || !previous.HasOrderData),
            Card("realization", "Реализация", KpiMoney(current.EffectiveRealization), current.EffectiveRealization, previous.EffectiveRealization, lowerIsBetter: false),
            Card("buyouts", "Выкупы", MoneyPieces(current.BuyoutAmount, current.Buyouts), current.BuyoutAmount, previous.BuyoutAmount, lowerIsBetter: false),
            Card("returns", "Возвраты", MoneyPieces(current.ReturnAmount, current.Returns), current.ReturnAmount, previous.ReturnAmount, lowerIsBetter: true),
            Card("cancellations", "Отмены и невыкупы", Pieces(current.Cancellations), current.Cancellations, previous.Cancellations, lowerIsBetter: true),
            Card("average_sale_price", "Средний чек", KpiMoney(current.AverageCheck), current.AverageCheck, previous.AverageCheck, lowerIsBetter: false),
            Card("price_before_spp", "Цена до СПП", KpiMoney(current.AveragePriceBeforeDiscount), current.AveragePriceBeforeDiscount, previous.AveragePriceBeforeDiscount, lowerIsBetter: false),
            Card("marketplace_discount", "СПП", MoneyPercent(current.MarketplaceDiscount, current.ShareOfSales(current.MarketplaceDiscount)), current.MarketplaceDiscount, previous.MarketplaceDiscount, lowerIsBetter: false),
            Card("buyer_cashback", "Использованный покупателем CashBack", buyerCashbackMissing ? "—" : MoneyPercent(current.BuyerCashback, current.ShareOfSales(current.BuyerCashback)), current.BuyerCashback, previous.BuyerCashback, growthDirection: MetricGrowthDirection.Neutral, incompleteData: buyerCashbackMissing),
            Card("buyout_rate", "Процент выкупа", Percent(current.BuyoutRate), current.BuyoutRate, previous.BuyoutRate, lowerIsBetter: false, percentagePoints: true),
            Card("cost", "Себестоимость", MoneyPercent(current.CostOfGoods, current.ShareOfSales(current.CostOfGoods)), current.CostOfGoods, previous.CostOfGoods, lowerIsBetter: true),
            Card("average_unit_cost", "Себестоимость на ед.", KpiMoney(current.AverageUnitCost), current.AverageUnitCost, previous.AverageUnitCost, lowerIsBetter: true),
            Card("operating_expenses", "Всего внешних расходов", MoneyPercent(current.OwnExpenses, current.ShareOfSales(current.OwnExpenses)), current.OwnExpenses, previous.OwnExpenses, lowerIsBetter: true),
            Card("wb_deductions", SelectedMarketplace() is MarketplaceKind.Ozon ? "Все удержания Ozon" : SelectedMarketplace() is MarketplaceKind.Wildberries ? "Все удержания WB" : "Все удержания МП", MoneyPercent(current.TotalMarketplaceDeductions, current.ShareOfSales(current.TotalMarketplaceDeductions)), current.TotalMarketplaceDeductions, previous.TotalMarketplaceDeductions, lowerIsBetter: true),
            Card("commission", "Комиссия", MoneyPercent(current.Commission, current.ShareOfSales(current.Commission)), current.Commission, previous.Commission, lowerIsBetter: true),
            Card("nominal_commission", "Номинальная комиссия", MoneyPercent(current.NominalCommission, current.ShareOfSales(current.NominalCommission)), current.NominalCommission, previous.NominalCommission, lowerIsBetter: true),
            Card("wb_reward", "Итоговое вознаграждение ВБ", KpiMoney(current.WbReward), current.WbReward, previous.WbReward, lowerIsBetter: true),
            Card("acquiring", "Эквайринг", MoneyPercent(current.Acquiring, current.ShareOfSales(current.Acquiring)), current.Acquiring, previous.Acquiring, lowerIsBetter: true),
            Card("logistics", "Логистика", MoneyPercent(current.Logistics, current.ShareOfSales(current.Logistics)), current.Logistics, previous.Logistics, lowerIsBetter: true),
            Card("delivery_logistics", "Логистика доставок", MoneyPercent(current.DeliveryLogistics, current.ShareOfSales(current.DeliveryLogistics)), current.DeliveryLogistics, previous.DeliveryLogistics, lowerIsBetter: true),
            Card("return_logistics", "Логистика возвратов", MoneyPercent(current.ReturnLogistics, current.ShareOfSales(current.ReturnLogistics)), current.ReturnLogistics, previous.ReturnLogistics, lowerIsBetter: true),
            Card("storage", "Хранение", MoneyPercent(current.Storage, current.ShareOfSales(current.Storage)), current.Storage, previous.Storage, lowerIsBetter: true),
            Card("acceptance", "Плат. приемка", MoneyPercent(current.Acceptance, current.ShareOfSales(current.Acceptance)), current.Acceptance, previous.Acceptance, lowerIsBetter: true),
            Card("advertising", "Реклама всего/ДРР", MoneyPercent(current.AdvertisingTotal, current.TotalAdvertisingDrr), current.AdvertisingTotal, previous.AdvertisingTotal, lowerIsBetter: true),
            Card("advertising_orders", "Реклама всего/ДРРз", current.HasOrderData ? MoneyPercent(current.AdvertisingTotal, current.TotalAdvertisingDrrByOrders) : KpiMoney(current.AdvertisingTotal) + " / —", current.TotalAdvertisingDrrByOrders, previous.TotalAdvertisingDrrByOrders, lowerIsBetter: true, percentagePoints: true, growthDirection: null, comparisonUnavailable: false, incompleteData: !current.HasOrderData || !previous.HasOrderData),
            Card("other_deductions", "Прочие удержания", MoneyPercent(current.Deductions, current.ShareOfSales(current.Deductions)), current.Deductions, previous.Deductions, lowerIsBetter: true),
            Card("penalties", "Штрафы", MoneyPercent(current.Penalties, current.ShareOfSales(current.Penalties)), current.Penalties, previous.Penalties, lowerIsBetter: true),
            Card("reward_corrections", "Корректировки вознаграждения", MoneyPercent(current.RewardCorrections, current.ShareOfSales(current.RewardCorrections)), current.RewardCorrections, previous.RewardCorrections, lowerIsBetter: true),
            Card("compensation_damage", "Компенсация без баллов", MoneyPieces(current.CompensationWithoutPoints, current.CompensationUnits), current.CompensationWithoutPoints, previous.CompensationWithoutPoints, lowerIsBetter: false),
            Card("defect_compensation", "Компенсация брака", KpiMoney(current.DefectCompensation), current.DefectCompensation, previous.DefectCompensation, lowerIsBetter: false),
            Card("defect_units", "Кол-во брака", Pieces(current.DefectUnits), current.DefectUnits, previous.DefectUnits, lowerIsBetter: true),
            Card("damage_compensation", "Компенсация ущерба", KpiMoney(current.DamageCompensation), current.DamageCompensation, previous.DamageCompensation, lowerIsBetter: false),
            Card("damage_units", "Кол-во ущерба", Pieces(current.DamageUnits), current.DamageUnits, previous.DamageUnits, lowerIsBetter: true),
            Card("compensation_points", "Компенсация с баллами", MoneyPercent(current.CompensationWithPoints, current.ShareOfSales(current.CompensationWithPoints)), current.CompensationWithPoints, previous.CompensationWithPoints, lowerIsBetter: false),
            Card("loyalty_program", "Участие в ПЛ", MoneyPercent(current.LoyaltyParticipation + current.AccruedCashback, current.ShareOfSales(current.LoyaltyParticipation + current.AccruedCashback)), current.LoyaltyParticipation + current.AccruedCashback, previous.LoyaltyParticipation + previous.AccruedCashback, lowerIsBetter: true),
            Card("accrued_cashback", "Начисленный Cashback покупателям", MoneyPercent(current.AccruedCashback, current.ShareOfSales(current.AccruedCashback)), current.AccruedCashback, previous.AccruedCashback, lowerIsBetter: true),
            Card("wb_promotion", "Продвижение WB", MoneyPercent(current.WbPromotion, current.ShareOfSales(current.WbPromotion)), current.WbPromotion, previous.WbPromotion, lowerIsBetter: true),
            Card("jam", "Джем", MoneyPercent(current.Jam, current.ShareOfSales(current.Jam)), current.Jam, previous.Jam, lowerIsBetter: true),
            Card("review_writeoff", "Списание за отзыв", MoneyPercent(current.ReviewWriteoff, current.ShareOfSales(current.ReviewWriteoff)), current.ReviewWriteoff, previous.ReviewWriteoff, lowerIsBetter: true),
            Card("transit", "Транзит", MoneyPercent(current.Transit, current.ShareOfSales(current.Transit)), current.Transit, previous.Transit, lowerIsBetter: true),
            Card("supply_change", "Изменение условий поставки", MoneyPercent(current.SupplyChange, current.ShareOfSales(current.SupplyChange)), current.SupplyChange, previous.SupplyChange, lowerIsBetter: true),
            Card("utilization", "Утилизация", MoneyPercent(current.UtilizationDeduction, current.ShareOfSales(current.UtilizationDeduction)), current.UtilizationDeduction, previous.UtilizationDeduction, lowerIsBetter: true),
            Card("other_wb_deductions", "Прочие удержания WB", MoneyPercent(current.OtherWbDeductions, current.ShareOfSales(current.OtherWbDeductions)), current.OtherWbDeductions, previous.OtherWbDeductions, lowerIsBetter: true),
            Card("payment_schedule", "Разовое изменение срока вывода ДС", MoneyPercent(current.PaymentSchedule, current.ShareOfSales(current.PaymentSchedule)), current.PaymentSchedule, previous.PaymentSchedule, lowerIsBetter: true),
            Card("payout", "Оплата на Р/С", KpiMoney(current.Payout), current.Payout, previous.Payout, lowerIsBetter: false),
            Card("tax_base", "Налоговая база", KpiMoney(current.TaxBase), current.TaxBase, previous.TaxBase, lowerIsBetter: false),
            Card("vat", "НДС", MoneyPercent(current.Vat, current.ShareOfSales(current.Vat)), current.Vat, previous.Vat, lowerIsBetter: true),
            Card("usn", "Налог УСН/АУСН", MoneyPercent(current.Usn, current.ShareOfSales(current.Usn)), current.Usn, previous.Usn, lowerIsBetter: true),
            Card("taxes", "Всего налогов", MoneyPercent(current.Tax, current.ShareOfSales(current.Tax)), current.Tax, previous.Tax, lowerIsBetter: true),
            Card("roi", "ROI", Percent(current.Roi), current.Roi, previous.Roi, percentagePoints: true),
            Card("capitalization_cost", "Капитализация по себес.", KpiMoney(current.MarketplaceCapitalization), current.MarketplaceCapitalization, previous.MarketplaceCapitalization, lowerIsBetter: false, percentagePoints: false, growthDirection: null, comparisonUnavailable: true),
            Card("capitalization_retail", "Капитализация по розн.", KpiMoney(current.RetailCapitalization), current.RetailCapitalization, previous.RetailCapitalization, lowerIsBetter: false, percentagePoints: false, growthDirection: null, comparisonUnavailable: true),
            Card("own_capitalization", "Капитализ. на моих складах", KpiMoney(current.OwnCapitalization), current.OwnCapitalization, previous.OwnCapitalization, lowerIsBetter: false, percentagePoints: false, growthDirection: null, comparisonUnavailable: true),
            Card("average_capitalization", "Капитализация запасов всего", KpiMoney(current.TotalInventoryCapitalization), current.TotalInventoryCapitalization, previous.TotalInventoryCapitalization, lowerIsBetter: false, percentagePoints: false, growthDirection: null, comparisonUnavailable: true),
            Card("turnover_sales", "Оборачиваемость по прод.", Days(current.SalesTurnoverDays), current.SalesTurnoverDays, previous.SalesTurnoverDays, lowerIsBetter: true, percentagePoints: false, growthDirection: null, comparisonUnavailable: true),
            Card("turnover_orders", "Оборачиваемость по зак.", current.HasOrderData ? Days(current.OrdersTurnoverDays) : "—", current.OrdersTurnoverDays, previous.OrdersTurnoverDays, lowerIsBetter: true, percentagePoints: false, growthDirection: null, comparisonUnavailable: true),
            Card("average_logistics", "Ср. стоимость логистики на 1 шт.", KpiMoney(current.AverageLogisticsPerUnit), current.AverageLogisticsPerUnit, previous.AverageLogisticsPerUnit, lowerIsBetter: true),
            Card("average_profit", "Средняя прибыль на 1 шт.", KpiMoney(current.AverageProfitPerUnit), current.AverageProfitPerUnit, previous.AverageProfitPerUnit, lowerIsBetter: false),
            Card("ozon_price_after_discount", "Цена со скидкой Ozon", current.HasOzonData ? KpiMoney(current.OzonAveragePriceAfterDiscount) : "—", current.OzonAveragePriceAfterDiscount, previous.OzonAveragePriceAfterDiscount, lowerIsBetter: false, percentagePoints: false, growthDirection: null, comparisonUnavailable: false, incompleteData: !current.HasOzonData || !previous.HasOzonData)
        ];

        // Array order is only a final tie-break: OrderBy and ThenBy are stable, so cards with
        // equal layout order and equal name keep this sequence.
        MarketplaceKpiCard[] allCards = [.. coreCards, .. BuildStockKpiCards(current, previous),
            .. BuildSummarySourceCards(current, previous), .. BuildCustomKpiCards(report)];
        // ToDictionary throws if two layout entries share a Key, so keys in the active view must
        // be unique. Matching is ordinal, so the case must match exactly.
        Dictionary<string, DashboardMetricLayout> layout = ActiveDashboardView().Metrics
            .ToDictionary(metric => metric.Key, StringComparer.Ordinal);
        // Fetched once before the loop; its HasCurrentData gates the breakdown rows of every card.
        var loadState = DashboardLoadState();

        // A card is shown unless its layout entry sets IsVisible to false, so a metric missing
        // from the layout is visible by default. Cards follow the layout order; cards without an
        // entry come last, by name.
        foreach (MarketplaceKpiCard card in allCards
                     .Where(card => !layout.TryGetValue(card.Key, out DashboardMetricLayout? customisation)
                                    || customisation.IsVisible)
                     .OrderBy(card => layout.TryGetValue(card.Key, out DashboardMetricLayout? customisation) ? customisation.Order : int.MaxValue)
                     .ThenBy(card => card.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Looked up again because the out variables in the filter and sort lambdas do not
            // reach the loop body. A card without a layout entry gets the Standard size.
            DashboardWidgetSize size = layout.TryGetValue(card.Key, out DashboardMetricLayout? customisation)
                ? customisation.Size : DashboardWidgetSize.Standard;
            // Rows are built only when the current period has data, the metric is not marked
            // missing in the current metrics, and the cashback card is not in its missing state.
            // Otherwise the card gets an empty collection. The breakdown receives the card's
            // compared current value and the period's EffectiveSalesAmount.
            card.BreakdownRows = loadState.HasCurrentData && !MarketplaceDashboardValueAvailability.IsMissing(current, card.Key)
                && !(card.Key == "buyer_cashback" && buyerCashbackMissing)
                ? BuildKpiBreakdownRows(card.Key, card.CurrentValue, current.EffectiveSalesAmount) : [];
            // Compact maps to 222 and Wide to 562; Standard and any other size fall through to
            // 276.
            card.CardWidth = size switch { DashboardWidgetSize.Compact => 222d, DashboardWidgetSize.Wide => 562d, _ => 276d };
            // BreakdownRows and CardWidth are set before the card enters the collection, so each
            // card is complete when added.
            KpiCards.Add(card);
        }
    }

    /// <summary>
    /// An explicit growthDirection takes precedence; otherwise lowerIsBetter selects LowerIsBetter
    /// or HigherIsBetter. comparisonUnavailable and incompleteData both make Change return the
    /// neutral snapshot result, and the two flags differ only in the caption. The value text is
    /// stored as given. The hint and calculation explanation are looked up by key, and the hint
    /// falls back to an empty string for keys ValueHintFor does not list.
    /// </summary>
    private static MarketplaceKpiCard Card(
        string key, string name, string value, decimal current, decimal previous,
        bool lowerIsBetter = false, bool percentagePoints = false,
        MetricGrowthDirection? growthDirection = null,
        bool comparisonUnavailable = false,
        bool incompleteData = false)
    {
        (string text, string textBrush, string background, string accentBackground) = Change(
            current,
            previous,
            growthDirection ?? (lowerIsBetter ? MetricGrowthDirection.LowerIsBetter : MetricGrowthDirection.HigherIsBetter),
            percentagePoints,
            comparisonUnavailable || incompleteData);
        // Replaces the snapshot caption with the insufficient-data wording but keeps its neutral
        // brushes. An incomplete card therefore looks like a snapshot card apart from its text.
        if (incompleteData)
        {
            text = "недостаточно данных";
        }
        // CurrentValue and PreviousValue hold the compared numbers, not the displayed text.
        // RebuildKpiCards later passes CurrentValue to the breakdown, so for advertising_orders
        // that input is a ratio rather than the shown amount.
        return new MarketplaceKpiCard
        {
            Key = key, Name = name, ValueText = value, ValueHint = ValueHintFor(key),
            CalculationExplanation = MarketplaceKpiCalculationExplanations.ForBuiltIn(key),
            ChangeText = text, ChangeTextBrushKey = textBrush,
            CardBackgroundBrushKey = background, ChangeBackgroundBrushKey = accentBackground,
            CurrentValue = current, PreviousValue = previous
        };
    }

    /// <summary>
    /// The hints explain the second number of two-part values. The profit and advertising_orders
    /// arms are checked before the SalesShareKeys lookup, so their wording wins even if that set
    /// also lists them. Any other key gets an empty hint.
    /// </summary>
    private static string ValueHintFor(string key) => key switch
    {
        "profit" or "profit_without_operating" => "Второе число — маржинальность: доля этой суммы в продажах за период.",
        "advertising_orders" => "Второе число — доля рекламных расходов в сумме заказов за период.",
        _ when SalesShareKeys.Contains(key) => "Второе число — доля этой суммы в продажах за период.",
        _ => ""
    };

    /// <summary>
    /// Returns the caption plus three brush resource keys: caption text colour, card background and
    /// the caption's accent background. The tone from DashboardMetricChangePolicy decides colour
    /// only. The arrow always follows the sign of the raw difference, so a falling lower-is-better
    /// metric shows ↓ with success colours when the policy rates it positive.
    /// </summary>
    private static (string Text, string TextBrush, string Background, string AccentBackground) Change(
        decimal current, decimal previous, MetricGrowthDirection growthDirection, bool percentagePoints, bool comparisonUnavailable)
    {
        // Checked before any arithmetic, so snapshot metrics never get a percentage, even when
        // previous is zero.
        if (comparisonUnavailable)
        {
            return ("текущий снимок", "SecondaryTextBrush", "SurfaceBrush", "SubtleHoverBrush");
        }

        // Evaluated before the equality check; when the values are equal, the tone is discarded
        // and the neutral result below is returned.
        DashboardMetricChangeTone tone = DashboardMetricChangePolicy.Evaluate(current, previous, growthDirection);
        if (current == previous)
        {
            return ("без изменений", "SecondaryTextBrush", "SurfaceBrush", "SubtleHoverBrush");
        }

        decimal delta = current - previous;
        string symbol = delta > 0 ? "↑" : "↓";
        // A zero previous value gets the new-value caption, which also keeps the relative branch
        // from dividing by zero. The percentage-point branch treats values as fractions: a margin
        // going from 0.25 to 0.28 gives delta 0.03, shown as ↑ 3.0 п.п. Other metrics show change
        // relative to the absolute previous value: 100 to 120 gives 20/100 = 0.2, which P1 formats
        // for the current culture as 20.0 % or similar. Going from -50 to -40 gives 10/50, so the
        // caption reads ↑ 20.0 %.
        string text = previous == 0
            ? symbol + " новое значение"
            : percentagePoints
                ? $"{symbol} {Math.Abs(delta * 100m):N1} п.п."
                : $"{symbol} {Math.Abs(delta / Math.Abs(previous)):P1} к прошлому";
        // Positive and Negative tones get success or critical text and surface brushes, with a
        // plain surface accent. Any other tone keeps the neutral brushes but still shows the arrow
        // caption.
        return tone switch
        {
            DashboardMetricChangeTone.Positive => (text, "SuccessTextBrush", "SuccessSurfaceBrush", "SurfaceBrush"),
            DashboardMetricChangeTone.Negative => (text, "CriticalTextBrush", "CriticalSurfaceBrush", "SurfaceBrush"),
            _ => (text, "SecondaryTextBrush", "SurfaceBrush", "SubtleHoverBrush"),
        };
    }
}
