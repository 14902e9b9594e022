/*
 * Holds the shared rules for a store's tax-system fields. It converts between stored strings, list
 * indexes and TaxSystemOption, supplies default rates, and bounds percentages. ToSettings turns
 * the chosen option and percentage rates into fractional ProfitabilitySettings for the profit
 * calculation, with VAT and minimum-tax rules that depend on the option.
 */
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Marketplaces;

/// <summary>Единые нормы полей налоговой системы для экранов и мастера магазина.</summary>
public static class StoreTaxationPolicy
{
    public const double DefaultVatRatePercent = 20;
    public const double DefaultRatePercent = 6;

    /// <summary>
    /// Title and the index conversions use the enum's integer value as a position in this list, so
    /// reordering either the list or the enum changes which title is shown.
    /// </summary>
    public static IReadOnlyList<string> SystemTitles { get; } = [
        "УСН-доходы", "УСН Д-Р", "АУСН-доходы", "АУСН Д-Р", "Не считать налог", "Считать от РС"
    ];

    /// <summary>Ставка по умолчанию для выбранной налоговой системы.</summary>
    public static double SuggestRatePercent(TaxSystemOption option) => option switch
    {
        TaxSystemOption.UsnIncome => DefaultRatePercent,
        TaxSystemOption.UsnIncomeMinusExpenses => 15,
        TaxSystemOption.AusnIncome => 8,
        TaxSystemOption.AusnIncomeMinusExpenses => DefaultVatRatePercent,
        TaxSystemOption.NoTax => 0,
        _ => DefaultRatePercent
    };

    /// <summary>
    /// Enum.TryParse also accepts numeric strings such as "42". IsDefined rejects such undefined
    /// values so they fall back instead.
    /// </summary>
    public static TaxSystemOption Normalize(string? taxSystem, TaxSystemOption fallback = TaxSystemOption.UsnIncome) =>
        Enum.TryParse(taxSystem, ignoreCase: true, out TaxSystemOption parsed) && Enum.IsDefined(parsed)
            ? parsed
            : fallback;

    /// <summary>
    /// An out-of-range index from a list control maps to UsnIncome, the same default that Normalize
    /// uses.
    /// </summary>
    public static TaxSystemOption FromIndex(int index) => Enum.IsDefined(typeof(TaxSystemOption), index)
        ? (TaxSystemOption)index
        : TaxSystemOption.UsnIncome;

    public static int ToIndex(TaxSystemOption option) => (int)option;

    /// <summary>
    /// Null and NaN give the default rate. Other values, including infinities, are clamped to the
    /// 0–100 range.
    /// </summary>
    public static double NormalizeRatePercent(double? ratePercent) => ratePercent is double rate && !double.IsNaN(rate)
        ? Math.Clamp(rate, 0, 100)
        : DefaultRatePercent;

    public static double NormalizeVatRatePercent(double? ratePercent) => ratePercent is double rate && !double.IsNaN(rate)
        ? Math.Clamp(rate, 0, 100)
        : DefaultVatRatePercent;

    /// <summary>
    /// Clamping keeps an undefined enum value from throwing and shows the first or last title
    /// instead.
    /// </summary>
    public static string Title(TaxSystemOption option) => SystemTitles[Math.Clamp((int)option, 0, SystemTitles.Count - 1)];

    /// <summary>
    /// Percentages are converted to fractions, so a tax rate of 6 becomes 0.06m. Both AUSN options
    /// force the VAT rate to 0 whatever value is passed. The minimum tax rate is 1% for
    /// UsnIncomeMinusExpenses, 3% for AusnIncomeMinusExpenses, and 0 for the other options.
    /// </summary>
    public static ProfitabilitySettings ToSettings(TaxSystemOption option, double taxRatePercent, double vatRatePercent) =>
        new()
        {
            TaxMode = option.ToCalculationMode(),
            TaxRate = Convert.ToDecimal(NormalizeRatePercent(taxRatePercent)) / 100m,
            VatRate = option is TaxSystemOption.AusnIncome or TaxSystemOption.AusnIncomeMinusExpenses
                ? 0m
                : Convert.ToDecimal(NormalizeVatRatePercent(vatRatePercent)) / 100m,
            MinimumTaxRate = option switch
            {
                TaxSystemOption.UsnIncomeMinusExpenses => 0.01m,
                TaxSystemOption.AusnIncomeMinusExpenses => 0.03m,
                _ => 0m
            }
        };
}
