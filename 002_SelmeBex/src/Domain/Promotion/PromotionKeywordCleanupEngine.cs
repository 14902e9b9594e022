/*
 * Picks the paid search queries of one campaign that match at least one minus pattern and no plus
 * pattern, according to PromotionClusterAutomationPolicy.MatchesPhrase. Rows for the same product
 * and query are merged, and their clicks and spend are summed. The results are ordered from the
 * highest spend down.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Promotion;

public static class PromotionKeywordCleanupEngine
{
    /// <summary>Ищет платные фразы, подпадающие под минус-шаблоны и не подпадающие под плюс-шаблоны.</summary>
    public static IReadOnlyCollection<PromotionKeywordCleanupRecommendation> FindCandidates(PromotionCampaignProfitRow campaign, IReadOnlyCollection<PromotionKeywordStatistic> statistics, IReadOnlyCollection<string> minusPatterns, IReadOnlyCollection<string> plusPatterns)
    {
        ArgumentNullException.ThrowIfNull(campaign);
        ArgumentNullException.ThrowIfNull(statistics);
        // A null pattern list counts as empty, and blank patterns are dropped. The same applies to
        // the plus list below.
        var minus = (minusPatterns ?? Array.Empty<string>()).Where(pattern => !string.IsNullOrWhiteSpace(pattern)).ToArray();
        var plus = (plusPatterns ?? Array.Empty<string>()).Where(pattern => !string.IsNullOrWhiteSpace(pattern)).ToArray();
        // With no minus patterns, the method returns an empty result without scanning any
        // statistics.
        if (minus.Length == 0) return [];
        // When several products share an NmId, only the first is kept, so ToDictionary never meets
        // a duplicate key.
        var products = campaign.Products.GroupBy(product => product.NmId).ToDictionary(group => group.Key, group => group.First());
        // The group key trims and lowercases the query, so " Dress" with 3 clicks and 10 spend and
        // "dress" with 2 clicks and 5 spend become one item with 5 clicks and 15 spend. The item
        // shows the first row's trimmed text. A product that cannot be found gives an empty name.
        return statistics
            .Where(statistic => statistic.CampaignId == campaign.CampaignId && statistic.NmId > 0 && !string.IsNullOrWhiteSpace(statistic.Query) && PromotionClusterAutomationPolicy.MatchesPhrase(statistic.Query, minus) && !PromotionClusterAutomationPolicy.MatchesPhrase(statistic.Query, plus))
            .GroupBy(statistic => (statistic.NmId, Query: statistic.Query.Trim().ToLowerInvariant()))
            .Select(group => { var first = group.First(); products.TryGetValue(first.NmId, out var product); return new PromotionKeywordCleanupRecommendation { NmId = first.NmId, ProductName = product?.DisplayName ?? string.Empty, Query = first.Query.Trim(), Clicks = group.Sum(item => item.Clicks), Spend = group.Sum(item => item.Spend) }; })
            .OrderByDescending(item => item.Spend).ThenBy(item => item.Query, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }
}
