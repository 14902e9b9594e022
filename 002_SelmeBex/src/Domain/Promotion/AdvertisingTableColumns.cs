/*
 * Defines the advertising campaign table's column catalog, with each column's default visibility
 * and metadata, and restores saved layouts against it. The static Campaigns property builds the
 * definitions once through CampaignColumns and Catalog, which take descriptions and value kinds
 * from AdvertisingTableMetrics. RestoreLayout then normalizes layouts against that catalog, and
 * IsAvailable filters column keys.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Promotion;

public static class AdvertisingTableColumns
{
    public const string SectionKey = "bidder.analytics.1";

    /// <summary>
    /// cpm_vs_bid is never available, and when ozonOnly is true the five listed keys are excluded
    /// too; for example, IsAvailable("bid", true) is false while IsAvailable("bid", false) is true.
    /// </summary>
    public static bool IsAvailable(string key, bool ozonOnly) => key != "cpm_vs_bid"
        && (!ozonOnly || key is not ("bid" or "drr_buyout" or "direct_baskets" or "associated_baskets" or "unallocated_spend"));

    /// <summary>
    /// Passes the saved layout, which may be null, to TableLayoutPolicy.Normalize together with the
    /// campaign catalog.
    /// </summary>
    public static IReadOnlyList<TableColumnLayout> RestoreLayout(IReadOnlyList<TableColumnLayout>? saved)
        => TableLayoutPolicy.Normalize(Campaigns, saved);

    private static TableColumnCatalog CampaignColumns(params (string Key, string DisplayName, double Width)[] columns)
    {
        var visibleByDefault = new HashSet<string>
            { "label", "balance", "spend", "views", "clicks", "ctr", "orders", "revenue", "drr", "drr_buyout", "max_cpo", "profit", "romi" };
        return Catalog(columns, visibleByDefault.Contains);
    }

    /// <summary>
    /// The first column is frozen by default and is the only one that cannot be filtered; every
    /// column gets width bounds of 70 to 420.
    /// </summary>
    private static TableColumnCatalog Catalog((string Key, string DisplayName, double Width)[] columns, Func<string, bool> isVisibleByDefault)
        => new(columns.Select((column, index) => new TableColumnDefinition
        {
            Key = column.Key,
            DisplayName = column.DisplayName,
            Description = AdvertisingTableMetrics.Description(column.Key, column.DisplayName),
            ValueKind = AdvertisingTableMetrics.ValueKind(column.Key),
            DefaultWidth = column.Width,
            IsVisibleByDefault = isVisibleByDefault(column.Key),
            IsFrozenByDefault = index == 0,
            MinWidth = 70,
            MaxWidth = 420,
            IsFilterable = index > 0
        }).ToArray());

    /// <summary>
    /// The order of this list sets the column order, so it decides that label is the frozen,
    /// unfilterable column; keys outside the default-visible set, such as status or cpc, start
    /// hidden.
    /// </summary>
    public static TableColumnCatalog Campaigns { get; } = CampaignColumns(
        ("label", "Кампания", 230),
        ("status", "Статус", 110),
        ("balance", "Баланс", 120),
        ("spend", "Расход", 110),
        ("unallocated_spend", "Нераспр. расход", 145),
        ("views", "Показы", 90),
        ("clicks", "Клики", 80),
        ("ctr", "CTR", 80),
        ("cpc", "CPC", 90),
        ("cpm", "CPM", 90),
        ("bid", "Текущая ставка", 95),
        ("cpm_vs_bid", "CPM / ставка", 110),
        ("baskets", "Корзины", 90),
        ("click_to_basket", "Конверсия в корзину, %", 170),
        ("direct_baskets", "Корзины товара РК", 130),
        ("associated_baskets", "Корзины ассоц.", 120),
        ("orders", "Заказы", 80),
        ("revenue", "Заказы, ₽", 110),
        ("basket_to_order", "В заказ", 100),
        ("associated_orders", "Связ. заказы", 105),
        ("associated_revenue", "Связ. заказы, ₽", 125),
        ("cr", "CR", 75),
        ("cpl", "CPL", 90),
        ("cpo", "CPO", 90),
        ("max_cpo", "Потолок CPO", 110),
        ("drr", "ДРРз", 80),
        ("drr_buyout", "ДРРв прогноз", 80),
        ("break_even_drr", "ДРР безубытка", 120),
        ("drr_headroom", "Запас ДРР", 100),
        ("spend_headroom", "Запас расхода", 120),
        ("profit", "Прибыль, ₽", 135),
        ("net_profit_per_order", "Прибыль / заказ", 150),
        ("net_margin", "Маржа после рекламы", 155),
        ("romi", "ROMI", 80));
}
