/*
 * Gates display of advertising summary metric keys for an article. Keys outside the summary set
 * always pass, and budget needs statistics or positive spend. Other keys need statistics, plus
 * attribution or traffic data as their lists require.
 */
namespace SelmeBex.Domain.Operational;

public static class OperationalAdvertisingSummaryAvailability
{
    public static bool IsSummaryMetric(string key)
    {
        return key.StartsWith("ads_summary_", StringComparison.Ordinal)
            || key == "ad_orders_share";
    }

    public static bool CanDisplay(string key, OperationalArticleMetricValues values)
    {
        if (!IsSummaryMetric(key)) return true;
        // Budget can show from spend alone; IsEstimatedSpend flags exactly that case, where
        // statistics are missing but spend is above zero.
        if (key == "ads_summary_budget") return values.HasAdvertisingStatistics || values.EffectiveAdvertisingSpend > 0m;
        if (!values.HasAdvertisingStatistics) return false;
        // ads_summary_cr is in both lists, so it needs attribution and traffic.
        if (RequiresAttribution(key) && !values.HasAdvertisingAttribution) return false;
        return !RequiresTraffic(key) || values.HasAdvertisingTrafficStatistics;
    }

    public static bool RequiresAttribution(string key) => key is "ads_summary_associated_orders" or "ads_summary_orders" or "ads_summary_cr" or "ads_summary_cpo_ad" or "ad_orders_share";

    public static bool RequiresTraffic(string key) => key is "ads_summary_impressions" or "ads_summary_clicks" or "ads_summary_ctr" or "ads_summary_cr" or "ads_summary_cpc" or "ads_summary_cpm";

    public static bool IsEstimatedSpend(string key, OperationalArticleMetricValues values)
        => key == "ads_summary_budget" && !values.HasAdvertisingStatistics && values.EffectiveAdvertisingSpend > 0m;
}
