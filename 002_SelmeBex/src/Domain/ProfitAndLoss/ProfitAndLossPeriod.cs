/*
 * Holds one period's marketplace dashboard metrics plus Ozon advertising, WB compensation amounts,
 * and flags marking Ozon cost or tax errors.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.ProfitAndLoss;

public sealed record ProfitAndLossPeriod
{
    public required MarketplaceDashboardMetrics Metrics { get; init; }
    public decimal OzonAdvertising { get; init; }
    public decimal WbDefectCompensation { get; init; }
    public decimal WbDamageCompensation { get; init; }
    public bool HasOzonCostError { get; init; }
    public bool HasOzonTaxError { get; init; }
}
