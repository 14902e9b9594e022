/*
 * Holds the purchase horizon, lead time and safety-stock percent for supply calculation. Normalize
 * returns a new copy whose values are rounded and range-checked.
 */
namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyCalculationSettings
{
    public const double DefaultPurchaseDays = 30;
    public const double DefaultLeadTimeDays = 14;
    public const double DefaultSafetyStockPercent = 20;

    public double PurchaseDays { get; init; } = DefaultPurchaseDays;
    public double LeadTimeDays { get; init; } = DefaultLeadTimeDays;
    public double SafetyStockPercent { get; init; } = DefaultSafetyStockPercent;

    public SupplyCalculationSettings Normalize() => new()
    {
        PurchaseDays = NormalizePurchaseDays(PurchaseDays),
        LeadTimeDays = NormalizeLeadTimeDays(LeadTimeDays),
        SafetyStockPercent = NormalizeSafetyStockPercent(SafetyStockPercent)
    };

    /// <summary>
    /// Rounds to whole days and keeps the result within 1..365. NaN falls back to 30 days.
    /// </summary>
    public static double NormalizePurchaseDays(double value) =>
        double.IsNaN(value) ? DefaultPurchaseDays : Math.Clamp(Math.Round(value), 1, 365);

    /// <summary>
    /// Lead time has no upper bound, and negative values become 0.
    /// </summary>
    public static double NormalizeLeadTimeDays(double value) =>
        double.IsNaN(value) ? DefaultLeadTimeDays : Math.Max(Math.Round(value), 0);

    /// <summary>
    /// NaN gives 0 here, not the default of 20 percent.
    /// </summary>
    public static double NormalizeSafetyStockPercent(double value) =>
        double.IsNaN(value) ? 0 : Math.Clamp(Math.Round(value), 0, 100);
}
