/*
 * Defines the column catalog of the price-promotions table from fixed keys and from key builders
 * that append a slice size to a prefix. Build lists the product and shop columns first, then one
 * column per slice size for median, weighted mean, mean, lowest and highest price, with a coverage
 * column last. Catalog wraps that list once, and DefaultLayoutWidth reads it. Whether a slice
 * column is visible comes from the default slice sets.
 */
using System.Linq;
using SelmeBex.Domain.Help;
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Pricing;

/// <summary>
/// Checked default column set of the embedded price-promotions table.
/// </summary>
public static class PriceMonitoringTableColumns
{
    /// <summary>
    /// Keys identify catalog columns, and slice columns combine the prefixes below with a size.
    /// </summary>
    public const string ProductKey = "price_product";
    public const string CurrentPriceKey = "price_current";
    public const string DiscountKey = "price_discount";
    public const string StoreKey = "price_store";
    public const string PortalPriceKey = "price_portal";
    public const string SourceKey = "price_source";
    public const string CoverageKey = "price_coverage";
    public const string MedianPrefix = "price_median_top";
    public const string WeightedMeanPrefix = "price_weighted_top";
    public const string MeanPrefix = "price_mean_top";
    public const string MinPrefix = "price_min_top";
    public const string MaxPrefix = "price_max_top";
    public const string SectionKey = "price-promotions";

    /// <summary>
    /// Every size listed by the pricing policy yields five columns here.
    /// </summary>
    public static IReadOnlyList<int> SliceSizes => PriceDistributionPolicy.SliceSizes;

    /// <summary>
    /// Only sizes in these sets produce columns that are shown by default, and a size that is
    /// missing from SliceSizes adds nothing.
    /// </summary>
    public static IReadOnlySet<int> DefaultMedianSlices { get; } = new HashSet<int> { 10, 100 };

    public static IReadOnlySet<int> DefaultEdgeSlices { get; } = new HashSet<int> { 30 };

    /// <summary>
    /// Build runs once during static initialisation, and each access returns the same catalog.
    /// </summary>
    public static TableColumnCatalog Catalog { get; } = new(Build());

    /// <summary>
    /// Product at 300 plus the info columns at 130+140+140+200 gives 910. If the sizes include 10,
    /// 30 and 100, the two medians (280) and the top-30 lowest and highest (340) bring the total to
    /// 1530. The store column is hidden.
    /// </summary>
    public static double DefaultLayoutWidth => Catalog.All
        .Where(column => column.IsVisibleByDefault)
        .Sum(column => column.DefaultWidth);

    /// <summary>
    /// For example, MedianKey(10) returns "price_median_top10".
    /// </summary>
    public static string MedianKey(int size) => MedianPrefix + size;

    public static string WeightedMeanKey(int size) => WeightedMeanPrefix + size;

    public static string MeanKey(int size) => MeanPrefix + size;

    public static string MinKey(int size) => MinPrefix + size;

    public static string MaxKey(int size) => MaxPrefix + size;

    private static IReadOnlyList<TableColumnDefinition> Build()
    {
        var columns = new List<TableColumnDefinition>
        {
            new()
            {
                // The product column is the only one here that sets frozen, width bounds and
                // filtering.
                Key = ProductKey,
                DisplayName = "Товар",
                Description = "Меню строки, название, площадка и оба артикула отслеживаемого товара.",
                ValueKind = TableValueKind.Text,
                DefaultWidth = 300,
                IsVisibleByDefault = true,
                IsFrozenByDefault = true,
                MinWidth = 220,
                MaxWidth = 560,
                IsFilterable = false,
            },
            Market(StoreKey, "Магазин", "Магазин, к которому привязано отслеживание.", width: 160, valueKind: TableValueKind.Text),
            Info(CurrentPriceKey, "Цена до скидки", "Цена до скидки продавца, как задана в кабинете. Карандаш открывает изменение.", 130, TableValueKind.Money),
            Info(DiscountKey, "Скидка продавца", "Скидка продавца в процентах от цены до скидки. Карандаш открывает изменение.", 140, TableValueKind.Percent),
            Info(PortalPriceKey, "Цена со скидкой",
                "Ваша цена после скидки продавца по данным кабинета. СПП и акции площадки в неё не входят, поэтому витринная цена ниже.",
                 140, TableValueKind.Money),
            Info(SourceKey, "Запрос", "Ключевой запрос или карточка конкурента, по которой отслеживается цена.", 200),
        };

        // Median columns are visible for sizes in DefaultMedianSlices and hidden for the rest.
        foreach (var size in SliceSizes)
        {
            columns.Add(Market(
                MedianKey(size),
                $"Медиана топ-{size}",
                PricesHints.MedianSlice(size),
                isVisibleByDefault: DefaultMedianSlices.Contains(size),
                width: 140,
                valueKind: TableValueKind.Money));
        }

        // Mean columns are full catalog entries but not displayed by default.
        foreach (var size in SliceSizes)
        {
            columns.Add(Market(WeightedMeanKey(size), $"Взвеш. средняя топ-{size}",
                PricesHints.WeightedMeanSlice(size), width: 160, valueKind: TableValueKind.Money));
        }

        foreach (var size in SliceSizes)
        {
            columns.Add(Market(MeanKey(size), $"Средняя топ-{size}",
                PricesHints.MeanSlice(size), width: 160, valueKind: TableValueKind.Money));
        }

        // Lowest and highest columns share DefaultEdgeSlices, so they show or hide in pairs.
        foreach (var size in SliceSizes)
        {
            columns.Add(Market(MinKey(size), $"Самая низкая цена топ-{size}",
                PricesHints.MinSlice(size),
                isVisibleByDefault: DefaultEdgeSlices.Contains(size),
                width: 170,
                valueKind: TableValueKind.Money));
        }

        foreach (var size in SliceSizes)
        {
            columns.Add(Market(MaxKey(size), $"Самая дорогая цена топ-{size}",
                PricesHints.MaxSlice(size),
                isVisibleByDefault: DefaultEdgeSlices.Contains(size),
                width: 170,
                valueKind: TableValueKind.Money));
        }

        // Coverage counts products, so it uses Quantity rather than Money.
        columns.Add(Market(CoverageKey, "Цены в расчёте",
            "По скольким товарам выдачи удалось получить цену: у товаров без остатка её нет.",
            width: 150, valueKind: TableValueKind.Quantity));
        return columns;
    }

    /// <summary>
    /// Info columns are always visible by default, and only their width and value kind differ.
    /// </summary>
    private static TableColumnDefinition Info(string key, string displayName, string description,
        double width, TableValueKind valueKind = TableValueKind.Text)
        => Market(key, displayName, description, isVisibleByDefault: true, width: width, valueKind: valueKind);

    /// <summary>
    /// Market columns stay hidden unless asked for, and the properties they leave out keep the
    /// definition's own defaults.
    /// </summary>
    private static TableColumnDefinition Market(string key, string displayName, string description,
        bool isVisibleByDefault = false, double width = 160, TableValueKind valueKind = TableValueKind.Text)
        => new()
        {
            Key = key,
            DisplayName = displayName,
            Description = description,
            ValueKind = valueKind,
            DefaultWidth = width,
            IsVisibleByDefault = isVisibleByDefault,
        };
}
