/*
 * Immutable record holding supply ids, int quantities keyed by (Sku, DropOffId) pairs and goods
 * keyed by Sku, plus an accepted-id set that defaults to empty.
 */
namespace SelmeBex.Services.Supplies;

using SelmeBex.Domain.Supplies;
using System.Collections.Generic;

public sealed record OzonSupplyAcceptanceIndex(
    IReadOnlySet<long> SupplyIds,
    IReadOnlyDictionary<(long Sku, long DropOffId), int> Quantities,
    IReadOnlyDictionary<long, AcceptedSupplyGood> GoodBySku)
{
    public IReadOnlySet<long> AcceptedSupplyIds { get; init; } = new HashSet<long>();

    /// <summary>
    /// One shared instance whose collections are all empty, AcceptedSupplyIds included through its
    /// default.
    /// </summary>
    public static OzonSupplyAcceptanceIndex Empty { get; } = new(
        new HashSet<long>(),
        new Dictionary<(long, long), int>(),
        new Dictionary<long, AcceptedSupplyGood>());
}
