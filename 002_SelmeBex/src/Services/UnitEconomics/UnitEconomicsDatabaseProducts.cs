using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.MarketplaceReferences;

namespace SelmeBex.Services.UnitEconomics;

/// <summary>Product metrics and catalog of one store read from the local SQLite snapshots.</summary>
public sealed record UnitEconomicsDatabaseProducts
{
    public IReadOnlyList<MarketplaceProductMetric> Metrics { get; init; } = [];
    public IReadOnlyList<MarketplaceReferenceCatalogProduct> Catalog { get; init; } = [];
    public DateTimeOffset? UpdatedAt { get; init; }
    public string Message { get; init; } = "";
}
