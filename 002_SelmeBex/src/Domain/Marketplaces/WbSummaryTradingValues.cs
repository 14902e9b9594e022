/*
 * Immutable record holding WB summary order, buyout, return and cancellation counts and amounts,
 * plus status flags.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record WbSummaryTradingValues(
    int Orders,
    decimal OrderAmount,
    bool HasOrders,
    int Buyouts,
    decimal BuyoutAmount,
    int Returns,
    decimal ReturnAmount,
    int Cancellations,
    bool HasOperationalSales,
    bool PendingFinance,
    bool UsesFinancialOrders);
