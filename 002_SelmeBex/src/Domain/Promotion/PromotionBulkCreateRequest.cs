/*
 * Describes a bulk creation of promotion campaigns for a set of NmIds. It carries the name
 * template, bid and payment type, placement flags, starting budget and its source, and whether to
 * start the campaigns after creation.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record PromotionBulkCreateRequest
{
    public string NameTemplate { get; init; } = "Кампания {nm}";

    public IReadOnlyCollection<long> NmIds { get; init; } = [];

    public string BidType { get; init; } = "manual";

    public string PaymentType { get; init; } = "cpm";

    public bool Search { get; init; } = true;

    public bool Recommendations { get; init; }

    public decimal StartBudgetRubles { get; init; }

    public PromotionBudgetSource BudgetSource { get; init; }

    public bool StartAfterCreation { get; init; }
}
