/*
 * Immutable records hold promotion data: subjects with product counts, products linked to a
 * subject by SubjectId, a request to create a campaign, and a campaign carrying per-product bids
 * keyed by NmId.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record PromotionSubject
{
    public int Id { get; init; }

    public string Name { get; init; } = "";

    public int AvailableProducts { get; init; }

    /// <summary>
    /// N0 groups thousands by the current culture and shows no decimals, so Name "Shoes" with 12345
    /// gives "Shoes · 12,345" under en-US.
    /// </summary>
    public string DisplayName => $"{Name} · {AvailableProducts:N0}";
}

public sealed record PromotionProduct
{
    public long NmId { get; init; }

    public string Title { get; init; } = "";

    public int SubjectId { get; init; }
}

public sealed record CreatePromotionCampaignRequest
{
    public string Name { get; init; } = "";

    public IReadOnlyCollection<long> NmIds { get; init; } = [];

    /// <summary>
    /// With the defaults below, a request that sets only Name and NmIds asks for manual bidding,
    /// cpm payment and the search placement alone.
    /// </summary>
    public string BidType { get; init; } = "manual";

    public string PaymentType { get; init; } = "cpm";

    public IReadOnlyCollection<string> PlacementTypes { get; init; } = ["search"];
}

public sealed record PromotionCampaign
{
    /// <summary>
    /// Null leaves the placement state unknown, as distinct from an explicit false.
    /// </summary>
    public bool? SearchPlacementEnabled { get; init; }

    public bool? RecommendationsPlacementEnabled { get; init; }

    public long Id { get; init; }

    public string Name { get; init; } = "";

    public string BidType { get; init; } = "";

    public string PaymentType { get; init; } = "";

    public int Status { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public IReadOnlyCollection<long> NmIds { get; init; } = [];

    public IReadOnlyCollection<PromotionCampaignProductBid> ProductBids { get; init; } = [];
}

public sealed record PromotionCampaignProductBid
{
    public long NmId { get; init; }

    /// <summary>
    /// Bids are whole kopecks, so 150 rubles is stored as 15000.
    /// </summary>
    public int SearchBidKopecks { get; init; }

    public int RecommendationsBidKopecks { get; init; }
}
