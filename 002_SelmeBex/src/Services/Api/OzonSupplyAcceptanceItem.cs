/*
 * Immutable record describing one supply item by SKU, offer id, barcode, name, quantity and liters
 * of volume; every property must be set at creation.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelmeBex.Services.Api;

public sealed record OzonSupplyAcceptanceItem
{
    /// <summary>
    /// Kept as a string, so leading zeros and non-digit characters are preserved.
    /// </summary>
    public required string Sku { get; init; }
    public required string OfferId { get; init; }
    public required string Barcode { get; init; }
    public required string Name { get; init; }
    public required int Quantity { get; init; }
    public required double VolumeInLiters { get; init; }
}
