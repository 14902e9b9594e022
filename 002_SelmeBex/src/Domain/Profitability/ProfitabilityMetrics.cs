/*
 * Plain data records that carry a profitability report: per-item result rows, one totals record,
 * optional weekly and monthly trend rows, data-quality issues, revenue-structure rows,
 * external-expense allocation rows, and counts and amounts that describe the input. Nothing here
 * computes values; whatever builds the report fills these through object initializers.
 */
namespace SelmeBex.Domain.Profitability;

/// <summary>
/// Every amount is an init-only decimal, so a field left out of the initializer stays zero. Being a
/// record, two totals compare equal when all their values match.
/// </summary>
public sealed record ProfitabilityTotals
{
    public decimal SoldUnits { get; init; }
    public decimal ReturnedUnits { get; init; }
    public decimal Revenue { get; init; }
    public decimal AverageCheck { get; init; }
    public decimal BuyoutRate { get; init; }
    public decimal SppAmount { get; init; }
    public decimal SppRate { get; init; }
    public decimal PaymentToAccount { get; init; }
    public decimal Commission { get; init; }
    public decimal Acquiring { get; init; }
    public decimal Logistics { get; init; }
    public decimal Storage { get; init; }
    public decimal Deductions { get; init; }
    public decimal Penalties { get; init; }
    public decimal Acceptance { get; init; }
    public decimal Cashback { get; init; }
    public decimal WbDeductions { get; init; }
    public decimal CostOfGoods { get; init; }
    public decimal ExternalExpenses { get; init; }
    public decimal SelfBuyoutExpenses { get; init; }
    public decimal AdvertisingExpenses { get; init; }
    public decimal AdvertisingBonusExpenses { get; init; }
    public decimal Vat { get; init; }
    public decimal Usn { get; init; }
    public decimal Tax { get; init; }
    public decimal ExternalCosts { get; init; }
    public decimal Profit { get; init; }
    public decimal Margin { get; init; }
    public decimal Roi { get; init; }
    public decimal NetUnits { get; init; }
}

public sealed record ProfitabilityReport
{
    /// <summary>
    /// Both required members must be set in the initializer, or the code does not compile.
    /// </summary>
    public required IReadOnlyList<ProfitabilityResultRow> Items { get; init; }
    public required ProfitabilityTotals Totals { get; init; }
    /// <summary>
    /// The optional lists default to empty arrays, so readers can enumerate them without a null
    /// check, unless a caller explicitly assigns null.
    /// </summary>
    public IReadOnlyList<ProfitabilityTrendRow> WeeklyTrend { get; init; } = Array.Empty<ProfitabilityTrendRow>();
    public IReadOnlyList<ProfitabilityTrendRow> MonthlyTrend { get; init; } = Array.Empty<ProfitabilityTrendRow>();
    public IReadOnlyList<DataQualityIssue> QualityIssues { get; init; } = Array.Empty<DataQualityIssue>();
    public IReadOnlyList<RevenueStructureRow> RevenueStructure { get; init; } = Array.Empty<RevenueStructureRow>();
    /// <summary>
    /// These integer counts default to zero when they are not set.
    /// </summary>
    public int SourceRows { get; init; }
    public int MissingCostRows { get; init; }
    public decimal UnallocatedStorage { get; init; }
    public decimal UnallocatedExternalExpenses { get; init; }
    public IReadOnlyList<ExternalExpenseAllocationBasisRow> ExternalExpenseAllocationBasis { get; init; } = Array.Empty<ExternalExpenseAllocationBasisRow>();
}
