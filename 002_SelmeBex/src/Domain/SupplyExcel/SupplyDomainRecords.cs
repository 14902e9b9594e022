/*
 * Declares three immutable records, one for product sizes, one for sales and one for orders; unset
 * strings default to empty and Barcodes to an empty list, and sales and orders share the Srid,
 * NmId, VendorCode, TechSize, Barcode and WarehouseName fields.
 */
namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// As a record, equality is by value, but Barcodes compares by list reference, so equal barcode
/// contents in separate lists still differ.
/// </summary>
public sealed record SupplyProductSize
{
    public int ChrtId { get; init; }

    public string TechSize { get; init; } = "";

    public string WbSize { get; init; } = "";

    /// <summary>
    /// Defaults to an empty collection, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> Barcodes { get; init; } = [];
}

public sealed record SupplySaleRecord
{
    public string SaleId { get; init; } = "";

    public string Srid { get; init; } = "";

    public DateTimeOffset OccurredAt { get; init; }

    public int NmId { get; init; }

    public string VendorCode { get; init; } = "";

    public string TechSize { get; init; } = "";

    public string Barcode { get; init; } = "";

    public string WarehouseName { get; init; } = "";

    public decimal PriceWithDiscount { get; init; }
}

public sealed record SupplyOrderRecord
{
    public string Srid { get; init; } = "";

    public DateTimeOffset OrderedAt { get; init; }

    public int NmId { get; init; }

    public string VendorCode { get; init; } = "";

    public string TechSize { get; init; } = "";

    public string Barcode { get; init; } = "";

    public string WarehouseName { get; init; } = "";

    public string CountryName { get; init; } = "";

    public string FederalDistrictName { get; init; } = "";

    public string RegionName { get; init; } = "";

    public bool IsCancelled { get; init; }

    public decimal PriceWithDiscount { get; init; }

    /// <summary>
    /// Nullable, so a missing value stays distinct from zero percent.
    /// </summary>
    public decimal? SppPercent { get; init; }
}
