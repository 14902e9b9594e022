/*
 * Gives every advertising table column a value kind, which decides how its values are formatted,
 * and a Russian explanation shown to the user. Lookups go by the column key. Entity columns share
 * the key "label", so they are told apart by their display name instead. Unknown keys fall back to
 * plain text with an empty explanation, so a new column still renders, but it has no hint until an
 * entry is added here. Both maps are built once when the class is first used and are only read
 * afterwards.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Promotion;

/// <summary>Единый тип, формат и русское пояснение для столбцов всех таблиц рекламы.</summary>
public static class AdvertisingTableMetrics
{
    /// <summary>
    /// Column key to value kind and explanation, kept in one tuple so that formatting and hint text
    /// cannot drift apart for the same key. Matching is ordinal, so it is case- and
    /// culture-sensitive: "CTR" would not find the "ctr" entry. The entries use indexer
    /// initializers, so a repeated key silently replaces the earlier entry instead of throwing at
    /// startup. The explanation strings are user-facing text, and several of them describe formulas
    /// and marketplace-specific rules. A change to how a metric is calculated elsewhere needs the
    /// matching text updated here by hand.
    /// </summary>
    private static readonly Dictionary<string, (TableValueKind Kind, string Explanation)> ByKey =
        new(StringComparer.Ordinal)
        {
            ["status"] = (TableValueKind.Text, "Состояние кампании: идёт, на паузе или завершена."),
            ["campaign"] = (TableValueKind.Text, "Кампания, к которой относится строка."),
            ["nm_id"] = (TableValueKind.Text, "Артикул маркетплейса (nmID)."),
            ["vendor_code"] = (TableValueKind.Text, "Ваш артикул товара."),
            ["brand"] = (TableValueKind.Text, "Бренд товара."),
            ["category"] = (TableValueKind.Text, "Категория товара на маркетплейсе."),
            ["associated"] = (TableValueKind.Text, "Прямой заказ — покупка рекламируемого товара. Связанный заказ — покупка другого товара магазина после рекламного клика."),
            ["balance"] = (TableValueKind.Money,
                "WB: остаток бюджета и пополнение; у кампаний с оплатой за клик — ещё и дневной лимит. " +
                "Ozon: при оплате за клик — расход за период и недельный лимит, при оплате за заказ — ставка в процентах."),
            ["spend"] = (TableValueKind.Money,
                "Расход за выбранный период. У WB суммы по товарам и дням оцениваются по расходу кампании. " +
                "У Ozon суммы по кампаниям и дням берутся из общего отчёта, по товарам — из товарного. " +
                "Разница между отчётами не распределяется."),
            ["unallocated_spend"] = (TableValueKind.Money,
                "Часть финансового расхода WB, которую нельзя обоснованно распределить по товарам. " +
                "Не прибавляйте её к расходу кампании ещё раз."),
            ["spend_per_day"] = (TableValueKind.Money, "Средний расход на рекламу за один день периода."),
            ["days"] = (TableValueKind.Quantity, "Сколько таких дней вошло в выбранный период."),
            ["views"] = (TableValueKind.Quantity, "Сколько раз объявление показали."),
            ["clicks"] = (TableValueKind.Quantity, "Переходы в карточку из рекламы."),
            ["ctr"] = (TableValueKind.Percent, "Кликабельность: клики ÷ показы."),
            ["cpc"] = (TableValueKind.Money, "Цена клика: расход ÷ клики."),
            ["cpm"] = (TableValueKind.Money, "Цена тысячи показов: расход ÷ показы × 1000."),
            ["bid"] = (TableValueKind.Money, "Текущая настроенная ставка. История изменения ставок не загружена."),
            ["cpm_vs_bid"] = (TableValueKind.Quantity, "Для сравнения нужны ставки, действовавшие в дни показов. Их история недоступна, поэтому показан прочерк."),
            ["position"] = (TableValueKind.Quantity, "Средняя позиция в выдаче по запросу."),
            ["baskets"] = (TableValueKind.Quantity, "Добавления в корзину после рекламного клика."),
            ["click_to_basket"] = (TableValueKind.Percent, "Доля рекламных кликов, после которых товар добавили в корзину. Расчёт: добавления в корзину ÷ рекламные клики × 100 %. Если данных нет или кликов было 0 — прочерк."),
            ["direct_baskets"] = (TableValueKind.Quantity, "Корзины того товара, который рекламируется в кампании."),
            ["associated_baskets"] = (TableValueKind.Quantity, "Корзины других товаров магазина после рекламного клика."),
            ["orders"] = (TableValueKind.Quantity,
                "Заказы, которые площадка связала с рекламой. В товарных отчётах Ozon считаются единицы товара, " +
                "включая другие варианты той же модели. В одном заказе может быть несколько единиц."),
            ["orders_per_day"] = (TableValueKind.Quantity, "Среднее число рекламных заказов в день."),
            ["revenue"] = (TableValueKind.Money, "Сумма заказов, отнесённых к рекламе."),
            ["basket_to_order"] = (TableValueKind.Percent, "Доля корзин, ставших заказом."),
            ["associated_orders"] = (TableValueKind.Quantity, "Заказы других товаров магазина после рекламного клика."),
            ["associated_revenue"] = (TableValueKind.Money, "Сумма связанных заказов."),
            ["cr"] = (TableValueKind.Percent, "Доля рекламных кликов, которые привели к заказу."),
            ["cpl"] = (TableValueKind.Money, "Цена корзины: расход ÷ корзины."),
            ["cpo"] = (TableValueKind.Money, "Цена заказа: расход ÷ заказы."),
            ["cps"] = (TableValueKind.Money, "Ожидаемые расходы на рекламу на один выкуп. Рассчитываются по доле выкупа товара за прошлые периоды; фактические выкупы из рекламы неизвестны."),
            ["max_cpo"] = (TableValueKind.Money, "Сколько можно платить за заказ, оставаясь в нуле по прибыли."),
            ["target_cpo"] = (TableValueKind.Money, "Цена заказа при целевой доле прибыли."),
            ["max_cpc"] = (TableValueKind.Money, "Предельная цена клика при текущей конверсии."),
            ["drr"] = (TableValueKind.Percent, "Доля рекламных расходов в сумме заказов."),
            ["drr_buyout"] = (TableValueKind.Percent, "Доля рекламных расходов в выручке от выкупленных товаров за вычетом возвратов."),
            ["break_even_drr"] = (TableValueKind.Percent, "ДРР, при котором реклама выходит в ноль."),
            ["drr_headroom"] = (TableValueKind.Percent, "Запас до безубыточного ДРР: сколько ещё можно добавить, не уходя в минус."),
            ["spend_headroom"] = (TableValueKind.Money, "Сколько ещё можно потратить на рекламу, не уходя в минус."),
            ["price_before_spp"] = (TableValueKind.Money, "Средняя цена до скидки маркетплейса."),
            ["price_after_spp"] = (TableValueKind.Money, "Средняя цена, которую видит покупатель."),
            ["spp"] = (TableValueKind.Percent, "Скидка маркетплейса поверх вашей цены."),
            ["buyout"] = (TableValueKind.Percent, "Доля выкупленных заказов товара."),
            ["forecast_margin"] = (TableValueKind.Percent, "Ожидаемая маржинальность товара до вычета рекламы."),
            ["profit_per_order"] = (TableValueKind.Money, "Прибыль единицы товара до вычета рекламы."),
            ["profit"] = (TableValueKind.Money,
                "Оценка прибыли кампании после рекламы. WB: рекламные заказы × доля выкупа товара × прибыль " +
                "с выкупленной единицы. Ozon: сумма рекламных заказов × доля выкупа завершённых заказов × " +
                "доля прибыли до рекламы в выручке. Из результата вычитается расход кампании. Для " +
                "«Оплаты за заказ» Ozon без разбивки по товарам берутся средние значения магазина. Для " +
                "кампании «все товары» используются товары с финансовыми данными. Доля выкупа учитывает все " +
                "заказы товара, включая заказы без рекламы. Если себестоимость не задана, берётся 0 ₽ с отметкой " +
                "в столбце «Данные». При неполных финансовых данных результат помечается как оценка, без них — прочерк."),
            ["net_profit_per_order"] = (TableValueKind.Money, "Чистая прибыль на один рекламный заказ."),
            ["net_margin"] = (TableValueKind.Percent, "Ожидаемая доля прибыли после рекламы. Для WB считается от прогнозной выручки с выкупленных рекламных заказов, для Ozon — от суммы рекламных заказов."),
            ["romi"] = (TableValueKind.Percent, "Прибыль кампании после рекламы ÷ рекламные расходы × 100 %. Прибыль оценивается с учётом доли выкупа. Если рекламных заказов нет, а расход известен, ROMI равен −100 %."),
            ["stock"] = (TableValueKind.Quantity, "Остаток товара на складах."),
            ["stock_cover"] = (TableValueKind.Quantity, "На сколько дней хватит остатка при текущем темпе заказов."),
            ["card_clicks"] = (TableValueKind.Quantity, "Переходы в карточку из всех источников."),
            ["card_cr1"] = (TableValueKind.Percent, "Доля переходов в карточку, после которых товар добавили в корзину."),
            ["card_baskets"] = (TableValueKind.Quantity, "Добавления карточки в корзину из всех источников."),
            ["card_cr2"] = (TableValueKind.Percent, "Доля добавлений в корзину, которые привели к заказу."),
            ["card_orders"] = (TableValueKind.Quantity, "Заказы карточки из всех источников."),
            ["card_revenue"] = (TableValueKind.Money, "Выручка карточки из всех источников."),
            ["card_buyout_units"] = (TableValueKind.Quantity, "Выкуплено единиц товара за период."),
            ["card_buyout_revenue"] = (TableValueKind.Money, "Выкуплено на сумму за период."),
            ["card_buyout_rate"] = (TableValueKind.Percent, "Доля выкупа по карточке."),
        };

    /// <summary>Пояснения для столбцов-сущностей ({{tid:table.label}}). Ключ — отображаемое название столбца.</summary>
    private static readonly Dictionary<string, string> LabelDescriptions = new(StringComparer.Ordinal)
    {
        ["Кампания"] = "Рекламная кампания кабинета. Клик по названию открывает её настройки.",
        ["Товар"] = "Товар, который продвигается кампанией.",
        ["Кластер"] = "Поисковый запрос или группа запросов, по которым были показы.",
        ["Платформа"] = "Площадка показа: сайт, приложение или мобильный сайт.",
        ["Период"] = "День периода; первая строка — итог по всему периоду.",
        ["День недели"] = "День недели, сведённый по всем таким дням периода.",
    };

    /// <summary>
    /// Gets the kind from the tuple on a hit and falls back to Text on a miss. For example, "ctr"
    /// gives Percent, "spend" gives Money, and a key that is not in the map gives Text. A null key
    /// makes Dictionary.TryGetValue throw ArgumentNullException rather than fall back, so callers
    /// must always pass a key. "label" is not in ByKey, so entity columns always format as text.
    /// </summary>
    public static TableValueKind ValueKind(string key) =>
        ByKey.TryGetValue(key, out var metric) ? metric.Kind : TableValueKind.Text;

    /// <summary>
    /// Chooses between the two maps by key. For "label", the display name is the lookup key into
    /// LabelDescriptions, so Description("label", "Товар") returns the product text, while a
    /// display name without an entry returns "". For any other key, displayName is ignored and the
    /// explanation comes from ByKey, for example the CTR explanation for "ctr". An unknown key also
    /// returns "", so callers can treat an empty string as "no hint" whichever branch was taken.
    /// </summary>
    public static string Description(string key, string displayName) =>
        key == "label"
            ? LabelDescriptions.GetValueOrDefault(displayName, "")
            : ByKey.TryGetValue(key, out var metric) ? metric.Explanation : "";
}
