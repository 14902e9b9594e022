/*
 * Immutable record of one product's ad results within a campaign, optionally for one date; order
 * and revenue totals are recomputed on every read from direct and associated parts.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdProductStatistics
{
    public string CampaignId { get; init; } = "";

    public string Sku { get; init; } = "";

    public string Name { get; init; } = "";

    public DateOnly? Date { get; init; }

    /// <summary>
    /// These three flags default to true, so a record built without them reports all three as
    /// present.
    /// </summary>
    public bool HasTraffic { get; init; } = true;

    public bool HasBaskets { get; init; } = true;

    public bool HasOrderAttribution { get; init; } = true;

    public decimal ProductPrice { get; init; }

    public int Impressions { get; init; }

    public int Clicks { get; init; }

    public int Baskets { get; init; }

    public int DirectOrders { get; init; }

    public int AssociatedOrders { get; init; }

    public decimal DirectRevenue { get; init; }

    public decimal AssociatedRevenue { get; init; }

    public decimal Spend { get; init; }

    public decimal OrderedAmount { get; init; }

    /// <summary>
    /// Example: 3 direct plus 2 associated orders gives 5.
    /// </summary>
    public int Orders => DirectOrders + AssociatedOrders;

    public decimal Revenue => DirectRevenue + AssociatedRevenue;
}
