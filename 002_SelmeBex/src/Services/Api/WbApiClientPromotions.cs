/*
 * Declares the WB advertising endpoint addresses, all on one host, for subjects and products,
 * campaign creation and control, bids, budgets, statistics, expenses and keyword management, plus
 * a budget batch size.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private const string PromotionSubjectsUrl = "https://advert-api.wildberries.ru/adv/v1/supplier/subjects";
    private const string PromotionProductsUrl = "https://advert-api.wildberries.ru/adv/v2/supplier/nms";
    private const string CreatePromotionCampaignUrl = "https://advert-api.wildberries.ru/adv/v2/seacat/save-ad";
    private const string PromotionCampaignsUrl = "https://advert-api.wildberries.ru/api/advert/v2/adverts";
    /// <summary>
    /// This path matches one that SendWithRetryAsync checks: its network errors and retries wait at
    /// least 21 seconds, and a 429 throws AdvertisingRequestDeferredException instead of retrying.
    /// </summary>
    private const string PromotionStatisticsUrl = "https://advert-api.wildberries.ru/adv/v3/fullstats";
    /// <summary>
    /// SendWithRetryAsync also checks this path: a 429 here defers the load rather than retrying,
    /// while its other retries use the normal delay.
    /// </summary>
    private const string PromotionExpensesUrl = "https://advert-api.wildberries.ru/adv/v1/upd";
    /// <summary>
    /// The remaining advertising addresses get the ordinary retry handling, because
    /// SendWithRetryAsync matches only the exact fullstats and upd paths.
    /// </summary>
    private const string PromotionMinimumBidsUrl = "https://advert-api.wildberries.ru/api/advert/v1/bids/min";
    private const string PromotionBidsUrl = "https://advert-api.wildberries.ru/api/advert/v1/bids";
    private const string PausePromotionCampaignUrl = "https://advert-api.wildberries.ru/adv/v0/pause";
    private const string StartPromotionCampaignUrl = "https://advert-api.wildberries.ru/adv/v0/start";
    private const string PromotionKeywordStatisticsUrl = "https://advert-api.wildberries.ru/adv/v0/normquery/stats";
    private const string PromotionKeywordDailyStatisticsUrl = "https://advert-api.wildberries.ru/adv/v1/normquery/stats";
    private const string PromotionKeywordMinusUrl = "https://advert-api.wildberries.ru/adv/v0/normquery/set-minus";
    private const string PromotionCampaignBudgetsUrl = "https://advert-api.wildberries.ru/api/advert/v2/budget";
    private const string PromotionCampaignDepositUrl = "https://advert-api.wildberries.ru/adv/v1/budget/deposit";
    private const int PromotionBudgetBatchSize = 50;
    private const string PromotionMinusQueriesListUrl = "https://advert-api.wildberries.ru/adv/v0/normquery/get-minus";
    private const string PromotionClusterQueryListUrl = "https://advert-api.wildberries.ru/adv/v0/normquery/list";
    private const string PromotionDailyLimitsUrl = "https://advert-api.wildberries.ru/api/advert/v0/daily-limits";
    private const string RenamePromotionCampaignUrl = "https://advert-api.wildberries.ru/adv/v0/rename";
    private const string StopPromotionCampaignUrl = "https://advert-api.wildberries.ru/adv/v0/stop";
    private const string PromotionPlacementsUrl = "https://advert-api.wildberries.ru/adv/v0/auction/placements";
    private const string PromotionProductsUpdateUrl = "https://advert-api.wildberries.ru/adv/v0/auction/nms";
}
