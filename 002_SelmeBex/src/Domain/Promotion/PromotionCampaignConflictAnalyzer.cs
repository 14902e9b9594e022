/*
 * Checks campaigns whose Status is 4, 9 or 11 for setup problems and returns one sorted list of
 * diagnostics. Each check adds its own entries: a product that shares a placement with another
 * campaign, a campaign with no products, a manual campaign with no positive bids, and a name used
 * more than once. PlacementsFor decides which placements each campaign covers for a product. Two
 * standalone helpers turn a pasted list of ids into numbers and build campaign names from a
 * template.
 */
namespace SelmeBex.Domain.Promotion;

/// <summary>Local safety checks over campaigns.</summary>
public static class PromotionCampaignConflictAnalyzer
{
    /// <summary>Find likely budget competition: the same product is also present in another active campaign in an overlapping placement.</summary>
    public static IReadOnlyCollection<PromotionCampaignDiagnostic> Analyze(
        IReadOnlyCollection<PromotionCampaign> campaigns)
    {
        // All later checks use only this subset, so campaigns with any other Status never appear
        // in the result.
        PromotionCampaign[] active = campaigns.Where(campaign => campaign.Status is 4 or 9 or 11).ToArray();

        // Each campaign yields each positive product id once, whether it comes from NmIds or
        // ProductBids. A product listed in both places therefore cannot pair a campaign with
        // itself.
        var conflictingByProduct = active
            .SelectMany(campaign => campaign.NmIds.Concat(campaign.ProductBids.Select(product => product.NmId))
                .Where(nmId => nmId > 0)
                .Distinct()
                .Select(nmId => (campaign, nmId)))
            .GroupBy(item => item.nmId)
            .SelectMany(group =>
            {
                // Regrouping by Id keeps a single campaign per Id within this product's group.
                PromotionCampaign[] campaignsForProduct = group
                    .GroupBy(item => item.campaign.Id)
                    .Select(item => item.First().campaign)
                    .ToArray();
                return campaignsForProduct.SelectMany(campaign =>
                {
                    // Every campaign in the group is checked from its own side. A conflict between
                    // campaigns A and B therefore produces two diagnostics, one for each campaign.
                    IReadOnlyCollection<string> zones = PlacementsFor(campaign, group.Key);
                    var others = campaignsForProduct
                        .Where(other => other.Id != campaign.Id)
                        .Select(other => new
                        {
                            Campaign = other,
                            Overlap = zones.Intersect(PlacementsFor(other, group.Key), StringComparer.OrdinalIgnoreCase).ToArray()
                        })
                        .Where(item => item.Overlap.Length > 0)
                        .ToArray();
                    // A campaign with no overlapping partner gets no diagnostic for this product.
                    if (others.Length == 0) return [];
                    // The message lists the campaign itself together with its partners in
                    // ascending order, so campaign 7 overlapping 12 and 3 reads "3, 7, 12".
                    var ids = others.Select(item => item.Campaign.Id).Append(campaign.Id).Distinct().OrderBy(id => id);
                    var placements = others.SelectMany(item => item.Overlap).Distinct(StringComparer.OrdinalIgnoreCase).Select(PlacementText);
                    return new[]
                    {
                        new PromotionCampaignDiagnostic
                        {
                            Severity = PromotionCampaignDiagnosticSeverity.Conflict,
                            CampaignId = campaign.Id,
                            NmId = group.Key,
                            Code = "duplicate-product",
                            Message = $"Артикул {group.Key} пересекается в зоне {string.Join(", ", placements)} у кампаний {string.Join(", ", ids)}."
                        }
                    };
                });
            })
            .ToList();

        // This flags campaigns with no positive product id in either NmIds or ProductBids.
        conflictingByProduct.AddRange(active
            .Where(campaign => !campaign.NmIds.Any(nmId => nmId > 0)
                && !campaign.ProductBids.Any(product => product.NmId > 0))
            .Select(campaign => new PromotionCampaignDiagnostic
            {
                Severity = PromotionCampaignDiagnosticSeverity.Conflict,
                CampaignId = campaign.Id,
                Code = "no-products",
                Message = "В кампании нет артикула: запуск и показы невозможны."
            }));

        // The Count check is needed because All returns true on an empty list. Without it, a
        // manual campaign with no bid entries would also be flagged here.
        conflictingByProduct.AddRange(active
            .Where(campaign => string.Equals(campaign.BidType, "manual", StringComparison.OrdinalIgnoreCase)
                && campaign.ProductBids.Count > 0
                && campaign.ProductBids.All(product => product.SearchBidKopecks <= 0 && product.RecommendationsBidKopecks <= 0))
            .Select(campaign => new PromotionCampaignDiagnostic
            {
                Severity = PromotionCampaignDiagnosticSeverity.Warning,
                CampaignId = campaign.Id,
                Code = "no-active-zones",
                Message = "В ручной кампании не включена ни одна зона показов."
            }));

        // Names are trimmed and compared case-insensitively under the current culture. Blank names
        // are skipped, and every campaign in a repeated group gets its own warning that carries
        // the group size.
        conflictingByProduct.AddRange(active
            .GroupBy(campaign => campaign.Name.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Key.Length > 0 && group.Count() > 1)
            .SelectMany(group => group.Select(campaign => new PromotionCampaignDiagnostic
            {
                Severity = PromotionCampaignDiagnosticSeverity.Warning,
                CampaignId = campaign.Id,
                Code = "duplicate-name",
                Message = $"Название «{group.Key}» используется {group.Count():N0} раз."
            })));

        // Higher Severity values come first, then entries sort by campaign id and then by product
        // id. NmId is left unset on diagnostics that are not about a product.
        return conflictingByProduct
            .OrderByDescending(item => item.Severity)
            .ThenBy(item => item.CampaignId)
            .ThenBy(item => item.NmId)
            .ToArray();
    }

