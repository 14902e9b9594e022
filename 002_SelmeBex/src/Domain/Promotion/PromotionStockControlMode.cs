/*
 * Chooses how stock is checked for a promotion: total, any size, or selected sizes.
 */
namespace SelmeBex.Domain.Promotion;

public enum PromotionStockControlMode
{
    Total,
    AnySize,
    SelectedSizes
}
