/*
 * Immutable records hold Ozon stock rows and transit postings with their product lines. Posting
 * status flags are worked out from Status by case-insensitive substring checks, not by a fixed
 * mapping.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.SupplyExcel;

/// <summary>Одна строка из Ozon Analytics → Остатки → Аналитика остатков.</summary>
public sealed record OzonSupplyStock
{
    public string Sku { get; init; } = "";
    public string OfferId { get; init; } = ""; // ← seller article
    public string ProductName { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    /// <summary>
    /// Stock counts for one SKU at one warehouse; no range is enforced.
    /// </summary>
    public int FreeToSell { get; init; }
    public int Promised { get; init; }
    public int CustomerReturns { get; init; }
}

public sealed record OzonSupplyPosting
{
    public string PostingNumber { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// The flags below match substrings, so "cancelled" counts as cancelled, and a status holding
    /// both "cancel" and "delivered" is both. An empty status counts as still in transit.
    /// </summary>
    public string Status { get; init; } = "";
    public string ClusterTo { get; init; } = "";
    public bool IsFbs { get; init; }
    /// <summary>
    /// Starts as an empty array, so callers can iterate without a null check unless null is set
    /// explicitly.
    /// </summary>
    public IReadOnlyList<OzonSupplyPostingProduct> Products { get; init; } =
        Array.Empty<OzonSupplyPostingProduct>();

    /// <summary>Транзит-заказ считается отменённым/ошибочным.</summary>
    public bool IsCancelled =>
        Status.Contains("cancel", StringComparison.OrdinalIgnoreCase) ||
        Status.Contains("not_accepted", StringComparison.OrdinalIgnoreCase);

    /// <summary>Доставлено в кластер назначения (физически приняло).</summary>
    public bool IsDelivered =>
        Status.Contains("delivered", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ещё в пути (не доставлен, не отменён).</summary>
    public bool IsInWayToClient => !IsDelivered && !IsCancelled;
}

public sealed record OzonSupplyPostingProduct
{
    public string Sku { get; init; } = "";
    public string OfferId { get; init; } = "";
    public string Name { get; init; } = "";
    public int Quantity { get; init; }

    /// <summary>
    /// A null price is left out when serialising, while 0 is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? SellerUnitPrice { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CustomerUnitPrice { get; init; }
}
