/*
 * Records carrying the input for creating an Ozon ad campaign from a set of SKUs with a weekly
 * ruble budget, plus a per-product row holding bid, target and top-position values.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record CreateOzonCampaignRequest
{
    public string Title { get; init; } = "";
    public IReadOnlyCollection<string> Skus { get; init; } = [];
    public decimal WeeklyBudgetRubles { get; init; }
    public string Placement { get; init; } = "PLACEMENT_SEARCH_AND_CATEGORY";
    public string ProductAutopilotStrategy { get; init; } = "MAX_CLICKS";
    /// <summary>
    /// Defaults to true, so a request that omits this flag asks for activation after creation.
    /// </summary>
    public bool ActivateAfterCreation { get; init; } = true;
}

public sealed record OzonCampaignProduct
{
    public string Sku { get; init; } = "";
    public string Title { get; init; } = "";
    public decimal BidRubles { get; init; }
    public decimal TargetCir { get; init; }
    public string TopPosition { get; init; } = "";
}
