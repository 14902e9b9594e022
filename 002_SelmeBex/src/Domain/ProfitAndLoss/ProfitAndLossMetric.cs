/*
 * Enumerates profit-and-loss line items, each row's trend direction and the unit a value is shown
 * in. Metrics count up implicitly from Sales at zero, apart from one explicit anchor.
 */
namespace SelmeBex.Domain.ProfitAndLoss;

public enum ProfitAndLossMetric
{
    Sales,
    Returns,
    Revenue,
    AverageCheck,
    MarketplaceDiscount,
    MarketplaceDiscountRate,
    BuyoutRate,
    MarketplaceDeductions,
    Commission,
    FactCommission,
    NominalCommission,
    MarketplaceReward,
    Acquiring,
    Logistics,
    Storage,
    Acceptance,
    OtherDeductions,
    Penalties,
    WbPromotion,
    Transit,
    SupplyChange,
    Jam,
    Utilization,
    ReviewWriteoff,
    OtherWbDeductions,
    CompensationWithPoints,
    CompensationWithoutPoints,
    LoyaltyParticipation,
    PaymentSchedule,
    Payout,
    CostOfGoods,
    CostRate,
    GrossProfit,
    ProfitWithoutOperatingExpenses,
    MarginWithoutOperatingExpenses,
    Advertising,
    /// <summary>
    /// Advertising is 35, so the explicit 37 leaves 36 unused, and the members after it continue
    /// from here (OperatingExpenses is 38). Members added or removed above this line renumber only
    /// those above it.
    /// </summary>
    OtherExternalExpenses = 37,
    OperatingExpenses,
    ProfitBeforeTax,
    TaxBase,
    Vat,
    Usn,
    Tax,
    NetProfit,
    Margin,
    Roi,
    AverageProfitPerUnit,
    AverageLogisticsPerUnit,
    BuyerCashback,
    CashbackRate,
    MarketplaceDeductionsRate,
    CommissionRate,
    AcquiringRate,
    LogisticsRate,
    StorageRate,
    OtherDeductionsRate,
    AcceptanceRate,
    DefectCompensation,
    DamageCompensation,
    AccruedCashback,
    LoyaltyCommission,
    LoyaltyProgramRate,
    TaxRate,
    ExternalExpensesRate,
    RewardCorrections,
    AveragePriceAfterMarketplaceDiscount,
    UnreconciledDeductions
}

/// <summary>
/// Neutral is the zero default, so an unset trend reads as neutral.
/// </summary>
public enum ProfitAndLossTrend
{
    Neutral,
    Improved,
    Worsened
}

public enum ProfitAndLossUnit
{
    Rubles,
    Percent,
    Pieces
}
