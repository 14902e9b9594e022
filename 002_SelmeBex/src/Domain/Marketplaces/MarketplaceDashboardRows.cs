namespace SelmeBex.Domain.Marketplaces;

/// <summary>
/// Cost categories shown in a metric breakdown; each breakdown item pairs one category with a
/// display name, an amount and an operation count.
/// </summary>
public enum MarketplaceMetricBreakdownKind
{
    Storage,
    DeliveryRefusal,
    Logistics,
    Acceptance,
    Deductions,
    Penalties,
    Commission,
    Acquiring,
    Advertising
}

public sealed record MarketplaceMetricBreakdownItem
{
    public MarketplaceMetricBreakdownKind Kind { get; init; }

    public string Name { get; init; } = "";

    public decimal Amount { get; init; }

    public int Operations { get; init; }
}
