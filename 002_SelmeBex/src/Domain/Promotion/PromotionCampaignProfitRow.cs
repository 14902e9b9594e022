/*
 * Holds one advertising campaign's figures, which are already calculated, and turns them into
 * screen text. Almost every text property first checks that the metric groups it needs are set in
 * the Metrics flags, and that its denominator is positive. If either check fails it shows "—".
 * Otherwise it formats the value through the shared Money or Percent helpers. Status checks prefer
 * StatusOverrideText over the numeric Status. Profit texts depend on HasProfitData and
 * HasForecastProfitData. Automation and keyword-cleanup members have setters, so they can change
 * after the row is created; the other data is init-only.
 */
namespace SelmeBex.Domain.Promotion;

/// <summary>
/// Строка рекламной кампании с уже рассчитанными метриками и текстами для экрана.
/// </summary>
public sealed record PromotionCampaignProfitRow
{
    /// <summary>
    /// Defaults to true, so the buyout-based texts (sales, buyout revenue, buyout DRR, CPS) appear
    /// unless the row is built with this set to false.
    /// </summary>
    public bool HasBuyoutData { get; init; } = true;
    /// <summary>
    /// Defaults to every flag. A row built without setting it therefore shows all metric texts.
    /// </summary>
    public AdvertisingMetricAvailability Metrics { get; init; } = AdvertisingMetricAvailability.All;

