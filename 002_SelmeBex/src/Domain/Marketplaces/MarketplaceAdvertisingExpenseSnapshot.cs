using SelmeBex.Domain.Operational;

namespace SelmeBex.Domain.Marketplaces;

/// <summary>
/// Advertising expense for one campaign, product and day.
/// </summary>
public sealed record MarketplaceAdvertisingExpenseSnapshot
{
    public required DateOnly Date { init; get; }
    public required long CampaignId { init; get; }
    public string ProductId { init; get; } = "";
    public decimal Amount { init; get; }
    public decimal BonusAmount { init; get; }
    /// <summary>
    /// Bonus spend counts toward the total, so 120 paid plus 30 bonus gives 150.
    /// </summary>
    public decimal TotalAmount => Amount + BonusAmount;
}
