/*
 * Defines the fixed list of product analytics table columns. Workbook columns live in All,
 * app-computed ABC columns live in AppColumns, and the two are joined into TableColumns. The key
 * sets, the default and all-columns presets, the lookup dictionary and the TableColumnCatalog are
 * all derived from that joined list during static initialization. So a new column added to All or
 * AppColumns reaches lookup, the key sets and the catalog without further edits, unless its key is
 * one of the three that SelectableKeys removes. FindForMarketplace lays marketplace-specific
 * wording over a shared definition without changing it. Width limits are applied both in
 * ClampWidth and in the catalog's MinWidth and MaxWidth, using the same product-name rule.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Insights;

/// <summary>
/// Named set of column keys offered as a ready-made layout; Keys holds the column keys in the order
/// the preset lists them, and every instance is created in Presets below.
/// </summary>
public sealed record ProductAnalyticsColumnPreset(
    string Name,
    IReadOnlyList<string> Keys);

/// <summary>
/// Static members are initialized in declaration order, so each derived collection must stay after
/// the ones it reads: TableColumns after All and AppColumns, DefaultVisibleKeys after
/// SelectableKeys, Presets after both, and ByKey and Catalog after TableColumns. Moving one above
/// its source would make it read null during type initialization.
/// </summary>
public static class ProductAnalyticsWorkbookColumns
{
    /// <summary>
    /// Keys that other code refers to by name; the remaining columns use inline string literals in
    /// All. Every key must be unique across All and AppColumns, because ByKey is built with
    /// ToDictionary, which throws on a duplicate.
    /// </summary>
    public const string SupplierArticleKey = "excel_product_supplier_article";
    /// <summary>
    /// Placed second in every hand-built preset by Preset.
    /// </summary>
    public const string StoreKey = "excel_product_store";
    public const string BrandKey = "excel_product_brand";
    public const string CategoryKey = "excel_product_category";
    public const string WbSizeKey = "excel_product_wb_size";
    /// <summary>
    /// Key of the product column; Preset, ClampWidth, IsFrozenByDefault and Catalog all compare
    /// against it ordinally.
    /// </summary>
    public const string ProductNameKey = "excel_product_name";
    public const string WbArticleKey = "excel_product_wb_article";
    public const string BarcodeKey = "excel_product_barcode";
    public const string ExternalExpensesKey = "excel_product_external_expenses";
    /// <summary>
    /// Still defined as a column in All, so Find resolves it. SelectableKeys drops it, however, so
    /// it never reaches the catalog, the default set or the all-columns preset.
    /// </summary>
    public const string LegacyExternalTotalKey = "excel_product_external_total";
    /// <summary>
    /// Keys of the two AppColumns entries; they belong to TableColumns, ByKey and SelectableKeys
    /// but not to Keys, which is built from All alone.
    /// </summary>
    public const string AbcProfitKey = "product_abc_profit";
    public const string AbcRevenueKey = "product_abc_revenue";

    /// <summary>The narrowest reserve for ordinary table values.</summary>
    public const double DefaultMinWidth = 70;

    /// <summary>Product is the frozen identity lane. Its minimum width is the
    /// only column floor; every other column retains <see cref="DefaultMinWidth"/>.</summary>
    public const double ProductNameMinWidth = 36;

    /// <summary>
    /// Upper bound shared by every column, used both in ClampWidth and as MaxWidth in Catalog.
    /// </summary>
    public const double MaxWidth = 420;

    /// <summary>
    /// Prepends the product and store columns to every hand-built preset and drops repeats, keeping
    /// each key at its first position. For example, Preset(StoreKey, "x") yields ProductNameKey,
    /// StoreKey, "x". Keys are compared ordinally and are not checked against the column list.
    /// </summary>
    private static IReadOnlyList<string> Preset(params string[] keys) =>
        new[] { ProductNameKey, StoreKey }.Concat(keys)
            .Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Looks up any column in TableColumns, including the ABC columns and the three non-selectable
    /// ones, with ordinal case-sensitive matching; an unknown key yields null rather than an
    /// exception.
    /// </summary>
    public static ProductAnalyticsWorkbookColumnDefinition? Find(string key) =>
        ByKey.TryGetValue(key, out var column) ? column : null;

    /// <summary>Definition with any marketplace-exclusive copy applied. The
    /// shared discount column keeps the WB wording for WB, gets Ozon wording
    /// for Ozon and a neutral marketplace wording otherwise.</summary>
    public static ProductAnalyticsWorkbookColumnDefinition? FindForMarketplace(
        string key, MarketplaceKind? marketplace)
    {
        // Unknown keys stop here, before any marketplace rule is consulted.
        var column = Find(key);
        if (column is null) { return null; }

        // Exclusive columns get their name from the policy, which is passed the stored name, and
        // then skip the discount switch below. The with-expression makes a copy, so the shared
        // definition in All is left unchanged and its description is kept.
        if (ProductAnalyticsMarketplacePolicy.IsExclusive(key))
        {
            return column with
            {
                DisplayName = ProductAnalyticsMarketplacePolicy.DisplayName(key, column.DisplayName)
            };
        }

        // Only the discount-rate column has per-marketplace wording; every other key returns the
        // shared instance as is.
        if (key != "excel_product_spp_rate") { return column; }

        // The tuple switch matches on the marketplace alone, since each arm discards the column
        // slot. A null marketplace, or any kind other than Wildberries and Ozon, falls to the last
        // arm and gets the neutral text. Both rewriting arms replace DisplayName and Description
        // together and keep every other field of the copy.
        var overridden = (marketplace, column) switch
        {
            (MarketplaceKind.Wildberries, _) => column,
            (MarketplaceKind.Ozon, _) => column with
            {
                DisplayName = "Скидка Ozon за свой счёт, % от выручки",
                Description = "Доля выручки, которую составляет скидка Ozon за "
                              + "свой счёт: баллы и соинвестирование, "
                              + "возмещаемые продавцу сверх оплаты покупателя."
            },
            _ => column with
            {
                DisplayName = "Скидка маркетплейса, % от выручки",
                Description = "Доля скидки площадки за свой счёт в выручке товара. "
                              + "Для WB это СПП, для Ozon — баллы и соинвестирование."
            }
        };
        return overridden;
    }

    /// <summary>
    /// Keeps a width inside the column's range. The product column may shrink to
    /// ProductNameMinWidth, while every other key, unknown ones included, may shrink only to
    /// DefaultMinWidth, and all are capped at MaxWidth. For example, 20 becomes 36 for the product
    /// column and 70 for revenue, and 500 becomes 420 for either. These bounds must stay in step
    /// with MinWidth and MaxWidth in Catalog.
    /// </summary>
    public static double ClampWidth(string key, double width) => Math.Clamp(
        width,
        string.Equals(key, ProductNameKey, StringComparison.Ordinal)
            ? ProductNameMinWidth
            : DefaultMinWidth,
        MaxWidth);

    /// <summary>
    /// Only the product column is frozen. Catalog reads this method for IsFrozenByDefault, so
    /// changing it also changes the catalog.
    /// </summary>
    public static bool IsFrozenByDefault(string key) => key == ProductNameKey;

    /// <summary>
    /// Text, Quantity, Money and Percent differ only in the TableValueKind they pass. Arguments go
    /// to the definition constructor by position, so the workbook name must precede the display
    /// name. A column is hidden by default unless visible is set.
    /// </summary>
    private static ProductAnalyticsWorkbookColumnDefinition Text(
        string key, string workbookName, string displayName,
        string description, double width, bool visible = false) => new(
            key, workbookName, displayName, description,
            TableValueKind.Text, width, visible);

    private static ProductAnalyticsWorkbookColumnDefinition Quantity(
        string key, string workbookName, string displayName,
        string description, double width, bool visible = false) => new(
            key, workbookName, displayName, description,
            TableValueKind.Quantity, width, visible);

    private static ProductAnalyticsWorkbookColumnDefinition Money(
        string key, string workbookName, string displayName,
        string description, double width, bool visible = false) => new(
            key, workbookName, displayName, description,
            TableValueKind.Money, width, visible);

    private static ProductAnalyticsWorkbookColumnDefinition Percent(
        string key, string workbookName, string displayName,
        string description, double width, bool visible = false) => new(
            key, workbookName, displayName, description,
            TableValueKind.Percent, width, visible);

    /// <summary>
    /// Workbook columns in table order, which TableColumns, the all-columns preset and the catalog
    /// keep. The second argument is the workbook header and the third the on-screen name. Setting
    /// visible: true marks a column as shown by default, but that only takes effect for selectable
    /// keys. Store, brand, category, WB article and barcode sit at the end of this list.
    /// </summary>
    public static IReadOnlyList<ProductAnalyticsWorkbookColumnDefinition> All { get; } = [
        Text(SupplierArticleKey, "Артикул поставщика",
            "Артикул поставщика",
            "Ваш внутренний артикул из карточки товара.",
            160, visible: true),
        Text(ProductNameKey, "Товар", "Товар",
            "Название, изображение и артикулы товара.",
            320, visible: true),
        Text(WbSizeKey, "Размер WB", "Размер/вариант",
            "Размер или вариант товара из карточки.",
            105, visible: true),

        Quantity("excel_product_buyouts_units", "Выкупы шт.", "Выкупы, шт.",
            "Количество выкупленных единиц за период без вычета последующих "
            + "возвратов.",
            110, visible: true),
        Money("excel_product_buyouts_amount", "Выкупы руб.", "Выкупы, руб.",
            "Сумма, на которую покупатели выкупили товар до учёта возвратов.",
            130),
        Quantity("excel_product_returns_units", "Возвраты шт.", "Возвраты, шт.",
            "Количество единиц, которые покупатели вернули за период.", 120),
        Money("excel_product_returns_amount", "Возвраты руб.", "Возвраты, руб.",
            "Стоимость товаров, возвращённых покупателями.", 130),
        Quantity("excel_product_sales_units", "Продажи шт.", "Продажи, шт.",
            "Количество выкупленных единиц за вычетом возвратов.",
            115, visible: true),
        Money("excel_product_revenue", "Выручка руб.", "Выручка, руб.",
            "Деньги от продаж после учёта возвратов, но до комиссий, "
            + "логистики, налогов и других расходов.",
            130, visible: true),
        Money("excel_product_average_sale_price", "Ср. цена продажи",
            "Средняя цена продажи",
            "Средняя цена одной проданной единицы с учётом скидок и возвратов.",
            155),
        Percent("excel_product_spp_rate", "СПП %", "СПП, % от выручки",
            "Скидка постоянного покупателя за счёт WB, в процентах от выручки.",
            140),
        Quantity("excel_product_cancellations",
            "Отмены и невыкупы", "Отмены и невыкупы, шт.",
            "Количество заказанных единиц, которые покупатели не забрали "
            + "при доставке.",
            170),
        Percent("excel_product_buyout_rate", "Выкуп %", "Процент выкупа",
            "Доля заказанных товаров, которые покупатели выкупили. "
            + "Низкое значение может быть связано с описанием товара, "
            + "размером или доставкой.",
            125, visible: true),
        Money("excel_product_buyer_cashback",
            "Использованный покупателем CashBack",
            "Использованный покупателем кэшбэк",
            "Часть стоимости товара, которую покупатели оплатили баллами WB.",
            220),
        Percent("excel_product_buyer_cashback_rate", "Cashback %",
            "Использованный кэшбэк, % от выручки",
            "Доля выручки, которую покупатели оплатили баллами WB.", 165),

        Money("excel_product_cost", "Себестоимость руб.",
            "Себестоимость, руб.",
            "Стоимость проданных, бракованных и утраченных единиц по вашим "
            + "закупочным ценам.",
            155, visible: true),
        Money("excel_product_unit_cost", "Себестоимость на ед.",
            "Себестоимость на единицу",
            "Средняя себестоимость одной проданной или компенсированной единицы.",
            170),
        Percent("excel_product_cost_rate", "Себестоимость %",
            "Себестоимость, % от выручки",
            "Доля выручки, которую занимает себестоимость товара.", 170),

        Money("excel_product_commission", "Комиссия руб.", "Комиссия, руб.",
            "Сумма, которую WB удержал как своё вознаграждение за продажу товара.",
            135),
        Percent("excel_product_commission_rate", "Комиссия %", "Комиссия, % от выручки",
            "Доля выручки, которую забирает комиссия WB.", 150),
        Money("excel_product_acquiring", "Эквайринг/Рассрочка руб.",
            "Эквайринг и рассрочка, руб.",
            "Расходы на приём платежей покупателей и организацию рассрочки. "
            + "Уменьшают сумму, которую маркетплейс перечисляет продавцу.",
            190),
        Percent("excel_product_acquiring_rate", "Эквайринг %",
            "Эквайринг, % от выручки",
            "Доля выручки, которую занимают приём платежей и рассрочка.", 155),

        Money("excel_product_delivery_logistics", "Логистика доставок",
            "Логистика доставок",
            "Стоимость доставки товаров покупателям, включая поездки по "
            + "заказам, от которых отказались.",
            165),
        Money("excel_product_return_logistics", "Логистика возвратов",
            "Логистика возвратов",
            "Стоимость обратной доставки при отказах и возвратах. Рост показателя "
            + "часто связан с низким выкупом или частыми возвратами.",
            170),
        Money("excel_product_logistics_correction", "Коррекция логистики",
            "Коррекция логистики",
            "Доплаты и отмены начислений, которыми WB пересчитал стоимость доставки.",
            170),
        Money("excel_product_seller_return", "Возврат товара продавцу",
            "Возврат товара продавцу",
            "Стоимость доставки товара со склада WB обратно продавцу.", 190),
        Money("excel_product_logistics_total", "Логистика итого",
            "Логистика итого",
            "Все расходы на доставку, возвраты, корректировки и возврат "
            + "товара продавцу.",
            150),
        Percent("excel_product_logistics_rate", "Логистика %",
            "Логистика, % от выручки",
            "Доля выручки, которую занимают все расходы на логистику.", 155),
        Money("excel_product_logistics_per_unit", "Логистика на ед.",
            "Логистика на единицу",
            "Средние расходы на логистику одной проданной единицы. Полезны при "
            + "расчёте минимальной выгодной цены товара.",
            155),

        Money("excel_product_accrued_cashback", "Начисленный Cashback покупателям",
            "Начисленный кэшбэк покупателям",
            "Сумма, которую WB удержал за баллы, начисленные покупателям после покупки.",
            215),
        Money("excel_product_loyalty_commission", "Комиссия за участие в ПЛ",
            "Комиссия за участие в программе лояльности",
            "Плата WB за участие товара в программе лояльности.", 220),
        Money("excel_product_loyalty_total", "Стоимость ПЛ всего",
            "Стоимость программы лояльности всего",
            "Все расходы на программу лояльности: начисленный покупателям кэшбэк "
            + "и комиссия WB.",
            205),
        Percent("excel_product_loyalty_rate", "ПЛ % от выр.",
            "Программа лояльности, % от выручки",
            "Доля выручки, которую занимает программа лояльности.", 195),

        Money("excel_product_defect_compensation", "Компенсация брака",
            "Компенсация брака",
            "Сумма, которую WB возместил за бракованный товар.", 165),
        Quantity("excel_product_defect_units", "Кол-во брака",
            "Количество брака, шт.",
            "Количество единиц, по которым WB выплатил компенсацию за брак.", 155),
        Money("excel_product_damage_compensation", "Компенсация ущерба",
            "Компенсация ущерба",
            "Сумма, которую WB возместил за потерянный, подменённый или испорченный товар.",
            175),
        Quantity("excel_product_damage_units", "Кол-во ущерба",
            "Количество ущерба, шт.",
            "Количество потерянных, подменённых или испорченных единиц, "
            + "за которые WB выплатил компенсацию.",
            160),
        Money("excel_product_penalties", "Штрафы", "Штрафы",
            "Сумма штрафов WB, отнесённых к товару.", 115),
        Money("excel_product_reward_correction",
            "Корректировка Вознаграждения WB",
            "Корректировка вознаграждения WB",
            "Доплаты или удержания, которыми WB позже скорректировал свою комиссию.",
            220),
        Money("excel_product_storage", "Хранение", "Хранение",
            "Плата за хранение на складах маркетплейса. У Ozon сумма "
            + "распределяется по товарам на основе отчёта «Стоимость размещения по товарам».",
            125),
        Percent("excel_product_storage_rate", "Хранение %", "Хранение, % от выручки",
            "Расходы на хранение в процентах от выручки. Высокая доля может означать, "
            + "что запас слишком большой или товар медленно продаётся.",
            155),
        Money("excel_product_acceptance", "Платная приёмка", "Платная приёмка",
            "Расходы на платную приёмку поставок.", 150),
        Percent("excel_product_acceptance_rate", "Платная приёмка %",
            "Платная приёмка, % от выручки",
            "Доля выручки, которую занимает платная приёмка.", 185),
        Money("excel_product_payment_schedule",
            "Разовое изменение срока вывода ДС",
            "Разовое изменение срока вывода денежных средств",
            "Плата за досрочный вывод денежных средств с площадки.",
            235),
        Money("excel_product_wb_promotion", "ВБ.Продвижение", "Продвижение в начислениях",
            "Расходы на продвижение товара, отражённые в финансовых "
            + "начислениях маркетплейса. У WB это «ВБ.Продвижение», у Ozon — "
            + "услуги продвижения из отчёта о начислениях.",
            150),
        Percent("excel_product_wb_promotion_rate", "% ВБ продвижение от выр.",
            "Продвижение в начислениях, % от выручки",
            "Доля выручки, которую занимают расходы на продвижение "
            + "из финансовых начислений маркетплейса.",
            190),
        Money("excel_product_transit", "Транзит", "Транзит",
            "Расходы на транзитную перевозку товара между складами.", 120),
        Percent("excel_product_transit_rate", "% транзита", "Транзит, % от выручки",
            "Доля выручки, которую занимают расходы на транзит.", 150),
        Money("excel_product_supply_change", "Изменение условий поставки",
            "Изменение условий поставки",
            "Штрафы и удержания WB, связанные с условиями поставки.", 200),
        Percent("excel_product_supply_change_rate", "% Изм.усл. от выр.",
            "Изменение условий поставки, % от выручки",
            "Доля выручки, которую занимают удержания за условия поставки.", 205),
        Money("excel_product_jam", "Подписка \"Джем\"", "Подписка «Джем»",
            "Плата за подписку WB «Джем», отнесённая к товару.", 145),
        Percent("excel_product_jam_rate", "% Подписки ДЖЕМ", "Подписка «Джем», % от выручки",
            "Доля выручки, которую занимает подписка «Джем».", 190),
        Money("excel_product_review_writeoff", "Списание за отзыв", "Списание за отзыв",
            "Стоимость товара, переданного покупателю за отзыв.", 155),
        Percent("excel_product_review_writeoff_rate", "% Отзывов",
            "Списание за отзыв, % от выручки",
            "Доля выручки, которую составляют списания за отзывы.", 185),
        Money("excel_product_utilization", "Утилизация", "Утилизация",
            "Расходы на утилизацию товара на складе WB.", 130),
        Percent("excel_product_utilization_rate", "% Утилизации",
            "Утилизация, % от выручки",
            "Доля выручки, которую занимают расходы на утилизацию.", 165),
        Money("excel_product_other_deductions", "Др.удерж.", "Другие удержания",
            "Другие удержания WB, для которых нет отдельного столбца.", 155),

        Money("excel_product_wb_deductions", "Все удержания WB",
            "Удержания маркетплейса, всего",
            "Общая сумма, которую маркетплейс удержал из выручки до перечисления "
            + "денег. Не включает себестоимость товара, налоги и внешние расходы "
            + "продавца.",
            155, visible: true),
        Percent("excel_product_wb_deductions_rate", "Все удержания WB %",
            "Удержания маркетплейса, % от выручки",
            "Доля выручки, которую маркетплейс удержал до выплаты.", 190),
        Money("excel_product_realization", "WB реализовал (с учётом СПП)",
            "Сумма реализации",
            "Стоимость реализованного товара по данным финансового отчёта "
            + "маркетплейса. У WB учитывает СПП, у Ozon — оплату покупателя и "
            + "соинвестирование.",
            215),
        Money("excel_product_vat", "НДС", "НДС",
            "Сумма НДС, включённая в реализацию товара по ставке из настроек.",
            105),
        Money("excel_product_tax_base", "Налоговая база", "Налоговая база",
            "Сумма, с которой рассчитывается налог по выбранной системе "
            + "налогообложения. Зависит от налогового режима и настроек компании.",
            145),
        Money("excel_product_usn", "Налог УСН/АУСН", "Налог УСН или АУСН",
            "Сумма УСН или АУСН по ставке из настроек, без НДС.", 155),
        Money("excel_product_tax", "Налог", "Налог",
            "Общая сумма налогов, отнесённая к товару: НДС и УСН или АУСН, "
            + "если они применяются. Учитывается при расчёте чистой прибыли.",
            110, visible: true),
        Percent("excel_product_tax_rate", "Налогив % от выр", "Налоги, % от выручки",
            "Доля выручки, которую составляют налоги.", 150),
        Money(ExternalExpensesKey, "Внешние расходы", "Внешние расходы",
            "Расходы бизнеса вне WB, распределённые на товар: например, реклама, "
            + "зарплата или фулфилмент.",
            160, visible: true),
        Money(LegacyExternalTotalKey, "Всего вн. расходов",
            "Всего внешних расходов",
            "Общая сумма внешних расходов, учтённая для товара за период.", 175),
        Percent("excel_product_external_rate", "Внешние расходы %",
            "Внешние расходы, % от выручки",
            "Доля выручки, которую занимают расходы вне маркетплейса.", 190),

        Money("excel_product_payout", "Оплата на Р/С",
            "Оплата на расчётный счёт",
            "Сумма, которую WB перечисляет после своих комиссий, логистики и "
            + "других удержаний. Это ещё не прибыль: себестоимость и налоги не вычтены.",
            175, visible: true),
        Money("excel_product_profit", "Чистая прибыль", "Чистая прибыль",
            "Сумма, которая остаётся после удержаний WB, себестоимости, налогов "
            + "и внешних расходов.",
            145, visible: true),
        Money("excel_product_profit_per_unit", "Чистая прибыль на ед.",
            "Чистая прибыль на единицу",
            "Средняя чистая прибыль от одной проданной или компенсированной единицы.",
            180),
        Percent("excel_product_margin", "Маржинальность по прибыли",
            "Маржинальность по прибыли",
            "Доля выручки, которая остаётся чистой прибылью.", 195, visible: true),
        Percent("excel_product_roi", "ROI %", "ROI, %",
            "Сколько чистой прибыли приносит каждый рубль, вложенный в товар и "
            + "внешние расходы.",
            115, visible: true),
        Text(StoreKey, "Магазин", "Магазин",
            "Кабинет продавца, к которому относится товар.", 140, visible: true),
        Text(BrandKey, "Бренд", "Бренд", "Бренд, указанный в карточке товара.", 150),
        Text(CategoryKey, "Категория", "Категория",
            "Категория товара на маркетплейсе.", 150),
        Text(WbArticleKey, "Артикул WB", "Артикул WB",
            "Артикул товара на Wildberries. Нужен для поиска карточки на площадке и "
            + "сопоставления данных с отчётами WB.",
            125),
        Text(BarcodeKey, "Баркод", "Баркод",
            "Штрихкод конкретного размера или варианта товара.", 145)
    ];

    /// <summary>App-computed derived columns. They are not part of the
    /// workbook keys and are appended after every workbook column, in this
    /// declaration order.</summary>
    public static IReadOnlyList<ProductAnalyticsWorkbookColumnDefinition> AppColumns { get; } = [
        Text(AbcProfitKey, "ABC по прибыли", "ABC-анализ по чистой прибыли",
            "Группа товара по вкладу в положительную чистую прибыль выборки. "
            + "Для строки размера сравниваются размеры одного товара. A — первые "
            + "80%, B — до 95%, C — остальные. При нулевой или отрицательной "
            + "прибыли — прочерк.",
            190, visible: true),
        Text(AbcRevenueKey, "ABC по выручке", "ABC-анализ по выручке",
            "Группа товара по вкладу в положительную выручку выборки. Для строки "
            + "размера сравниваются размеры одного товара. A — первые 80%, B — "
            + "до 95%, C — остальные. При нулевой или отрицательной выручке — прочерк.",
            175, visible: true)
    ];

    /// <summary>
    /// Workbook columns come first and app columns after them, so the ABC columns are last here and
    /// in everything built from this list.
    /// </summary>
    public static IReadOnlyList<ProductAnalyticsWorkbookColumnDefinition> TableColumns { get; } =
        All.Concat(AppColumns).ToArray();

    /// <summary>
    /// Holds only workbook keys from All; the ABC keys are left out, unlike in ByKey,
    /// SelectableKeys and the catalog.
    /// </summary>
    public static IReadOnlySet<string> Keys { get; } = All
        .Select(column => column.Key).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Holds every table key except the legacy external total, the supplier article and the WB
    /// article. These three can still be found through Find, but they are kept out of the catalog,
    /// the default set and the all-columns preset. SupplierArticleKey is marked visible in All, yet
    /// this filter stops it from ever becoming default-visible.
    /// </summary>
    public static IReadOnlySet<string> SelectableKeys { get; } = TableColumns
        .Where(column => column.Key is not (LegacyExternalTotalKey or SupplierArticleKey
            or WbArticleKey))
        .Select(column => column.Key).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// A column is default-visible only if it is both flagged visible and selectable, so a flagged
    /// but excluded key stays out; both ABC columns qualify.
    /// </summary>
    public static IReadOnlySet<string> DefaultVisibleKeys { get; } = TableColumns
        .Where(column => column.IsVisibleByDefault && SelectableKeys.Contains(column.Key))
        .Select(column => column.Key).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The first preset reuses DefaultVisibleKeys and the last lists every selectable key in table
    /// order. The presets between them are hand-written through Preset, so each begins with the
    /// product and store columns, and new columns do not appear in them automatically.
    /// </summary>
    public static IReadOnlyList<ProductAnalyticsColumnPreset> Presets { get; } = [
        new("По умолчанию", DefaultVisibleKeys.ToArray()),
        new("Юнит-экономика", Preset(
            "excel_product_sales_units", "excel_product_revenue",
            "excel_product_average_sale_price", "excel_product_cost",
            "excel_product_unit_cost", "excel_product_commission",
            "excel_product_logistics_total", "excel_product_tax",
            "excel_product_profit", "excel_product_profit_per_unit",
            "excel_product_margin", "excel_product_roi")),
        new("Логистика", Preset(
            "excel_product_sales_units", "excel_product_returns_units",
            "excel_product_delivery_logistics", "excel_product_return_logistics",
            "excel_product_logistics_correction", "excel_product_logistics_total",
            "excel_product_logistics_rate", "excel_product_logistics_per_unit",
            "excel_product_storage", "excel_product_acceptance")),
        new("Удержания WB", Preset(
            "excel_product_revenue", "excel_product_commission",
            "excel_product_acquiring", "excel_product_penalties",
            "excel_product_defect_compensation",
            "excel_product_damage_compensation",
            "excel_product_review_writeoff", "excel_product_utilization",
            "excel_product_other_deductions", "excel_product_wb_deductions",
            "excel_product_wb_deductions_rate")),
        new("Продвижение", Preset(
            "excel_product_revenue", "excel_product_wb_promotion",
            "excel_product_wb_promotion_rate", ExternalExpensesKey,
            "excel_product_external_rate", "excel_product_loyalty_total",
            "excel_product_loyalty_rate", "excel_product_roi")),
        new("Налоги", Preset(
            "excel_product_revenue", "excel_product_realization",
            "excel_product_vat", "excel_product_tax_base", "excel_product_usn",
            "excel_product_tax", "excel_product_tax_rate", "excel_product_payout")),
        new("Все столбцы", TableColumns.Where(
            column => SelectableKeys.Contains(column.Key))
            .Select(column => column.Key).ToArray())
    ];

    /// <summary>
    /// Built from TableColumns, so Find covers the ABC columns and the non-selectable ones.
    /// ToDictionary throws on a repeated key, which would make type initialization of the whole
    /// class fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ProductAnalyticsWorkbookColumnDefinition> ByKey =
        TableColumns.ToDictionary(column => column.Key, StringComparer.Ordinal);

    /// <summary>
    /// Passes only selectable columns, in table order, to the table layer. Every display name goes
    /// through ProductAnalyticsMarketplacePolicy.DisplayName, while descriptions are copied
    /// unchanged, and the per-marketplace discount wording from FindForMarketplace is not applied
    /// here. MinWidth and MaxWidth repeat the ClampWidth rule. The product column is the only
    /// frozen column and the only one that cannot be filtered.
    /// </summary>
    public static TableColumnCatalog Catalog { get; } = new(
        TableColumns.Where(column => SelectableKeys.Contains(column.Key)).Select(column =>
            new TableColumnDefinition
            {
                Key = column.Key,
                DisplayName = ProductAnalyticsMarketplacePolicy.DisplayName(
                    column.Key, column.DisplayName),
                Description = column.Description,
                ValueKind = column.ValueKind,
                DefaultWidth = column.DefaultWidth,
                IsVisibleByDefault = column.IsVisibleByDefault,
                IsFrozenByDefault = IsFrozenByDefault(column.Key),
                MinWidth = string.Equals(
                    column.Key, ProductNameKey, StringComparison.Ordinal)
                    ? ProductNameMinWidth : DefaultMinWidth,
                MaxWidth = MaxWidth,
                IsFilterable = !string.Equals(
                    column.Key, ProductNameKey, StringComparison.Ordinal)
            }).ToArray());
}
