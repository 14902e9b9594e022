/*
 * Names promotion budget sources with explicit numbers; the value 2 is unused.
 */
namespace SelmeBex.Domain.Promotion;

public enum PromotionBudgetSource
{
    Account = 0,
    Netting = 1,
    Bonus = 3
}
