/*
 * Works out, for one campaign, which minus-phrase sets per product id (NmId) should change.
 * Statistics, current minus lists and cluster lists are grouped by NmId. Each product's desired
 * minus set starts from its current set and is then edited by phrase patterns, by new-cluster
 * exclusion and by click statistics. A plus-pattern match always protects a query from being
 * added. The decision also carries the observed cluster keys and reports whether they differ from
 * the stored known keys.
 */
using System.Text.RegularExpressions;

namespace SelmeBex.Domain.Promotion;

public static class PromotionClusterAutomationPolicy
{
    public static PromotionClusterAutomationDecision Evaluate(
        long campaignId,
        PromotionAutomationSetting source,
        IReadOnlyCollection<PromotionKeywordStatistic> statistics,
        IReadOnlyCollection<PromotionMinusQueryList> currentMinus,
        IReadOnlyCollection<PromotionClusterQueryList> clusterLists)
    {
        // Settings are normalized first; when cluster management is off, nothing else is computed
        // and the decision holds only a summary.
        var settings = PromotionAutomationEngine.Normalize(source, null, null);
        if (!settings.AutoClusterManagementEnabled)
            return new PromotionClusterAutomationDecision { Summary = "Автоматизация кластеров отключена." };

        var plus = CompilePatterns(settings.PlusPhrasePatterns);
        var minus = CompilePatterns(settings.MinusPhrasePatterns);
        // Keeps only rows for this campaign with a positive NmId and a non-empty query; within one
        // product, queries differing only in case keep just their first statistic row.
        var statsByNm = statistics
            .Where(statistic => statistic.CampaignId == campaignId && statistic.NmId > 0 && statistic.Query.Length > 0)
            .GroupBy(statistic => statistic.NmId)
            .ToDictionary(
                group => group.Key,
                group => group.GroupBy(statistic => statistic.Query, StringComparer.CurrentCultureIgnoreCase)
                    .Select(items => items.First())
                    .ToArray());
        var currentSets = currentMinus
            .Where(item => item.CampaignId == campaignId)
            .GroupBy(item => item.NmId)
            .ToDictionary(
                group => group.Key,
                group => group.SelectMany(item => item.Queries)
                    .Where(query => !string.IsNullOrWhiteSpace(query))
                    .Select(query => query.Trim())
                    .ToHashSet(StringComparer.CurrentCultureIgnoreCase));
        // Candidate queries per product are the active and excluded cluster queries plus that
        // product's statistic queries. A product appears here only if it has a cluster list, so
        // statistics alone add no entry.
        var listsByNm = clusterLists
            .Where(item => item.CampaignId == campaignId)
            .GroupBy(item => item.NmId)
            .ToDictionary(
                group => group.Key,
                group => group.SelectMany(item => item.ActiveQueries.Concat(item.ExcludedQueries))
                    .Concat(statsByNm.GetValueOrDefault(group.Key, [])
                        .Select(statistic => statistic.Query))
                    .Where(query => !string.IsNullOrWhiteSpace(query))
                    .Select(query => query.Trim())
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToArray());
        var activeByNm = clusterLists
            .Where(item => item.CampaignId == campaignId)
            .GroupBy(item => item.NmId)
            .ToDictionary(
                group => group.Key,
                group => group.SelectMany(item => item.ActiveQueries)
                    .Where(query => !string.IsNullOrWhiteSpace(query))
                    .Select(query => query.Trim())
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToArray());
        // Keys have the form "nmId<tab>query", for example product 15 with query " shoes " gives
        // "15\tshoes". They are sorted and capped at 50000, and this capped set is what
        // SnapshotChanged compares with the known keys.
        var observed = listsByNm.SelectMany(item => item.Value.Select(query => ClusterKey(item.Key, query)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Take(50000)
            .ToArray();
        var knownKeys = settings.KnownClusterKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty known set means no baseline exists yet, so new active clusters are not
        // auto-excluded on this pass.
        var hasKnownBaseline = knownKeys.Count > 0;
        var nmIds = statsByNm.Keys.Concat(currentSets.Keys).Concat(listsByNm.Keys).Distinct().ToArray();
        var changes = new List<PromotionClusterMinusChange>();
        var added = 0;
        var restored = 0;

        foreach (var nmId in nmIds)
        {
            // Copied so the untouched original can be compared with the edited set at the end.
            var original = currentSets.GetValueOrDefault(nmId, new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            var desired = original.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            foreach (var query in listsByNm.GetValueOrDefault(nmId, []))
            {
                // A plus match removes the query and counts as restored only if it was present. A
                // minus match counts as added only if it was absent.
                if (MatchesAny(query, plus))
                {
                    if (desired.Remove(query)) restored++;
                }
                else if (MatchesAny(query, minus) && desired.Add(query))
                {
                    added++;
                }
            }

            if (settings.AutoMinusNewClusters && hasKnownBaseline)
            {
                foreach (var query in activeByNm.GetValueOrDefault(nmId, []))
                {
                    // An active query is treated as a new cluster when its key is not in the known
                    // baseline.
                    if (MatchesAny(query, plus) || knownKeys.Contains(ClusterKey(nmId, query))) continue;
                    if (desired.Add(query)) added++;
                }
            }

            foreach (var statistic in statsByNm.GetValueOrDefault(nmId, []))
            {
                // Queries that produced orders, match a plus pattern or have fewer views than the
                // minimum are never excluded by statistics.
                if (MatchesAny(statistic.Query, plus) || statistic.Orders > 0m || statistic.Views < settings.MinimumClusterImpressions)
                    continue;
                // CTR is in percent, for example 3 clicks over 200 views gives 1.5. With a minimum
                // of 2 that counts as weak. A threshold of 0 disables its check.
                var ctr = statistic.Views > 0m ? statistic.Clicks * 100m / statistic.Views : 0m;
                var weakCtr = settings.MinimumClusterCtrPercent > 0m && ctr < settings.MinimumClusterCtrPercent;
                var expensiveCpc = settings.MaximumClusterCpcRubles > 0m && statistic.Cpc > settings.MaximumClusterCpcRubles;
                if ((weakCtr || expensiveCpc) && desired.Add(statistic.Query)) added++;
            }

            // A change is emitted only for products whose set actually differs. Its query list is
            // sorted and holds at most 1000 entries.
            if (!original.SetEquals(desired))
            {
                changes.Add(new PromotionClusterMinusChange
                {
                    CampaignId = campaignId,
                    NmId = nmId,
                    Queries = desired.OrderBy(query => query, StringComparer.CurrentCultureIgnoreCase).Take(1000).ToArray()
                });
            }
        }

        // The added and restored counts are totals across all products in this evaluation.
        return new PromotionClusterAutomationDecision
        {
            Changes = changes,
            AddedMinusQueries = added,
            RestoredPlusQueries = restored,
            ObservedClusterKeys = observed,
            SnapshotChanged = !knownKeys.SetEquals(observed),
            Summary = changes.Count == 0
                ? hasKnownBaseline || !settings.AutoMinusNewClusters
                    ? "Изменения поисковых кластеров не требуются."
                    : "Сохранена исходная карта кластеров; новые кластеры будут автоматически исключаться."
                : $"Кластеры обновлены: добавлено минус-фраз {added:N0}, восстановлено плюс-фраз {restored:N0}."
        };
    }

    /// <summary>
    /// Splits on newlines and semicolons, trims, drops case-insensitive duplicates and keeps at
    /// most 100. For example "a;b\nA" yields "a" and "b".
    /// </summary>
    public static IReadOnlyCollection<string> ParsePatterns(string? text) => (text ?? "")
        .Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(pattern => pattern.Length > 0)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .Take(100)
        .ToArray();

    /// <summary>
    /// Writes one pattern per line, a form that ParsePatterns reads back.
    /// </summary>
    public static string FormatPatterns(IEnumerable<string>? patterns) => string.Join(
        Environment.NewLine,
        (patterns ?? []).Where(pattern => !string.IsNullOrWhiteSpace(pattern)).Select(pattern => pattern.Trim()));

    public static bool MatchesPhrase(string query, IReadOnlyCollection<string> patterns) =>
        MatchesAny(query, CompilePatterns(patterns));

    /// <summary>
    /// Each pattern is literal text except "*", which matches any run of characters. Patterns are
    /// unanchored, so "red*dress" matches "buy red summer dress". Matching ignores case and is
    /// limited to 50 ms per call.
    /// </summary>
    private static IReadOnlyCollection<Regex> CompilePatterns(IReadOnlyCollection<string> patterns) =>
        patterns.Where(pattern => !string.IsNullOrWhiteSpace(pattern))
            .Select(pattern => Regex.Escape(pattern.Trim()).Replace("\\*", ".*", StringComparison.Ordinal))
            .Select(pattern => new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(50)))
            .ToArray();

    private static bool MatchesAny(string query, IReadOnlyCollection<Regex> patterns) =>
        patterns.Any(pattern => pattern.IsMatch(query));

    /// <summary>
    /// The query is trimmed so that keys built from padded and unpadded queries are equal.
    /// </summary>
    private static string ClusterKey(long nmId, string query) => $"{nmId}\t{query.Trim()}";
}
