/*
 * Chooses the colour signal for a cell on the product analytics page from its column key, value
 * kind and value. The static Evaluate holds the rules. The shared Instance exposes them through
 * ITableValueSignalPolicy by an explicit implementation. Margin, ROI and buyout rate are compared
 * as fractions, so 0.1 means 10 %.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.Domain.Insights;

/// <summary>Единая точность и пороги цветовых сигналов страницы «Аналитика товаров».</summary>
public sealed class ProductAnalyticsValueSignalPolicy : ITableValueSignalPolicy
{
    /// <summary>
    /// The switch compares strings exactly and with case, so column keys must match these constants
    /// character for character.
    /// </summary>
    public const string ProfitKey = "excel_product_profit";
    public const string ProfitPerUnitKey = "excel_product_profit_per_unit";
    public const string PayoutKey = "excel_product_payout";
    public const string MarginKey = "excel_product_margin";
    public const string RoiKey = "excel_product_roi";
    public const string BuyoutRateKey = "excel_product_buyout_rate";

    // 10 % в десятичной записи: тонкий запас прибыли считается слабым, а не положительным.
    private const decimal ThinMarginShare = 0.1m;

    // Доля выкупа менее 30 % считается слабой.
    private const decimal WeakBuyoutShare = 0.30m;
    public static ProductAnalyticsValueSignalPolicy Instance { get; } = new();

    public static TableValueSignal Evaluate(string key, TableValueKind valueKind, decimal value)
    {
        switch (key)
        {
            // Profit, profit per unit and payout are coloured by sign alone: positive above zero,
            // negative below, neutral at zero.
            case ProfitKey:
            case ProfitPerUnitKey:
            case PayoutKey:
                return value > 0m ? TableValueSignal.Positive
                    : value < 0m ? TableValueSignal.Negative : TableValueSignal.Neutral;
            case MarginKey:
            case RoiKey:
                if (value < 0m) return TableValueSignal.Negative;
                if (value == 0m) return TableValueSignal.Neutral;
                // For example, 0.05 gives Warning, 0.1 gives Positive and −0.02 gives Negative.
                return value < ThinMarginShare ? TableValueSignal.Warning : TableValueSignal.Positive;
            case BuyoutRateKey:
                // Only a rate strictly between 0 and 0.30 raises a warning, for example 0.25. A
                // rate of 0 or of 0.30 and above stays neutral, and this column is never positive
                // or negative.
                return value > 0m && value < WeakBuyoutShare
                    ? TableValueSignal.Warning : TableValueSignal.Neutral;
            default:
                // Every other column turns negative only for a money value below zero. Counts and
                // percentages stay neutral.
                return valueKind == TableValueKind.Money && value < 0m
                    ? TableValueSignal.Negative : TableValueSignal.Neutral;
        }
    }

    TableValueSignal ITableValueSignalPolicy.Evaluate(string columnKey, TableValueKind valueKind, decimal value)
        => Evaluate(columnKey, valueKind, value);
}
