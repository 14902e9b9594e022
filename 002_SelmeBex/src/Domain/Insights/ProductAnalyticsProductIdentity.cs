/*
 * Normalises the seller article and the marketplace article the same way for every report. It
 * joins them with the product name into one workbook cell and tests an article filter against a
 * product. WorkbookCell depends on SellerArticle and MarketplaceArticle. MatchesArticle searches
 * the raw, untrimmed values.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Insights;

/// <summary>
/// Единое правило продавца и межплатформенного кода товара для всех отчётов.
/// </summary>
public static class ProductAnalyticsProductIdentity
{
    public static string SellerArticle(string? article)
    {
        return string.IsNullOrWhiteSpace(article) ? string.Empty : article.Trim();
    }

    public static string MarketplaceArticle(MarketplaceKind marketplace, string? productId)
    {
        var value = productId?.Trim() ?? string.Empty;
        if (marketplace == MarketplaceKind.Ozon)
        {
            // For Ozon only, the text before the first colon is kept, so "12345 :7" becomes
            // "12345". Other marketplaces keep the whole trimmed id.
            var separator = value.IndexOf(':');
            if (separator >= 0)
            {
                return value[..separator].TrimEnd();
            }
        }

        return value;
    }

    public static string WorkbookCell(
        string name,
        string? sellerArticle,
        MarketplaceKind marketplace,
        string? productId)
    {
        string[] parts = [
            name.Trim(),
            SellerArticle(sellerArticle),
            MarketplaceArticle(marketplace, productId)
        ];
        // Empty parts are dropped along with their separators. For example, name "Cap", no seller
        // article and id "987" give "Cap · 987". The name must not be null.
        return string.Join(" · ", parts.Where(part => part.Length > 0));
    }

    public static bool MatchesArticle(
        string? filter,
        string? sellerArticle,
        string? productId,
        IEnumerable<string>? variantArticles = null)
    {
        var query = filter?.Trim() ?? string.Empty;
        // An empty or whitespace filter matches every product. The product id is searched as
        // given, not after the Ozon colon split.
        if (query.Length == 0 ||
            Contains(sellerArticle, query) ||
            Contains(productId, query))
        {
            return true;
        }

        return variantArticles?.Any(article => Contains(article, query)) == true;
    }

    private static bool Contains(string? value, string query)
    {
        // The comparison ignores case using the current culture, and a null value never matches.
        return value?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true;
    }

}
