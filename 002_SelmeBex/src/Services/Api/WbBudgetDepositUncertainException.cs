/*
 * Signals that a budget deposit's outcome is unknown and warns that money may already be charged.
 */
namespace SelmeBex.Services.Api
{
    public sealed class WbBudgetDepositUncertainException : Exception
    {
        public WbBudgetDepositUncertainException()
            : base("Не удалось подтвердить результат пополнения. Деньги могли быть списаны. Проверьте историю пополнений в Wildberries перед повторной оплатой.")
        {
        }
    }
}
