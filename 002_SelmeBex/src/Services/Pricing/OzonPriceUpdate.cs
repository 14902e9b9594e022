/*
 * Immutable record pairing a required catalog product with its new price and an optional old
 * price.
 */
using SelmeBex.Domain.Pricing;

namespace SelmeBex.Services.Pricing;

public sealed record OzonPriceUpdate
{
    public required MarketplacePriceCatalogItem Product { get; init; }

    public decimal Price { get; init; }

    public decimal? OldPrice { get; init; }
}
