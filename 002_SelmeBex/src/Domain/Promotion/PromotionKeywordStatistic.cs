/*
 * Records for keyword-level advertising statistics and keyword cleanup plans, with computed ratios
 * and display strings. PromotionKeywordStatistic holds raw counts plus a Metrics flag set. Its
 * text properties check those flags and print "—" for a metric that is unavailable or whose
 * divisor is zero. A daily statistic pairs one statistic with a date, and a cleanup plan groups
 * recommendations for one campaign.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelmeBex.Domain.Promotion
{
    public sealed record PromotionKeywordStatistic
    {
        public AdvertisingMetricAvailability Metrics { get; init; } = AdvertisingMetricAvailability.All;
        public string StoreId { get; init; } = "";
        public string MarketplaceShortName { get; init; } = "WB";
        /// <summary>
        /// Every bit in flags must be set, so passing Spend | Traffic requires both flags, not just
        /// one.
        /// </summary>
        private bool HasMetric(AdvertisingMetricAvailability flags) => (Metrics & flags) == flags;
        public long CampaignId { get; init; }
        public long NmId { get; init; }
        public string Query { get; init; } = "";
        public decimal Views { get; init; }
        public decimal Clicks { get; init; }
        public decimal Orders { get; init; }
        public decimal Spend { get; init; }
        public decimal Baskets { get; init; }
        public decimal AveragePosition { get; init; }
        public decimal Cpm { get; init; }
        public decimal Cpc { get; init; }
        /// <summary>
        /// Ratios return 0 instead of dividing by zero. For example, 50 clicks over 1000 views
        /// gives a Ctr of 0.05, which CtrText formats with P1 in the current culture as 5.0%.
        /// </summary>
        public decimal Ctr => Views == 0 ? 0 : Clicks / Views;
        public decimal Cr => Clicks == 0 ? 0 : Orders / Clicks;
        public decimal Cpo => Orders == 0 ? 0 : Spend / Orders;
        /// <summary>
        /// Only the exact value "Ozon" gets the SKU label; any other name, including the default,
        /// gets nmID.
        /// </summary>
        public string ProductText => MarketplaceShortName == "Ozon" ? $"SKU {NmId}" : $"nmID {NmId}";
        public string ViewsText => HasMetric(AdvertisingMetricAvailability.Traffic) ? Views.ToString("N0", CultureInfo.CurrentCulture) : "—";
        /// <summary>
        /// Unlike the other counts, clicks are shown whatever the Metrics flags say.
        /// </summary>
        public string ClicksText => Clicks.ToString("N0", CultureInfo.CurrentCulture);
        public string BasketsText => HasMetric(AdvertisingMetricAvailability.Baskets) ? Baskets.ToString("N0", CultureInfo.CurrentCulture) : "—";
        public string OrdersText => HasMetric(AdvertisingMetricAvailability.Conversions) ? Orders.ToString("N0", CultureInfo.CurrentCulture) : "—";
        public string SpendText => HasMetric(AdvertisingMetricAvailability.Spend) ? Spend.ToString("N2", CultureInfo.CurrentCulture) + " ₽" : "—";
        public string CtrText => HasMetric(AdvertisingMetricAvailability.Traffic) && Views > 0 ? Ctr.ToString("P1", CultureInfo.CurrentCulture) : "—";
        public string CrText => HasMetric(AdvertisingMetricAvailability.Conversions) && Clicks > 0 ? Cr.ToString("P1", CultureInfo.CurrentCulture) : "—";
        /// <summary>
        /// Cpc and Cpm are printed as stored, not derived from Spend; the Clicks and Views checks
        /// only decide whether they are shown.
        /// </summary>
        public string CpcText => HasMetric(AdvertisingMetricAvailability.Spend) && Clicks > 0 ? Cpc.ToString("N2", CultureInfo.CurrentCulture) + " ₽" : "—";
        public string CpmText => HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic) && Views > 0 ? Cpm.ToString("N2", CultureInfo.CurrentCulture) + " ₽" : "—";
        public string CpoText => HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) && Orders > 0 ? (Orders > 0 ? Cpo.ToString("N2", CultureInfo.CurrentCulture) + " ₽" : "—") : "—";
        /// <summary>
        /// A zero or negative position counts as missing data.
        /// </summary>
        public string AveragePositionText => AveragePosition > 0 ? AveragePosition.ToString("N1", CultureInfo.CurrentCulture) : "—";
    }

    public sealed record PromotionKeywordDailyStatistic
    {
        public DateOnly Date { get; init; }
        public required PromotionKeywordStatistic Statistic { get; init; }
    }

    public sealed record PromotionKeywordCleanupRecommendation
    {
        public long NmId { get; init; }
        public string ProductName { get; init; } = "";
        public string Query { get; init; } = "";
        public decimal Clicks { get; init; }
        public decimal Spend { get; init; }
        /// <summary>
        /// A blank or whitespace-only name falls back to the bare nmID label.
        /// </summary>
        public string ProductText => string.IsNullOrWhiteSpace(ProductName) ? $"nmID {NmId}" : $"{ProductName} · nmID {NmId}";
        public string MetricsText => $"{Clicks:N0} кликов · {Spend:N2} ₽";
    }

    public sealed record PromotionKeywordCleanupPlan
    {
        public long CampaignId { get; init; }
        public string Summary { get; init; } = "";
        public DateTimeOffset CalculatedAt { get; init; }
        public IReadOnlyCollection<PromotionKeywordCleanupRecommendation> Recommendations { get; init; } = Array.Empty<PromotionKeywordCleanupRecommendation>();
        /// <summary>
        /// A plan with no recommendations has nothing to apply.
        /// </summary>
        public bool CanApply => Recommendations.Count > 0;
    }
}
