/*
 * Holds marketplace catalog card data for one product, including its photos and sizes, used when
 * filling supply spreadsheets.
 */
using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyProductCard
{
    public int NmId { get; init; }
    public string VendorCode { get; init; } = "";
    public string Title { get; init; } = "";
    public string Brand { get; init; } = "";

    public string Subject { get; init; } = "";

    public string Color { get; init; } = "";

    public string Tnved { get; init; } = "";

    public string PhotoUrl { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array, so callers need no null check.
    /// </summary>
    public IReadOnlyList<string> PhotoUrls { get; init; } = Array.Empty<string>();

    public IReadOnlyList<SupplyProductSize> Sizes { get; init; } = Array.Empty<SupplyProductSize>();

    /// <summary>
    /// Nullable, so it can hold three states; null is distinct from false.
    /// </summary>
    public bool? NeedsMarking { get; init; }
}
