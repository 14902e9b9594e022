/*
 * Immutable per-product template row; the five identifying strings must be supplied at
 * construction.
 */
using System.Collections.Generic;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Services.SupplyExcel;

public sealed record SupplyProductSettingsTemplateItem
{
	public required string MarketplaceProductId { get; init; }

	public required string VendorCode { get; init; }

	public required string ProductName { get; init; }

	public required string Size { get; init; }

	public required string Barcode { get; init; }

	/// <summary>
	/// Initializers that omit this get SupplyCustomValues.Empty.
	/// </summary>
	public IReadOnlyDictionary<string, string> CustomValues { get; init; } = SupplyCustomValues.Empty;
}
