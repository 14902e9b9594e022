/*
 * Maps an Ozon accrual, given as a name code and a description, to an expense bucket. Both inputs
 * and all known values are normalised the same way: lowercased, ё replaced by е, and whitespace
 * collapsed. Classify first looks for an exact match in the known-type sets. If that fails, it
 * falls back to substring fragments. The other predicates use the same helpers to flag return
 * flow, utilisation, compensation and points, independently of the bucket.
 */
namespace SelmeBex.Domain.Marketplaces;

/// <summary>Отнесение начислений Ozon к группе расходов по кодам типов и наименованию.</summary>
public static class OzonAccrualClassifier
{
    /// <summary>
    /// Each set holds both English type codes and Russian display titles, so a match works from
    /// either input.
    /// </summary>
    private static readonly HashSet<string> CommissionTypes = Build(
        "SaleCommission", "Вознаграждение за продажу", "Возврат вознаграждения");
    private static readonly HashSet<string> AcquiringTypes = Build(
        "Acquiring", "Эквайринг", "Installment", "Рассрочка", "KazakhstanBuyerInstallment",
        "Рассрочка для покупателей из Казахстана", "Ozon Рассрочка");
    private static readonly HashSet<string> DeliveryLogisticsTypes = Build(
        "Logistic", "Логистика", "Логистика - отмена начисления", "B2CLogistics", "B2C Логистика",
        "Drop-Off", "Обработка отправления Drop-off", "Drop-Off Agent",
        "Обработка отправления Drop-off партнёрами", "B2C Drop-Off",
        "B2C Обработка отправления Drop-off", "B2C Drop-Off Agent",
        "B2C Обработка отправления Drop-off партнёрами", "Pick-Up",
        "Обработка отправления Pick-up", "LastMile", "Последняя миля",
        "Последняя миля - отмена начисления", "LastMileCourier", "Доставка до места выдачи",
        "Доставка до места выдачи - отмена начисления", "DeliveryToHandoverPlaceByOzon",
        "Доставка до места выдачи силами Ozon", "Доставка до места выдачи силами Ozon - отмена начисления",
        "B2CCourierClientReinvoice", "B2C Доставка до места выдачи партнёрами",
        "B2CDeliveryToHandoverPlaceByOzon", "B2C Доставка до места выдачи силами Ozon",
        "LastMilePickUpPoint", "Выдача товара", "Выдача товара - отмена начисления (Сторно возвратов на ПВЗ)",
        "B2CPickUpPointClientReinvoice", "B2C Выдача товара партнёрами",
        "PickUpCourierDelivery", "Доставка курьером Pick-up", "PickUpCourierArrangement",
        "CrossDockPickUpCourierDelivery", "Организация выезда курьера",
        "CourierPickUpByOzon", "Доставка до СЦ силами Ozon", "CourierPickUpReinvoice",
        "Доставка до СЦ партнёрами", "Shipment", "Магистраль");
    /// <summary>
    /// The first four entries repeat ReturnFlowTypes. The other entries (acceptance and return
    /// processing) are return logistics but not return flow.
    /// </summary>
    private static readonly HashSet<string> ReturnLogisticsTypes = Build(
        "ReturnFlowLogistic", "Обратная логистика", "B2CBackwardLogistics",
        "B2C Обратная логистика", "BackwardShipment", "Обратная магистраль",
        "PickUpPointReturnAcceptance", "Обработка возвратов, отмен и невыкупов партнёрами",
        "B2CPickUpPointReturnAcceptance",
        "B2C Обработка возвратов, отмен и невыкупов партнёрами", "ClientReturn",
        "Обработка возвратов", "Обработка возвратов Ozon");
    private static readonly HashSet<string> StorageTypes = Build(
        "Placements", "Размещение товаров на складах Ozon", "Размещение на складе",
        "Начисление за хранение/утилизацию возвратов");
    private static readonly HashSet<string> AdvertisingTypes = Build(
        "InternetSiteAdvertising", "Реклама в сети Интернет на Сайте", "Реклама в сети интернет",
        "Технические услуги и иные услуги",
        "SocialMediaAdvertising", "Реклама в социальных сетях", "Marketing", "Рекламные услуги",
        "Promotion", "Продвижение товара", "Продвижение в поиске",
        "Продвижение с оплатой за заказ", "Оплата за заказ", "ExternalPromotion", "Внешнее продвижение",
        "PayPerClick", "Оплата за клик", "Stencil", "Трафареты", "Вывод в ТОП", "Иные электронные услуги",
        "PremiumCashbackIndividualPoints", "Бонусы продавца", "PremiumMailingCommission",
        "Бонусы продавца - рассылка", "Услуга продвижения Бонусы продавца - рассылка",
        "PointsForReviews", "Баллы за отзывы", "SaleReview", "Приобретение отзывов на платформе",
        "FirstCustomerReview", "Сбор первых отзывов", "ReviewsPin", "Закрепление отзыва",
        "CustomerReviews", "Подписка Управление отзывами", "AcceleratedReviewCollection",
        "Ускоренный сбор отзывов", "PremiumCashbackPromotion", "Услуга продвижения Premium",
        "BrandPromotion", "Подключение продвижения бренда", "BrandCommission", "Продвижение бренда",
        "BrandShelf", "Брендовая полка", "StarsMembership", "Звёздные товары",
        "LabelOriginal", "Бейдж Оригинал", "LabelBrandVerified", "Бейдж «Бренд проверен»",
        "PushCampaign", "Рассылка пуш-уведомлений");
    /// <summary>
    /// A narrower set than ReturnLogisticsTypes, used only by IsReturnFlow.
    /// </summary>
    private static readonly HashSet<string> ReturnFlowTypes = Build(
        "ReturnFlowLogistic", "Обратная логистика", "B2CBackwardLogistics", "B2C Обратная логистика");

