/*
 * Decides which Ozon campaign control can be edited, a weekly spend cap or an order percent, from
 * the marketplace, payment type and object type. It also formats the balance cell and its tooltip,
 * and validates what the operator typed. Input checks share ParseWhole, which strips spaces,
 * non-breaking and narrow spaces, "%" and "₽" before parsing plain digits. Every rejection throws
 * InvalidOperationException carrying a user-facing Russian message.
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

/// <summary>Ozon controls allowed for a campaign, based only on API-reported fields.</summary>
public static class OzonCampaignBudgetPolicy
{
    /// <summary>Campaigns for all products accept only 5/7/9%, never a rubles amount.</summary>
    public static IReadOnlyList<int> AllSkuPromoPercents { get; } = [5, 7, 9];

    /// <summary>
    /// The CPC test is delegated to OzonAdvertisingReportPolicy.IsCpc on an object carrying only
    /// the payment and object types.
    /// </summary>
    public static bool CanEditWeeklyBudget(string? marketplace, string? paymentType, string? advObjectType) =>
        marketplace == "Ozon" && OzonAdvertisingReportPolicy.IsCpc(new()
        {
            PaymentType = paymentType,
            AdvObjectType = advObjectType
        });

    /// <summary>
    /// "CPO" is matched ignoring case, but the object types must match exactly.
    /// </summary>
    public static bool CanEditPercent(string? marketplace, string? paymentType, string? advObjectType) =>
        marketplace == "Ozon" &&
        (string.Equals(paymentType, "CPO", StringComparison.OrdinalIgnoreCase) ||
         advObjectType is "SEARCH_PROMO" or "ALL_SKU_PROMO");

    /// <summary>
    /// Spend is rounded half away from zero, so 12.5 shows as "13"; when no spend is loaded, a dash
    /// is shown.
    /// </summary>
    public static string BalanceText(bool hasSpend, decimal spend) =>
        hasSpend ? decimal.Round(spend, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.CurrentCulture) : "—";

    /// <summary>
    /// Percent campaigns show their bid, or a "choose %" prompt when the bid is not positive; other
    /// campaigns show the rounded spend.
    /// </summary>
    public static string BalanceCellText(bool percentCampaign, decimal bidPercent, bool hasSpend, decimal spend) =>
        !percentCampaign ? BalanceText(hasSpend, spend) : bidPercent <= 0 ? "Выбрать %" : Percent(bidPercent);

    public static string BalanceToolTip(bool canEditBudget, bool canEditPercent, bool hasSpend, decimal spend,
        decimal weeklyBudget, decimal bidPercent = 0)
    {
        var spendText = hasSpend ? $"Потрачено за выбранный период: {BalanceText(true, spend)}." :
            "Расход за выбранный период ещё не загружен.";
        // The budget text takes precedence, so when both flags are true the percent text is never
        // shown.
        if (canEditBudget)
        {
            var limit = weeklyBudget > 0 ? $"Недельный лимит затрат: {Money(weeklyBudget)}." :
                "Недельный лимит затрат ещё не загружен.";
            return $"{spendText} {limit} Кнопка меняет лимит. Деньги в кампанию не переводятся.";
        }
        if (canEditPercent)
        {
            var percent = bidPercent > 0 ? $"Ставка оплаты за заказ: {Percent(bidPercent)}." :
                "Ставка оплаты за заказ ещё не загружена.";
            return $"{percent} {spendText} Кнопка меняет процент.";
        }
        return spendText;
    }

    /// <summary>Validates an operator-entered weekly cap in the same whole rubles shown by Ozon.</summary>
    public static int RequireWeeklyBudgetRubles(string? text) =>
        RequireWhole(text, 1, 10_000_000, "Введите недельный лимит целым числом от 1 до 10 000 000 ₽.");

    /// <summary>
    /// Only the values in AllSkuPromoPercents pass, so "7" or "7 %" is accepted and "8" throws.
    /// </summary>
    public static int RequireAllSkuPercent(string? text)
    {
        var percent = ParseWhole(text, "Введите процент от продаж целым числом.");
        if (!AllSkuPromoPercents.Contains(percent))
            throw new InvalidOperationException("Для всех товаров можно выбрать только 5, 7 или 9 %.");
        return percent;
    }

    public static int RequireSearchPercent(string? text, int minimum)
    {
        // A minimum below 1 means no valid limit is known yet, so input is rejected before it is
        // parsed.
        if (minimum < 1)
            throw new InvalidOperationException("Допустимый процент ещё не получен.");
        var percent = ParseWhole(text, "Введите процент от продаж целым числом.");
        if (percent < minimum)
            throw new InvalidOperationException($"Процент не может быть ниже {minimum} %.");
        return percent;
    }

    /// <summary>Smallest order-percent value that Ozon presents for all selected search campaigns.</summary>
    public static int? SharedMinimum(IReadOnlyList<decimal> bids)
    {
        // A single missing or non-positive bid means there is no shared minimum. Otherwise the
        // largest bid is rounded up, so bids 3.2 and 4.5 give 5.
        if (bids.Count == 0 || bids.Any(static bid => bid <= 0)) return null;
        var minimum = (int)decimal.Ceiling(bids.Max());
        return minimum >= 1 ? minimum : null;
    }

    private static int RequireWhole(string? text, int minimum, int maximum, string error)
    {
        var value = ParseWhole(text, error);
        if (value < minimum || value > maximum)
            throw new InvalidOperationException(error);
        return value;
    }

    private static int ParseWhole(string? text, string error)
    {
        var value = (text ?? "").Replace(" ", "", StringComparison.Ordinal)
            .Replace("\u00a0", "", StringComparison.Ordinal)
            .Replace("\u202f", "", StringComparison.Ordinal)
            .Replace("%", "", StringComparison.Ordinal)
            .Replace("₽", "", StringComparison.Ordinal)
            .Trim();
        // NumberStyles.None accepts digits only, so signs, decimals and values beyond int range
        // fail both attempts and throw.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) &&
            !int.TryParse(value, NumberStyles.None, CultureInfo.CurrentCulture, out parsed))
            throw new InvalidOperationException(error);
        return parsed;
    }

    private static string Percent(decimal value)
    {
        // Whole values drop decimals, so 7 gives "7 %" and 7.5 gives "7.5 %" with the current
        // culture's separator.
        var whole = decimal.Truncate(value);
        return (value == whole ? whole.ToString("N0", CultureInfo.CurrentCulture) :
            value.ToString("0.##", CultureInfo.CurrentCulture)) + " %";
    }

    /// <summary>
    /// Whole rubles print with no decimals and fractional amounts with two, both using the
    /// culture's grouping.
    /// </summary>
    private static string Money(decimal value) =>
        (value == decimal.Truncate(value) ? value.ToString("N0", CultureInfo.CurrentCulture) :
            value.ToString("N2", CultureInfo.CurrentCulture)) + " ₽";
}
