/*
 * Maps app section tags to help-article slugs and builds the help-desk link for a section.
 * BuildUri gets the slug from SlugFor, falls back to the help root for unknown tags, and adds
 * from=app plus an optional version.
 */
namespace SelmeBex.Domain.Help;

public sealed record HelpArticleDefinition(string SectionTag, string Slug);

public static class HelpArticleCatalog
{
    public const string BaseUrl = "https://helpdesk.example/help";
    public const string SettingsSectionTag = "settings";

    public static IReadOnlyList<HelpArticleDefinition> Items { get; } =
    [
        new("home", "dashboard"),
        new("profit-and-loss", "profit-and-loss"),
        new("analytics", "product-analytics"),
        new("costs", "costs"),
        new("price-promotions", "prices"),
        new("operational", "rnp"),
        new("excel", "supply-excel"),
        new("bidder", "advertising"),
        new("calculators", "unit-economics"),
        new("communication", "reviews"),
        new("settings", "settings")
    ];

    /// <summary>
    /// Ordinal, case-sensitive linear scan over Items: the first match wins, and an unknown tag
    /// gives null.
    /// </summary>
    public static string? SlugFor(string sectionTag)
    {
        foreach (var item in Items)
            if (string.Equals(item.SectionTag, sectionTag, StringComparison.Ordinal)) return item.Slug;
        return null;
    }

    public static Uri BuildUri(string sectionTag, Version? appVersion)
    {
        var slug = SlugFor(sectionTag);
        var path = slug is null ? BaseUrl + '/' : BaseUrl + '/' + slug;
        var version = appVersion is null ? "" : "&v=" + Uri.EscapeDataString(appVersion.ToString(3));
        return new Uri(path + "?from=app" + version);
    }
}
