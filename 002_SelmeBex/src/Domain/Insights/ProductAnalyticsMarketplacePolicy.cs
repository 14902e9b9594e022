/*
 * Maps Excel column keys to the one marketplace whose data they hold, so a column can be checked
 * and labelled against the marketplace being reported. IsExclusive tests whether a key is in the
 * table. IsValueMissing is true only when the key belongs to a different marketplace. DisplayName
 * adds a short marketplace suffix to the column name. A key absent from the table counts as
 * shared, so it is never missing and its name is left unchanged.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Insights;

/// <summary>
/// Знает, какие ячейки Excel не должны продуваться между маркетплейсами.
/// </summary>
public static class ProductAnalyticsMarketplacePolicy
{
    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive, so a key that differs only in
    /// letter case counts as shared. Every entry as listed is owned by Wildberries.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MarketplaceKind> ExclusiveMarketplaces =
        new Dictionary<string, MarketplaceKind>(StringComparer.Ordinal)
        {
            ["excel_product_wb_article"] = MarketplaceKind.Wildberries,
            ["excel_product_buyer_cashback"] = MarketplaceKind.Wildberries,
            ["excel_product_buyer_cashback_rate"] = MarketplaceKind.Wildberries,
            ["excel_product_logistics_correction"] = MarketplaceKind.Wildberries,
            ["excel_product_seller_return"] = MarketplaceKind.Wildberries,
            ["excel_product_accrued_cashback"] = MarketplaceKind.Wildberries,
            ["excel_product_loyalty_commission"] = MarketplaceKind.Wildberries,
            ["excel_product_loyalty_total"] = MarketplaceKind.Wildberries,
            ["excel_product_loyalty_rate"] = MarketplaceKind.Wildberries,
            ["excel_product_defect_compensation"] = MarketplaceKind.Wildberries,
            ["excel_product_defect_units"] = MarketplaceKind.Wildberries,
            ["excel_product_damage_units"] = MarketplaceKind.Wildberries,
            ["excel_product_penalties"] = MarketplaceKind.Wildberries,
            ["excel_product_reward_correction"] = MarketplaceKind.Wildberries,
            ["excel_product_acceptance"] = MarketplaceKind.Wildberries,
            ["excel_product_acceptance_rate"] = MarketplaceKind.Wildberries,
            ["excel_product_payment_schedule"] = MarketplaceKind.Wildberries,
            ["excel_product_transit"] = MarketplaceKind.Wildberries,
            ["excel_product_transit_rate"] = MarketplaceKind.Wildberries,
            ["excel_product_supply_change"] = MarketplaceKind.Wildberries,
            ["excel_product_supply_change_rate"] = MarketplaceKind.Wildberries,
            ["excel_product_jam"] = MarketplaceKind.Wildberries,
            ["excel_product_jam_rate"] = MarketplaceKind.Wildberries,
            ["excel_product_review_writeoff"] = MarketplaceKind.Wildberries,
            ["excel_product_review_writeoff_rate"] = MarketplaceKind.Wildberries
        };

    public static bool IsExclusive(string key)
    {
        return ExclusiveMarketplaces.ContainsKey(key);
    }

    public static bool IsValueMissing(MarketplaceKind marketplace, string key)
    {
        // For example, "excel_product_penalties" gives true for Ozon and false for Wildberries.
        // Any key not in the table gives false.
        return ExclusiveMarketplaces.TryGetValue(key, out var ownerMarketplace)
            && ownerMarketplace != marketplace;
    }

    public static string DisplayName(string key, string name)
    {
        if (!ExclusiveMarketplaces.TryGetValue(key, out var marketplace))
        {
            return name;
        }

        // Any owner other than Wildberries is labelled "Ozon".
        var marketplaceName = marketplace == MarketplaceKind.Wildberries ? "WB" : "Ozon";
        // The check looks for a space plus the suffix, and a result such as "Штрафы · WB" also
        // ends that way. A second call therefore returns the name unchanged instead of adding
        // another " · WB".
        return name.EndsWith(" " + marketplaceName, StringComparison.Ordinal)
            ? name
            : name + " · " + marketplaceName;
    }
}
