/*
 * Evaluate turns one campaign's economics into a single advisory action and a Russian summary,
 * checking in order whether cost data exists, whether there are at least 3 ad orders, whether
 * profit before ads is positive, and then how much of that profit the ad spend takes. The allowed
 * share comes from profitSharePercent. Falling well past it, or a loss after ads, goes to
 * StopOrReview, which picks stop or review from the campaign state. Every branch builds its result
 * through Result with the caller's timestamp.
 */
namespace SelmeBex.Domain.Promotion;

/// <summary>
/// Conservative, explainable recommendations for advertising campaigns based on their economics.
/// No rule ever suggests raising a bid.
/// </summary>
public static class OzonAdvertisingRecommendationEngine
{
    public static OzonAdvertisingRecommendation Evaluate(
        OzonAdvertisingCampaignRow campaign,
        double profitSharePercent,
        DateTimeOffset calculatedAt)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        // The percent is clamped to 5–100 and turned into a fraction, so 30 gives 0.30, 2 gives
        // 0.05 and 150 gives 1.00.
        var limit = decimal.Clamp((decimal)profitSharePercent, 5m, 100m) / 100m;

        if (!campaign.HasEconomics)
            return Result(OzonAdvertisingRecommendedAction.None, "Сначала заполните себестоимость: без экономики рекомендация была бы ненадёжной.", calculatedAt);
        if (campaign.Orders < 3)
            return Result(OzonAdvertisingRecommendedAction.None, "Собираем данные: для решения нужно хотя бы 3 рекламных заказа.", calculatedAt);
        // This guard also keeps the division below from dividing by zero or by a negative profit.
        if (campaign.ProfitBeforeAds <= 0)
            return StopOrReview(campaign, "Реклама не окупается даже до рекламных расходов.", calculatedAt);

        // Example with limit 0.30 and profit before ads of 100: spend 25 gives share 0.25 (None),
        // 40 gives 0.40 (ReviewBid), and 50 gives 0.50, which is above 0.45, so StopOrReview.
        var share = campaign.Spend / campaign.ProfitBeforeAds;
        if (campaign.ProfitAfterAds < 0 || share > limit * 1.5m)
            return StopOrReview(campaign, $"Расход забирает {share:P1} прибыли до рекламы при лимите {limit:P0}.", calculatedAt);
        if (share > limit)
            return Result(
                OzonAdvertisingRecommendedAction.ReviewBid,
                $"Расход забирает {share:P1} прибыли до рекламы при лимите {limit:P0}. " +
                "Снизьте ставку в кабинете Ozon; SytaBex не применяет её без подтверждённого API-метода.",
                calculatedAt);
        return Result(
            OzonAdvertisingRecommendedAction.None,
            $"Расход в безопасном диапазоне: {share:P1} прибыли до рекламы при лимите {limit:P0}.",
            calculatedAt);
    }

    private static OzonAdvertisingRecommendation Result(
        OzonAdvertisingRecommendedAction action,
        string summary,
        DateTimeOffset calculatedAt) =>
        new() { Action = action, Summary = summary, CalculatedAt = calculatedAt };

    private static OzonAdvertisingRecommendation StopOrReview(
        OzonAdvertisingCampaignRow campaign,
        string reason,
        DateTimeOffset calculatedAt)
    {
        // Only running or planned campaigns count as active; any other state, including null,
        // yields ReviewBid instead of StopCampaign.
        var active = campaign.Campaign.State is "CAMPAIGN_STATE_RUNNING"
            or "CAMPAIGN_STATE_PLANNED";
        return Result(
            active ? OzonAdvertisingRecommendedAction.StopCampaign : OzonAdvertisingRecommendedAction.ReviewBid,
            active
                ? reason + " Рекомендуем остановить кампанию и пересмотреть ставку в Ozon."
                : reason + " Кампания уже не активна; пересмотрите ставку перед следующим запуском.",
            calculatedAt);
    }
}

/// <summary>Current applicable order-percent setting and the read-only option family.</summary>
public readonly record struct OzonOrderPercentLimits(
    decimal? Current,
    int Minimum,
    IReadOnlyList<int> Choices);
