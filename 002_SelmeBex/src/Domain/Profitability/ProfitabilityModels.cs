/*
 * Holds profitability data: catalog products, each with a numeric id, a photo URL and size
 * variants carrying barcodes, plus tax settings. Each tax system option maps to a calculation
 * mode, and the legacy index is derived from that mode, so the two stay consistent.
 */
namespace SelmeBex.Domain.Profitability;

public sealed record ProfitabilityCatalogProduct
{
    public int NmId { get; init; }

    public string PhotoUrl { get; init; } = "";

    public IReadOnlyList<ProfitabilityCatalogVariant> Variants { get; init; } = [];
}

public sealed record ProfitabilityCatalogVariant
{
    public string Size { get; init; } = "";

    public IReadOnlyList<string> Barcodes { get; init; } = [];
}

public static class TaxSystemOptionExtensions
{
    /// <summary>
    /// The USN and AUSN options for the same regime map to one mode. Any option not listed falls
    /// back to Income instead of throwing.
    /// </summary>
    public static TaxCalculationMode ToCalculationMode(this TaxSystemOption option) =>
        option switch
        {
            TaxSystemOption.UsnIncome or TaxSystemOption.AusnIncome => TaxCalculationMode.Income,
            TaxSystemOption.UsnIncomeMinusExpenses or TaxSystemOption.AusnIncomeMinusExpenses => TaxCalculationMode.IncomeMinusExpenses,
            TaxSystemOption.NoTax => TaxCalculationMode.NoTax,
            TaxSystemOption.PaymentToAccount => TaxCalculationMode.PaymentToAccount,
            _ => TaxCalculationMode.Income
        };

    /// <summary>
    /// For example, AusnIncomeMinusExpenses becomes IncomeMinusExpenses and then 1.
    /// </summary>
    public static int ToLegacyModeIndex(this TaxSystemOption option) =>
        option.ToCalculationMode() switch
        {
            TaxCalculationMode.Income => 0,
            TaxCalculationMode.IncomeMinusExpenses => 1,
            TaxCalculationMode.NoTax => 2,
            TaxCalculationMode.PaymentToAccount => 3,
            _ => 0
        };
}

public sealed record ProfitabilitySettings
{
    public TaxCalculationMode TaxMode { get; init; } = TaxCalculationMode.Income;

    /// <summary>
    /// Rates are fractions, so 0.06m means 6 percent.
    /// </summary>
    public decimal TaxRate { get; init; } = 0.06m;

    public decimal VatRate { get; init; } = 0.20m;

    /// <summary>
    /// Defaults to zero when not set.
    /// </summary>
    public decimal MinimumTaxRate { get; init; }
}