    /// <summary>Conservative placement coverage; an empty legacy product list means both standard placements.</summary>
    private static IReadOnlyCollection<string> PlacementsFor(PromotionCampaign campaign, long nmId)
    {
        // A unified campaign counts as covering both placements, whatever its bids are.
        if (string.Equals(campaign.BidType, "unified", StringComparison.OrdinalIgnoreCase))
        {
            return ["search", "recommendations"];
        }

        PromotionCampaignProductBid? product = campaign.ProductBids.FirstOrDefault(product => product.NmId == nmId);
        // When there is no bid entry for the product, for example when it appears only in NmIds,
        // coverage is assumed to be both placements.
        if (product is null)
        {
            return ["search", "recommendations"];
        }
        // The list can come back empty. It then intersects with nothing, so a product with
        // non-positive bids in both zones never conflicts.
        var placements = new List<string>();
        if (product.SearchBidKopecks > 0) placements.Add("search");
        if (product.RecommendationsBidKopecks > 0) placements.Add("recommendations");
        return placements;
    }

    private static string PlacementText(string placement)
    {
        // These are the two values PlacementsFor produces. Any other value passes through
        // unchanged.
        if (placement.Equals("search", StringComparison.OrdinalIgnoreCase)) return "Поиск";
        if (placement.Equals("recommendations", StringComparison.OrdinalIgnoreCase)) return "Полки";
        return placement;
    }

    /// <summary>Parse a human paste: commas, spaces, semicolons and line endings.</summary>
    public static IReadOnlyCollection<long> ParseIds(string? text, int maximum = 50)
    {
        // Null counts as empty input. Tokens that are not positive longs are dropped, and
        // duplicates are removed before the limit, keeping first-seen order. A maximum below 1 is
        // treated as 1. For example, "5, 5;abc 7" gives [5, 7].
        return (text ?? "")
            .Split([',', ';', '\r', '\n', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => long.TryParse(value, out long id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .Take(Math.Max(1, maximum))
            .ToArray();
    }

    /// <summary>Build a campaign name from a template with {nm} and {index} placeholders, at most 100 characters.</summary>
    public static string BuildName(string? template, long nmId, int index)
    {
        string name = string.IsNullOrWhiteSpace(template) ? "Кампания {nm}" : template.Trim();
        // Placeholders are matched case-insensitively, so {NM} and {Index} are replaced as well.
        name = name.Replace("{nm}", nmId.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{index}", index.ToString(), StringComparison.OrdinalIgnoreCase);
        // Results longer than 100 characters are cut to their first 100 characters.
        return name.Length <= 100 ? name : name[..100];
    }
}
