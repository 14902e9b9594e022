/*
 * Records one store expense in a given category and marketplace. It counts as advertising when the
 * category contains either stem, in any case.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.ProfitAndLoss;

public sealed record ProfitAndLossStoreExpense(
    string StoreId,
    MarketplaceKind Marketplace,
    string Category,
    decimal Amount)
{
    public bool IsAdvertising =>
        Category.Contains("реклам", StringComparison.OrdinalIgnoreCase)
        || Category.Contains("продвиж", StringComparison.OrdinalIgnoreCase);
}
