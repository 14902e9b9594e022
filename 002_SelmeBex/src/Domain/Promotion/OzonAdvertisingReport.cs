/*
 * Holds an Ozon advertising report for display: a report pairs a list of campaign rows with one
 * totals record. Each campaign row gets its counts and money by summing its product rows, then
 * derives ratios from those sums and formats them as current-culture strings with ruble or percent
 * suffixes. Totals keep already aggregated values set at construction and compute a subset of the
 * same ratios. Recommendation fields are the only settable members, so they can be filled in after
 * a row is built.
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdvertisingCampaignRow
{
    public required OzonAdCampaign Campaign { get; init; }
    public IReadOnlyList<OzonAdvertisingProductRow> Products { get; init; } = [];

    /// <summary>
    /// Each aggregate re-enumerates Products on every access, so a text property such as CpoText
    /// re-sums the list for each call.
    /// </summary>
    public int Impressions => Products.Sum(x => x.Impressions);
    public int Clicks => Products.Sum(x => x.Clicks);
    public int Baskets => Products.Sum(x => x.Baskets);
    public int DirectOrders => Products.Sum(x => x.DirectOrders);
    public int AssociatedOrders => Products.Sum(x => x.AssociatedOrders);
    /// <summary>
    /// Orders counts both direct and associated orders, and every order-based ratio below (Cr, Cpo,
    /// BasketToOrderRate) uses this combined figure.
    /// </summary>
    public int Orders => DirectOrders + AssociatedOrders;
    public decimal Revenue => Products.Sum(x => x.Revenue);
    public decimal Spend => Products.Sum(x => x.Spend);
    public decimal ProfitBeforeAds => Products.Sum(x => x.ProfitBeforeAds);
    public decimal ProfitAfterAds => Products.Sum(x => x.ProfitAfterAds);
    /// <summary>
    /// True if at least one product has economics; ProfitText and RomiText show a dash when it is
    /// false.
    /// </summary>
    public bool HasEconomics => Products.Any(x => x.HasEconomics);

    public decimal Ctr => Divide(Clicks, Impressions);
    public decimal Cpc => Divide(Spend, Clicks);
    /// <summary>
    /// Scaled by 1000 so the result is cost per thousand impressions, e.g. spend 50 over 20000
    /// impressions gives 50000 / 20000 = 2.5.
    /// </summary>
    public decimal Cpm => Divide(Spend * 1000m, Impressions);
    public decimal ClickToBasketRate => Divide(Baskets, Clicks);
    public decimal BasketToOrderRate => Divide(Orders, Baskets);
    public decimal Cr => Divide(Orders, Clicks);
    public decimal Cpl => Divide(Spend, Baskets);
    public decimal Cpo => Divide(Spend, Orders);
    public decimal Drr => Divide(Spend, Revenue);
    /// <summary>
    /// Return on ad spend uses profit after ads, so a campaign whose ads ate all profit shows a
    /// zero or negative value.
    /// </summary>
    public decimal Romi => Divide(ProfitAfterAds, Spend);

    /// <summary>
    /// Starts at the enum's default value until a recommendation is assigned.
    /// </summary>
    public OzonAdvertisingRecommendedAction RecommendedAction { get; set; }
    public string RecommendationSummary { get; set; } = "Рекомендация будет рассчитана после загрузки аналитики.";
    public DateTimeOffset? RecommendationCalculatedAt { get; set; }

    public string CampaignName => string.IsNullOrWhiteSpace(Campaign.Title) ? "Кампания " + Campaign.Id : Campaign.Title;
    public string CampaignIdText => "ID " + Campaign.Id;
    /// <summary>
    /// State codes without a mapping are shown as the raw code string.
    /// </summary>
    public string StateText => Campaign.State switch
    {
        "CAMPAIGN_STATE_RUNNING" => "Активна",
        "CAMPAIGN_STATE_PLANNED" => "Запланирована",
        "CAMPAIGN_STATE_STOPPED" => "Остановлена бюджетом",
        "CAMPAIGN_STATE_INACTIVE" => "Остановлена",
        "CAMPAIGN_STATE_ARCHIVED" => "Архив",
        "CAMPAIGN_STATE_FINISHED" => "Завершена",
        _ => Campaign.State
    };
    public string TypeText => Campaign.PaymentType + " · " + Campaign.AdvObjectType;
    public string ProductsText => $"Товаров: {Products.Count:N0}";
    public string OrdersText => Orders.ToString("N0", CultureInfo.CurrentCulture);
    public string AssociatedOrdersText => $"Связанных заказов: {AssociatedOrders:N0}";
    public string RevenueText => Money(Revenue);
    public string SpendText => Money(Spend);
    public string ProfitText => HasEconomics ? Money(ProfitAfterAds) : "—";
    public string RomiText => HasEconomics ? Percent(Romi) : "—";
    public string DrrText => Percent(Drr);
    public string ImpressionsText => Impressions.ToString("N0", CultureInfo.CurrentCulture);
    public string ClicksText => Clicks.ToString("N0", CultureInfo.CurrentCulture);
    public string BasketsText => Baskets.ToString("N0", CultureInfo.CurrentCulture);
    public string CtrText => Percent(Ctr);
    public string CpcText => Money(Cpc);
    public string CpmText => Money(Cpm);
    public string CrText => Percent(Cr);
    public string CplText => Money(Cpl);
    public string CpoText => Money(Cpo);
    public string ClickToBasketText => "Клик → корзина: " + Percent(ClickToBasketRate);
    public string BasketToOrderText => "Корзина → заказ: " + Percent(BasketToOrderRate);
    /// <summary>
    /// Only a StopCampaign recommendation enables the apply action; any other value reads as no
    /// action needed.
    /// </summary>
    public bool CanApplyRecommendation => RecommendedAction == OzonAdvertisingRecommendedAction.StopCampaign;
    /// <summary>
    /// The stored timestamp is converted to local time before formatting.
    /// </summary>
    public string RecommendationText => RecommendationCalculatedAt.HasValue
        ? RecommendationSummary + " · данные на " + RecommendationCalculatedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture)
        : RecommendationSummary;
    public string RecommendationActionText => CanApplyRecommendation ? "Остановить кампанию" : "Действие не требуется";

    /// <summary>
    /// A zero denominator yields 0 instead of throwing, so a campaign with no clicks shows CPC 0.00
    /// ₽ rather than failing.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// The P format multiplies by 100, so 0.0345 displays as about 3.5 %.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}

/// <summary>
/// Unlike campaign rows, these values are stored rather than derived, so they match the campaigns
/// only if the builder sums them consistently.
/// </summary>
public sealed record OzonAdvertisingTotals
{
    public int Impressions { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public int AssociatedOrders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
    public decimal ProfitBeforeAds { get; init; }
    public decimal ProfitAfterAds { get; init; }
    public int OrdersWithEconomics { get; init; }

    public decimal Ctr => Divide(Clicks, Impressions);
    public decimal Cpc => Divide(Spend, Clicks);
    public decimal Cpm => Divide(Spend * 1000m, Impressions);
    public decimal Cr => Divide(Orders, Clicks);
    public decimal Cpl => Divide(Spend, Baskets);
    public decimal Cpo => Divide(Spend, Orders);
    public decimal Drr => Divide(Spend, Revenue);
    public decimal Romi => Divide(ProfitAfterAds, Spend);

    /// <summary>
    /// Same zero-denominator rule as the campaign row: empty totals give 0 for every ratio.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;
}

public sealed record OzonAdvertisingReport
{
    public IReadOnlyList<OzonAdvertisingCampaignRow> Campaigns { get; init; } = [];
    /// <summary>
    /// A report created without totals gets an all-zero record, whose ratios are all 0.
    /// </summary>
    public OzonAdvertisingTotals Totals { get; init; } = new();
}