    /// <summary>
    /// The name is checked against every set before the description. The first hit wins, so a name
    /// hit beats a description hit, and set order decides overlaps.
    /// </summary>
    public static OzonAccrualBucket Classify(string? name, string? description)
    {
        foreach (var value in Values(name, description))
        {
            if (CommissionTypes.Contains(value)) return OzonAccrualBucket.Commission;
            if (AcquiringTypes.Contains(value)) return OzonAccrualBucket.Acquiring;
            if (DeliveryLogisticsTypes.Contains(value)) return OzonAccrualBucket.DeliveryLogistics;
            if (ReturnLogisticsTypes.Contains(value)) return OzonAccrualBucket.ReturnLogistics;
            if (StorageTypes.Contains(value)) return OzonAccrualBucket.Storage;
            if (AdvertisingTypes.Contains(value)) return OzonAccrualBucket.Advertising;
        }

        // No exact match, including when both inputs are blank, which then end as Other.
        return Fallback(name, description);
    }

    public static bool IsReturnFlow(string? name, string? description)
    {
        // For example, "ClientReturn" is classified as ReturnLogistics but is not a return flow.
        return Values(name, description).Any(ReturnFlowTypes.Contains);
    }

    public static bool IsUtilization(string? name, string? description)
    {
        // Substring checks, so "Утилизация" and "Начисление за хранение/утилизацию возвратов" both
        // match.
        return Contains(name, description, "утилиз", "utiliz", "disposal");
    }

    public static bool IsCompensation(string? name, string? description)
    {
        return Contains(name, description, "компенсац", "compensation", "возмещение");
    }

    public static bool IsPointsCompensation(string? name, string? description)
    {
        return Contains(name, description, "балл", "бонус", "point", "bonus");
    }

    public static string DisplayName(string? name, string? description)
    {
        // The description is preferred because it is the human-readable title. The name is used
        // only when the description is blank, and an empty string is returned when both are null.
        return string.IsNullOrWhiteSpace(description) ? name?.Trim() ?? "" : description.Trim();
    }

    /// <summary>
    /// Order matters. "обратн" is tested before "логист", so "Обратная логистика …" goes to
    /// ReturnLogistics. Text containing both "комисс" and "достав" becomes Commission.
    /// </summary>
    private static OzonAccrualBucket Fallback(string? name, string? description)
    {
        if (Contains(name, description, "комисс", "commission")) return OzonAccrualBucket.Commission;
        if (Contains(name, description, "эквайр", "acquir")) return OzonAccrualBucket.Acquiring;
        if (Contains(name, description, "обратн", "backward")) return OzonAccrualBucket.ReturnLogistics;
        if (Contains(name, description, "логист", "достав", "logistic", "deliver")) return OzonAccrualBucket.DeliveryLogistics;
        if (Contains(name, description, "хранен", "storage")) return OzonAccrualBucket.Storage;
        if (Contains(name, description, "реклам", "продвиж", "advert", "promotion")) return OzonAccrualBucket.Advertising;
        return OzonAccrualBucket.Other;
    }

    /// <summary>
    /// Fragments go through the same normalisation, so "Компенсац" and "компенсац" behave alike,
    /// and matching is then ordinal.
    /// </summary>
    private static bool Contains(string? name, string? description, params string[] fragments)
    {
        return Values(name, description)
            .Any(value => fragments.Any(fragment => value.Contains(Normalize(fragment), StringComparison.Ordinal)));
    }

    /// <summary>
    /// Yields at most two values. Blank inputs are skipped, and a description equal to the name
    /// after normalisation is not yielded twice.
    /// </summary>
    private static IEnumerable<string> Values(string? name, string? description)
    {
        var first = Normalize(name);
        if (first.Length > 0) yield return first;
        var second = Normalize(description);
        if (second.Length > 0 && second != first) yield return second;
    }

    private static HashSet<string> Build(params string[] values)
    {
        return values.Select(Normalize).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Example: "  Звёздные   Товары " becomes "звездные товары". Splitting with a null separator
    /// breaks on any whitespace, and the empty entries are dropped.
    /// </summary>
    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? ""
            : string.Join(' ', value.ToLowerInvariant().Replace('ё', 'е')
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}

/// <summary>
/// Other is the default value and the result when no set or fragment matches.
/// </summary>
public enum OzonAccrualBucket
{
    Other,
    Commission,
    Acquiring,
    DeliveryLogistics,
    ReturnLogistics,
    Storage,
    Advertising
}
