/*
 * Immutable records for campaign spending and performance. Each expense entry is tied to an
 * advert, and the statistics record holds one advert's totals together with breakdowns by product,
 * day, platform and position.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record PromotionExpense
{
    public long AdvertId { get; init; }
    public decimal Amount { get; init; }
    /// <summary>
    /// Nullable, so an expense can carry no date at all.
    /// </summary>
    public DateOnly? Date { get; init; }
    public string PaymentType { get; init; } = "";
}

public sealed record PromotionCampaignStatistics
{
    public long AdvertId { get; init; }
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
    /// <summary>
    /// Each breakdown defaults to an empty array, so a record built without it yields an empty
    /// sequence instead of null.
    /// </summary>
    public IReadOnlyCollection<PromotionProductStatistics> Products { get; init; } = Array.Empty<PromotionProductStatistics>();
    public IReadOnlyCollection<PromotionDailyProductStatistics> DailyProducts { get; init; } = Array.Empty<PromotionDailyProductStatistics>();
    public IReadOnlyCollection<PromotionDailyStatistics> Days { get; init; } = Array.Empty<PromotionDailyStatistics>();
    public IReadOnlyCollection<PromotionPlatformStatistics> Platforms { get; init; } = Array.Empty<PromotionPlatformStatistics>();
    public IReadOnlyCollection<PromotionDailyPlatformStatistics> DailyPlatforms { get; init; } = Array.Empty<PromotionDailyPlatformStatistics>();
    public IReadOnlyCollection<PromotionPositionStatistics> Positions { get; init; } = Array.Empty<PromotionPositionStatistics>();
}
