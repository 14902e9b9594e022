/*
 * Sets the advertising attribution choice and flags for which advertising metrics are available.
 */
namespace SelmeBex.Domain.Promotion;

public enum AdvertisingAttributionMode
{
    All,
    DirectOnly
}

[Flags]
public enum AdvertisingMetricAvailability
{
    None = 0,
    Spend = 1 << 0,
    Traffic = 1 << 1,
    Baskets = 1 << 2,
    Conversions = 1 << 3,
    Attribution = 1 << 4,
    BasketAttribution = 1 << 5,
    /// <summary>
    /// Combines all six flags, so it equals 63 (1+2+4+8+16+32).
    /// </summary>
    All = Spend | Traffic | Baskets | Conversions | Attribution | BasketAttribution
}
