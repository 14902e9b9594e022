namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Входы калькулятора юнит-экономики Ozon.
/// </summary>
public sealed partial record OzonUnitEconomicsInput
{
    /// <summary>
    /// Defaults to 25 when not set, while the other amounts default to zero.
    /// </summary>
    public decimal FbsProcessingFee { get; init; } = 25m;
    /// <summary>
    /// Defaults to 0.02 when not set, the only rate in this record that starts nonzero.
    /// </summary>
    public decimal AcquiringRate { get; init; } = 0.02m;
}