    /// <summary>
    /// Every bit in the argument must be present: Spend|Conversions passes only when both flags are
    /// set. An argument of 0 always passes.
    /// </summary>
    public bool HasMetric(AdvertisingMetricAvailability metric) => (Metrics & metric) == metric;
    /// <summary>
    /// Requires profit data for every order. With zero orders it reduces to Economics.HasEconomics
    /// alone.
    /// </summary>
    public bool HasProfitData => Economics.HasEconomics && OrdersWithProfitData >= Orders;
    /// <summary>
    /// Fallback for a WB campaign that spent money but got no orders. Ad profit and ROMI can still
    /// be shown if both spend and conversion statistics are present.
    /// </summary>
    public bool HasForecastProfitData => HasProfitData ||
                                         (MarketplaceShortName == "WB" &&
                                          Orders == 0 && Spend > 0 &&
                                          HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions));

    public long CampaignId { get; init; }
    public string CampaignName { get; init; } = "";
    public int Status { get; init; }
    public string PaymentType { get; init; } = "";
    public string AdvObjectType { get; init; } = "";
    public decimal WeeklyBudget { get; init; }
    public decimal BidPercent { get; init; }
    public string BidType { get; init; } = "";
    public IReadOnlyCollection<string> PlacementTypes { get; init; } = [];

    public int ProductCount { get; init; }
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public int DirectOrders { get; init; }
    public int AssociatedOrders { get; init; }
    public int DirectBaskets { get; init; }
    public int AssociatedBaskets { get; init; }
    public int OrdersWithProfitData { get; init; }
    public decimal Revenue { get; init; }
    public decimal DirectRevenue { get; init; }
    public decimal AssociatedRevenue { get; init; }
    public decimal Spend { get; init; }
    public decimal ProfitBeforeAds { get; init; }
    public decimal AdProfit { get; init; }
    public decimal Romi { get; init; }
    public decimal Drr { get; init; }

    public decimal Ctr { get; init; }
    public decimal Cpc { get; init; }
    public decimal Cpm { get; init; }
    public decimal ClickToBasketRate { get; init; }
    public decimal BasketToOrderRate { get; init; }
    public decimal Cr { get; init; }
    public decimal Cpl { get; init; }
    public decimal Cpo { get; init; }
    public decimal Cps { get; init; }
    public decimal ForecastSales { get; init; }
    public decimal ForecastBuyoutRevenue { get; init; }
    /// <summary>
    /// Spend divided by forecast buyout revenue, or 0 when that revenue is 0. For example, 500 / 10
    /// 000 = 0.05, which Percent shows as 5.0 %.
    /// </summary>
    public decimal DrrBuyout => ForecastBuyoutRevenue == 0 ? 0 : Spend / ForecastBuyoutRevenue;
    /// <summary>
    /// 1 means full coverage. HasPartialStoreEconomics only fires when this is below 1.
    /// </summary>
    public decimal StoreEconomicsRevenueCoverage { get; init; } = 1m;
    public int AssumedZeroCostProductCount { get; init; }
    public decimal UnallocatedSpend { get; init; }
    public decimal AveragePosition { get; init; }
    public decimal AverageSearchBidRubles { get; init; }
    public decimal AverageRecommendationsBidRubles { get; init; }
    /// <summary>
    /// Averages the two zone bids when both are positive; otherwise takes the larger one. For
    /// example, 100 and 140 give 120, while 100 and 0 give 100.
    /// </summary>
    public decimal AverageBidRubles => AverageSearchBidRubles > 0 && AverageRecommendationsBidRubles > 0
        ? (AverageSearchBidRubles + AverageRecommendationsBidRubles) / 2m
        : Math.Max(AverageSearchBidRubles, AverageRecommendationsBidRubles);
    public AdvertisingBreakEvenMetrics Economics { get; init; } = new();

    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public DateTimeOffset? StartedAt { get; init; }

    public IReadOnlyCollection<PromotionProductProfitRow> Products { get; init; } = [];
    public IReadOnlyCollection<PromotionDailyProfitRow> Days { get; init; } = [];
    public IReadOnlyCollection<PromotionPlatformProfitRow> Platforms { get; init; } = [];

    /// <summary>
    /// Automation state has public setters, unlike the init-only campaign data, so it can be
    /// updated on an existing row.
    /// </summary>
    public bool AutomationEnabled { get; set; }
    public string AutomationLastAction { get; set; } = "";
    public DateTimeOffset? AutomationLastCheckedAt { get; set; }
    public PromotionAutomationEditor AutomationEditor { get; set; } = new();

    public IReadOnlyCollection<PromotionKeywordCleanupRecommendation> KeywordCleanupRecommendations { get; set; } = [];
    public IReadOnlyCollection<PromotionKeywordStatistic> KeywordStatistics { get; set; } = [];
    /// <summary>
    /// The default summary asks the user to enter minus-words, and KeywordCleanupStatusText shows
    /// it until a calculation replaces it.
    /// </summary>
    public string KeywordCleanupSummary { get; set; } = "Укажите минус-слова, чтобы увидеть совпадения в кластерах.";
    public DateTimeOffset? KeywordCleanupCalculatedAt { get; set; }

    public string StoreId { get; init; } = "";
    public string StoreName { get; init; } = "";
    public string MarketplaceShortName { get; init; } = "WB";

    /// <summary>
    /// When non-empty, CampaignIdText shows this instead of the numeric CampaignId.
    /// </summary>
    public string CampaignIdOverride { get; init; } = "";

    /// <summary>
    /// When non-empty, this text replaces the numeric Status in every status check and in
    /// StatusText.
    /// </summary>
    public string StatusOverrideText { get; init; } = "";

    public string CampaignIdText => CampaignIdOverride.Length > 0 ? "ID " + CampaignIdOverride : "ID " + CampaignId;
    /// <summary>
    /// Code 9 is the one StatusText labels "Активна", so the text path and the code path agree.
    /// </summary>
    public bool IsRunningCampaign => StatusOverrideText.Length > 0
        ? StatusOverrideText == "Активна"
        : Status == 9;

    /// <summary>
    /// With an override, campaigns stopped by budget and scheduled ones also count as paused;
    /// without one, only code 11 does.
    /// </summary>
    public bool IsPausedCampaign => StatusOverrideText.Length > 0
        ? StatusOverrideText is "Остановлена" or "Остановлена бюджетом" or "Запланирована"
        : Status == 11;

    /// <summary>
    /// Code 4 ("Готова к запуску") adds to the list only when there is no override text.
    /// </summary>
    public bool IsListedCampaign => IsRunningCampaign || IsPausedCampaign ||
                                    (StatusOverrideText.Length == 0 && Status == 4);

    /// <summary>
    /// Codes -1, 7 and 8 map to deleted, finished and cancelled in StatusText.
    /// </summary>
    public bool IsCompletedCampaign => StatusOverrideText.Length > 0
        ? StatusOverrideText is "Архив" or "Завершена"
        : Status is -1 or 7 or 8;

    /// <summary>
    /// Any code not listed, such as 0, falls through to "Статус не определён".
    /// </summary>
    public string StatusText => StatusOverrideText.Length > 0
        ? StatusOverrideText
        : Status switch
        {
            4 => "Готова к запуску",
            7 => "Завершена",
            8 => "Отменена",
            9 => "Активна",
            11 => "На паузе",
            -1 => "Удалена",
            _ => "Статус не определён"
        };

    /// <summary>
    /// For example, PaymentType "cpm" with BidType "manual" gives "CPM · ручная ставка". An empty
    /// PaymentType gives "—", and any other bid type gives "ставка —".
    /// </summary>
    public string TypeText => (PaymentType.Length == 0 ? "—" : PaymentType.ToUpperInvariant()) + " · " +
                              (BidType == "manual" ? "ручная ставка" : BidType == "unified" ? "единая ставка" : "ставка —");

    public string PlacementsText
    {
        get
        {
            // Trimming, lowercasing and a case-insensitive set make duplicate and differently
            // cased entries count once.
            var types = PlacementTypes
                .Select(static x => x.Trim().ToLowerInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // "placement_search_and_category" counts for both search and recommendations, so on
            // its own it yields "Поиск + полки".
            var hasSearch = types.Contains("search") || types.Contains("placement_top_promotion") ||
                            types.Contains("placement_search_and_category");
            var hasRecommendations = types.Contains("recommendations") || types.Contains("recommendation") ||
                                     types.Contains("placement_search_and_category");
            // Only when no known zone matched does the bid type decide: "unified" gives "Все
            // зоны", anything else "Не определено".
            return hasSearch && hasRecommendations ? "Поиск + полки" :
                hasSearch ? "Поиск" :
                hasRecommendations ? "Полки + каталог" :
                BidType == "unified" ? "Все зоны" : "Не определено";
        }
    }

    public string ProductsText => "Товаров: " + ProductCount.ToString("N0");
    /// <summary>
    /// The metric texts below follow one pattern. They show "—" when a needed metric group is
    /// missing or the ratio's base count is not positive, so a stored 0 is never shown as a real
    /// rate.
    /// </summary>
    public string OrdersText => !HasMetric(AdvertisingMetricAvailability.Conversions) ? "—" : Orders.ToString("N0");
    public string RevenueText => !HasMetric(AdvertisingMetricAvailability.Conversions) ? "—" : Money(Revenue);
    public string SpendText => !HasMetric(AdvertisingMetricAvailability.Spend) ? "—" : Money(Spend);
    public string AdProfitText => !HasForecastProfitData ? "—" : Money(AdProfit);
    /// <summary>
    /// Besides forecast profit data, ROMI needs positive spend, since it is a return on that spend.
    /// </summary>
    public string RomiText => !HasForecastProfitData || Spend <= 0 ? "—" : Percent(Romi);
    public string DrrText => !HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) || Revenue <= 0 ? "—" : Percent(Drr);
    public string ViewsText => !HasMetric(AdvertisingMetricAvailability.Traffic) ? "—" : Views.ToString("N0");
    public string ClicksText => !HasMetric(AdvertisingMetricAvailability.Traffic) ? "—" : Clicks.ToString("N0");
    public string BasketsText => !HasMetric(AdvertisingMetricAvailability.Baskets) ? "—" : Baskets.ToString("N0");
    public string CtrText => !HasMetric(AdvertisingMetricAvailability.Traffic) || Views <= 0 ? "—" : Percent(Ctr);
    public string CpcText => !HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic) || Clicks <= 0 ? "—" : Money(Cpc);
    public string CpmText => !HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic) || Views <= 0 ? "—" : Money(Cpm);
    public string ClickToBasketText => !HasMetric(AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Baskets) || Clicks <= 0 ? "—" : Percent(ClickToBasketRate);
    public string BasketToOrderText => !HasMetric(AdvertisingMetricAvailability.Baskets | AdvertisingMetricAvailability.Conversions) || Baskets <= 0 ? "—" : "Корзина → заказ: " + Percent(BasketToOrderRate);
    public string CrText => !HasMetric(AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Conversions) || Clicks <= 0 ? "—" : Percent(Cr);
    public string CplText => !HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Baskets) || Baskets <= 0 ? "—" : Money(Cpl);
    public string CpoText => !HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) || Orders <= 0 ? "—" : Money(Cpo);
    /// <summary>
    /// CPS additionally needs buyout data and positive forecast sales.
    /// </summary>
    public string CpsText => !HasBuyoutData || !HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) || ForecastSales <= 0
        ? "—"
        : Money(Cps);
    /// <summary>
    /// This and ForecastBuyoutRevenueText share one condition. It tests for nonzero revenue rather
    /// than positive revenue, matching the zero guard in DrrBuyout.
    /// </summary>
    public string DrrBuyoutText => HasBuyoutData && HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && ForecastBuyoutRevenue != 0
        ? Percent(DrrBuyout)
        : "—";
    public string ForecastBuyoutRevenueText => HasBuyoutData && HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && ForecastBuyoutRevenue != 0
        ? Money(ForecastBuyoutRevenue)
        : "—";
    public string AverageBidText => AverageBidRubles <= 0 ? "—" : Money(AverageBidRubles);

    /// <summary>
    /// Always "—"; the hint text gives the reason, that bid history and zone impression weights are
    /// not loaded.
    /// </summary>
    public string CpmToBidText => "—";
    public string CpmToBidHintText => "История ставок и вес показов по зонам не загружены.";

    public string UnallocatedSpendText => !HasMetric(AdvertisingMetricAvailability.Spend) ? "—" : Money(UnallocatedSpend);

    // Экономические пороги
    public string BreakEvenDrrText => Economics.BreakEvenDrrText;
    /// <summary>
    /// These threshold texts come straight from Economics, without checking Metrics here.
    /// </summary>
    public string MaxCpoText => Economics.MaxCpoText;
    public string TargetCpoText => Economics.TargetCpoText;
    public string MaxCpcText => Economics.MaxCpcText;
    public string MaxCpmText => Economics.MaxCpmText;
    public string DrrHeadroomText => Economics.DrrHeadroomText;
    public string SpendHeadroomText => Economics.SpendHeadroomText;
    /// <summary>
    /// Checked in order: no flags at all; then any of spend, traffic or conversions missing; then,
    /// with profit data, assumed zero cost first, partial store economics second, and the economics
    /// reliability summary last. Without profit data the text is "Без экономики".
    /// </summary>
    public string ReliabilityText => Metrics == 0
        ? "Нет статистики"
        : !HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Conversions)
            ? "Частичные данные"
            : HasProfitData
                ? HasAssumedZeroCost
                    ? $"Оценка · себестоимость 0 ({AssumedZeroCostProductCount:N0} SKU)"
                    : HasPartialStoreEconomics
                        ? $"Оценка · экономика {StoreEconomicsRevenueCoverage:P1} выручки"
                        : Economics.Reliability.SummaryText
                : "Без экономики";

    /// <summary>
    /// Forecast sales can be fractional, so they are shown with one decimal.
    /// </summary>
    public string ForecastSalesText => !HasBuyoutData || !HasMetric(AdvertisingMetricAvailability.Conversions)
        ? "—"
        : ForecastSales.ToString("N1");

    /// <summary>
    /// A position of 0 or below means unknown.
    /// </summary>
    public string AveragePositionText => AveragePosition <= 0 ? "—" : AveragePosition.ToString("N1");
    public string AveragePositionSummary => AveragePosition <= 0 ? "Позиция: —" : "Средняя позиция: " + AveragePositionText;
    public string AssociatedOrderCountText => !HasMetric(AdvertisingMetricAvailability.Attribution)
        ? "—" : AssociatedOrders.ToString("N0");
    public string AssociatedRevenueValueText => !HasMetric(AdvertisingMetricAvailability.Attribution)
        ? "—" : Money(AssociatedRevenue);
    public string AssociatedOrdersText => !HasMetric(AdvertisingMetricAvailability.Attribution)
        ? "—"
        : $"Прямые: {DirectOrders:N0} · ассоциированные: {AssociatedOrders:N0}";
    public string DirectBasketsText => !HasMetric(AdvertisingMetricAvailability.BasketAttribution)
        ? "—" : DirectBaskets.ToString("N0");
    public string AssociatedBasketsText => !HasMetric(AdvertisingMetricAvailability.BasketAttribution)
        ? "—" : AssociatedBaskets.ToString("N0");

    /// <summary>
    /// For WB and Ozon the margin is taken on forecast buyout revenue; other marketplaces use
    /// ordered revenue.
    /// </summary>
    private decimal MarginRevenue => MarketplaceShortName is "WB" or "Ozon"
        ? ForecastBuyoutRevenue
        : Revenue;
    /// <summary>
    /// For example, AdProfit 1 500 over MarginRevenue 20 000 gives 0.075, shown as 7.5 %.
    /// </summary>
    public decimal NetProfitMargin => MarginRevenue == 0 ? 0 : AdProfit / MarginRevenue;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the inner clause reads as "neither WB nor Ozon, or
    /// buyout data present". For WB and Ozon, the buyout-based denominator must be backed by buyout
    /// data.
    /// </summary>
    public string NetProfitMarginText => HasProfitData && MarginRevenue != 0 &&
                                         (MarketplaceShortName != "WB" &&
                                          MarketplaceShortName != "Ozon" ||
                                          HasBuyoutData)
        ? Percent(NetProfitMargin)
        : "—";

    /// <summary>
    /// For example, AdProfit 3 000 over 12 orders gives 250.00 ₽. The Orders != 0 check avoids
    /// dividing by zero.
    /// </summary>
    public string NetProfitPerOrderText => HasProfitData && Orders != 0 ? Money(AdProfit / Orders) : "—";

    public string AssociatedRevenueText => !HasMetric(AdvertisingMetricAvailability.Attribution)
        ? "—"
        : "Прямые: " + Money(DirectRevenue) + " · ассоциированные: " + Money(AssociatedRevenue);

    /// <summary>
    /// Applies only to Ozon campaigns of type ALL_SKU_PROMO that have revenue, full profit data and
    /// coverage below 1.
    /// </summary>
    public bool HasPartialStoreEconomics => MarketplaceShortName == "Ozon" &&
                                            AdvObjectType == "ALL_SKU_PROMO" &&
                                            Revenue > 0 &&
                                            HasProfitData &&
                                            StoreEconomicsRevenueCoverage < 1m;
    /// <summary>
    /// Zero-cost SKUs are reported only when profit figures are shown at all.
    /// </summary>
    public bool HasAssumedZeroCost => HasProfitData && AssumedZeroCostProductCount > 0;

    /// <summary>
    /// Uses the same order as ReliabilityText: the zero-cost note comes first and can have the
    /// coverage sentence appended. Next comes partial coverage, then the no-orders message, then
    /// the covered-order count.
    /// </summary>
    public string CoverageText => HasAssumedZeroCost
        ? $"Для {AssumedZeroCostProductCount:N0} SKU без себестоимости принято 0 ₽." +
          (HasPartialStoreEconomics ? $" Финансовая экономика покрывает {StoreEconomicsRevenueCoverage:P1} выручки магазина." : "")
        : HasPartialStoreEconomics
            ? $"Прогноз по товарам с известной экономикой: {StoreEconomicsRevenueCoverage:P1} выручки магазина"
            : Orders == 0
                ? "Нет рекламных заказов"
                : $"Экономика рассчитана для {OrdersWithProfitData:N0} из {Orders:N0} заказов";

    public string AutomationStatusText => AutomationEnabled
        ? "Автоматизация включена. Частота проверки задана в настройках биддера."
        : "Автоматизация выключена: программа не меняет эту кампанию.";

    /// <summary>
    /// The check time, converted to local time, is appended only when it is known; otherwise the
    /// bare action text is shown.
    /// </summary>
    public string AutomationLastActionText => string.IsNullOrWhiteSpace(AutomationLastAction)
        ? "Проверок ещё не было."
        : AutomationLastCheckedAt is { } checkedAt
            ? $"{AutomationLastAction} · {checkedAt.ToLocalTime():dd.MM.yyyy HH:mm}"
            : AutomationLastAction;

    public int KeywordCleanupCount => KeywordCleanupRecommendations.Count;
    /// <summary>
    /// True whenever there is at least one recommendation.
    /// </summary>
    public bool CanApplyKeywordCleanup => KeywordCleanupCount > 0;
    public string KeywordCleanupStatusText => KeywordCleanupCalculatedAt is { } calculatedAt
        ? KeywordCleanupSummary + " · данные на " + calculatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        : KeywordCleanupSummary;
    /// <summary>
    /// The button caption carries the count, for example "Исключить фразы (3)".
    /// </summary>
    public string KeywordCleanupActionText => KeywordCleanupCount <= 0
        ? "Фраз для исключения нет"
        : $"Исключить фразы ({KeywordCleanupCount:N0})";

    /// <summary>
    /// N2 and P1 follow the current culture's separators. P1 multiplies by 100, so 0.125 becomes
    /// 12.5 %.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2") + " ₽";
    private static string Percent(decimal value) => value.ToString("P1");
}
