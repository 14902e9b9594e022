/*
 * Init-only records carrying product prices, daily sales funnel counts, per-size stock, and daily
 * receipt and storage figures; only the stock size's display name holds logic.
 */
using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.Operational;

public sealed record ProductPriceInfo
{
    public int NmId { get; init; }

    public string VendorCode { get; init; } = "";

    public decimal Price { get; init; }

    public decimal DiscountedPrice { get; init; }

    public decimal ClubDiscountedPrice { get; init; }

    public decimal DiscountPercent { get; init; }

    public decimal ClubDiscountPercent { get; init; }

    /// <summary>
    /// Defaults to "RUB", whereas SalesFunnelProductHistory.CurrencyCode defaults to an empty
    /// string.
    /// </summary>
    public string CurrencyCode { get; init; } = "RUB";

    public bool EditableSizePrice { get; init; }

    public long SizeId { get; init; }
}

public sealed record SalesFunnelProductHistory
{
    public int NmId { get; init; }

    public string Title { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string BrandName { get; init; } = "";

    public string CurrencyCode { get; init; } = "";

    /// <summary>
    /// Empty by default, so a history built without days can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<SalesFunnelDay> Days { get; init; } = System.Array.Empty<SalesFunnelDay>();
}

public sealed record SalesFunnelDay
{
    public DateOnly Date { get; init; }

    /// <summary>
    /// True by default, so a day reads as lacking funnel data only when an initializer sets it
    /// false.
    /// </summary>
    public bool HasFunnel { get; init; } = true;

    public int OpenCount { get; init; }

    public int CartCount { get; init; }

    public int OrderCount { get; init; }

    public decimal OrderSum { get; init; }

    public int BuyoutCount { get; init; }

    public decimal BuyoutSum { get; init; }

    public int AddToWishlistCount { get; init; }
}

public sealed record OperationalSizeStock
{
    public string TechSize { get; init; } = "";

    public int Quantity { get; init; }

    /// <summary>
    /// Null, empty, whitespace or "0" sizes show a fixed label; for example "0" and " " both give
    /// the label, while "M" stays "M".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(TechSize) || TechSize == "0"
        ? "Без размера"
        : TechSize;
}

public sealed record OperationalReceiptDay
{
    public DateOnly Date { get; init; }

    public int Quantity { get; init; }
}

public sealed record OperationalStorageDay
{
    public DateOnly Date { get; init; }

    public decimal Amount { get; init; }
}
