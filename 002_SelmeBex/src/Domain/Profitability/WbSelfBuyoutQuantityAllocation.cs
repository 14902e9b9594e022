/*
 * Holds one vendor code's net units, units share and amount for a given year and month.
 */
namespace SelmeBex.Domain.Profitability;

public sealed record WbSelfBuyoutQuantityAllocation(int Year, int Month, string VendorCode, decimal NetUnits, decimal UnitsShare, decimal Amount);
