/*
 * Holds one product size as an immutable display row. Texts are trimmed and non-positive prices
 * become null. The discount, label and price strings are recomputed from those values on each
 * read. Prices are formatted through PriceMonitoringTargetRow.Money, and the two lock flags are
 * the inverses of the edit flags.
 */
using System.Globalization;

namespace SelmeBex.ViewModels;

/// <summary>
/// Компактный UI-срез размера товара: человекочитаемые поля, цены и видимое состояние.
/// </summary>
public sealed class PriceMonitoringSizeRow(
    long sizeId,
    string name,
    string secondaryName,
    string identityText,
    decimal? basePrice,
    decimal? currentPrice,
    bool canEditPrice,
    bool isTracked = false,
    bool canEditDiscount = false)
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    public long SizeId { get; } = sizeId;
    public string Name { get; } = name.Trim();
    public string SecondaryName { get; } = secondaryName.Trim();
    public string IdentityText { get; } = identityText.Trim();
    public bool IsTracked { get; } = isTracked;
    /// <summary>
    /// Zero, negative or missing prices are stored as null, so the price texts show a dash and
    /// DiscountPercent stays null.
    /// </summary>
    public decimal? BasePrice { get; } = basePrice is > 0 ? basePrice : null;
    public decimal? CurrentPrice { get; } = currentPrice is > 0 ? currentPrice : null;
    public bool CanEditPrice { get; } = canEditPrice;
    public bool IsPriceLocked => !CanEditPrice;
    public bool CanEditDiscount { get; } = canEditDiscount;
    public bool IsDiscountLocked => !CanEditDiscount;
    public string Label => Name.Length > 0 ? Name : "Без размера";

    public string DetailsText
    {
        get
        {
            var parts = new List<string>(2);
            // The secondary name takes priority over the identity text. When both are empty and
            // the size is not tracked, the result is an empty string.
            var market = SecondaryName.Length > 0 ? $"Рос. размер {SecondaryName}" : IdentityText;
            if (market.Length > 0) parts.Add(market);
            if (IsTracked) parts.Add("отслеживается");
            return string.Join(" · ", parts);
        }
    }

    public string BasePriceText => PriceMonitoringTargetRow.Money(BasePrice);
    public string CurrentPriceText => PriceMonitoringTargetRow.Money(CurrentPrice);

    /// <summary>
    /// Скидка размера в целых процентах; ноль — нормальная скидка, без обеих цен — null.
    /// </summary>
    public decimal? DiscountPercent =>
        BasePrice is { } basePrice && CurrentPrice is { } currentPrice
            ? Math.Round(
                Math.Max(0m, (1m - currentPrice / basePrice) * 100m),
                0,
                MidpointRounding.AwayFromZero)
            : null;

    /// <summary>
    /// Example: base 1000 and current 745 give (1 − 0.745) × 100 = 25.5, which rounds away from
    /// zero to 26 and shows as "26 %". A current price above the base clamps to 0.
    /// </summary>
    public string DiscountPercentText =>
        DiscountPercent is { } percent
            ? percent.ToString("0", RussianCulture) + " %"
            : "—";

    public string DiscountLockedHint =>
        "Wildberries задаёт скидку продавца сразу на всю карточку. Скидка меняется карандашом в строке товара.";

    public string PriceLockedHint =>
        "Для категории этого товара WB не разрешает отдельные цены по размерам. Цена меняется сразу для всей карточки карандашом в строке товара.";

    /// <summary>
    /// Picks the plural form from the last two digits: 11–14 always take "размеров", so 21 gives
    /// "размер", 23 gives "размера" and 112 gives "размеров". Negative counts fall through to
    /// "размеров".
    /// </summary>
    public static string SizeWord(int count) =>
        count % 100 is >= 11 and <= 14 ? "размеров" :
        count % 10 is 1 ? "размер" :
        count % 10 is >= 2 and <= 4 ? "размера" :
        "размеров";
}
