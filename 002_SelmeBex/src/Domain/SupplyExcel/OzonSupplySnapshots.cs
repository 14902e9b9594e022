/*
 * Holds a stored snapshot of supply-calculator inputs: Ozon stocks, postings with an optional date
 * window, seller returns and seller-warehouse stocks. Each source has its own error text.
 * System.Text.Json serializes these records, and the posting window bounds are left out when null.
 * A snapshot counts as current only when its stored Version is at least CurrentVersion, so a
 * default instance, with Version 0, is never current.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// Snapshot калькулятора поставок: Ozon stocks, активные postings, возвраты
/// и остатки на складах продавца.
/// </summary>
public sealed record OzonSupplySnapshot
{
    public const int CurrentVersion = 7;

    public IReadOnlyList<OzonSupplyStock> Stocks { get; init; } =
        Array.Empty<OzonSupplyStock>();
    public IReadOnlyList<OzonSupplyPosting> Postings { get; init; } =
        Array.Empty<OzonSupplyPosting>();
    /// <summary>
    /// When no posting window is set, neither bound is written to JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? PostingsFrom { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? PostingsTo { get; init; }
    public IReadOnlyList<OzonSupplyReturn> SellerReturns { get; init; } =
        Array.Empty<OzonSupplyReturn>();
    /// <summary>
    /// This flag is set separately from the list, so an empty SellerReturns does not by itself say
    /// whether returns were loaded.
    /// </summary>
    public bool HasSellerReturns { get; init; }
    public string SellerReturnsError { get; init; } = "";
    public IReadOnlyList<string> RequestedSkus { get; init; } =
        Array.Empty<string>();
    public IReadOnlyList<OzonSupplySellerStock> SellerStocks { get; init; } =
        Array.Empty<OzonSupplySellerStock>();
    public string SellerStocksError { get; init; } = "";
    /// <summary>
    /// Error text made only of whitespace counts as no error.
    /// </summary>
    public bool HasSellerStocksError => !string.IsNullOrWhiteSpace(SellerStocksError);
    public bool IncludesFbs { get; init; }
    public int Version { get; init; }
    public bool IsCurrentVersion => Version >= CurrentVersion;
}

public sealed record OzonSupplyReturn
{
    public string Id { get; init; } = "";
    public string Sku { get; init; } = "";
    public int Quantity { get; init; }
    public string Scheme { get; init; } = "";
    public string Status { get; init; } = "";
}

public sealed record OzonSupplySellerStock
{
    /// <summary>SKU-идентификатор Ozon, которым отчёт stocks/by_warehouse связывает склад и товар.</summary>
    public string Sku { get; init; } = "";
    public string OfferId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    public int FreeStock { get; init; }
    public int Reserved { get; init; }
}
