/*
 * Holds the Russian tooltip texts for the price-tracking screen. The constant strings describe the
 * search query, VPN use and each table column. The functions put the sample size into the texts
 * for each price aggregate: median, trimmed weighted mean, plain mean, minimum and maximum.
 */
namespace SelmeBex.Domain.Help;

public static class PricesHints
{
    /// <summary>
    /// States that price collection is tied to the Moscow region, so shown prices reflect that
    /// region.
    /// </summary>
    public const string SearchQuery = "Слова, которые покупатель набирает в поиске: например, «белые кроссовки». Сбор цен идёт по региону Москва.";
    public const string Vpn = "На время сбора отключайте VPN.";
    public const string ProductColumn = "Меню строки, название, площадка и оба артикула отслеживаемого товара.";
    public const string StoreColumn = "Магазин, к которому привязано отслеживание.";
    public const string CurrentPriceColumn = "Цена до скидки продавца, как задана в кабинете. Карандаш открывает изменение.";
    public const string DiscountColumn = "Скидка продавца в процентах от цены до скидки. Карандаш открывает изменение.";
    /// <summary>
    /// Explains why the portal price is above the storefront price: marketplace discounts and
    /// promotions are not included.
    /// </summary>
    public const string PortalPriceColumn = "Ваша цена после скидки продавца по данным кабинета. СПП и акции площадки в неё не входят, поэтому витринная цена ниже.";
    public const string SourceColumn = "Ключевой запрос или карточка конкурента, по которой отслеживается цена.";
    public const string CoverageColumn = "По скольким товарам выдачи удалось получить цену: у товаров без остатка её нет.";

    /// <summary>
    /// Size is inserted as given, with no check, so MedianSlice(20) refers to the first 20 search
    /// results.
    /// </summary>
    public static string MedianSlice(int size) => $"Медианная цена первых {size} товаров выдачи по ключевому запросу.";

    /// <summary>
    /// Two interpolated literals are joined; the 10 % trimming and the weighting toward the top of
    /// results are only described here.
    /// </summary>
    public static string WeightedMeanSlice(int size) =>
        $"Средняя цена первых {size} товаров выдачи без 10 % самых дешёвых " +
        $"и самых дорогих, с большим весом у начала выдачи.";

    public static string MeanSlice(int size) => $"Простая средняя цена первых {size} товаров выдачи.";

    /// <summary>
    /// Min and max texts both note that the seller's own card is excluded from the sample.
    /// </summary>
    public static string MinSlice(int size) =>
        $"Самая дешёвая карточка среди первых {size} товаров выдачи, кроме вашей.";

    public static string MaxSlice(int size) =>
        $"Самая дорогая карточка среди первых {size} товаров выдачи, кроме вашей.";
}
