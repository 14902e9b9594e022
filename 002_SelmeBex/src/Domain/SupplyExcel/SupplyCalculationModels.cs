/*
 * Options for supply calculation: where demand and buyout data come from, and how bulk quantity
 * changes apply.
 */
namespace SelmeBex.Domain.SupplyExcel;

public enum SupplyDemandSource
{
    Orders,
    RealizationReports
}

public enum SupplyBuyoutSource
{
    None,
    Size,
    /// <summary>
    /// Explicitly set to 3, so the value 2 is not used by this enum.
    /// </summary>
    FinanceSize = 3
}

public enum SupplyBulkQuantityMode
{
    Amount,
    Percent
}

public enum SupplyBulkQuantityOperation
{
    Increase,
    Decrease
}
