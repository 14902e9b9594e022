/*
 * Holds records for a campaign budget and a deposit request and result. It also rounds a requested
 * deposit down to a 50-ruble step, with a 1000-ruble minimum and an upper cap.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record PromotionCampaignBudget
{
    public decimal TotalRubles { get; init; }

    public string Currency { get; init; } = "RUB";
}

public sealed record PromotionBudgetDepositRequest
{
    public int AmountRubles { get; init; }

    public PromotionBudgetSource Source { get; init; }

    public int CashbackRubles { get; init; }

    public int CashbackPercent { get; init; }
}

public sealed record PromotionBudgetDepositResult
{
    public decimal TotalRubles { get; init; }
}

public static class PromotionBudgetRefillPolicy
{
    public const int MinimumDepositRubles = 1000;
    public const int DepositStepRubles = 50;

    public static int NormalizeDepositAmount(decimal amountRubles)
    {
        // The cap is a multiple of 50 below int.MaxValue, so the final int cast cannot overflow.
        const int wildberriesIntegerDepositLimit = 2_147_483_600;
        // 999.99 returns 0, meaning no deposit; 1234.56 floors to 24 steps of 50, giving 1200.
        if (amountRubles < MinimumDepositRubles)
            return 0;

        return (int)Math.Min(
            wildberriesIntegerDepositLimit,
            Math.Floor(amountRubles / DepositStepRubles) * DepositStepRubles);
    }
}
