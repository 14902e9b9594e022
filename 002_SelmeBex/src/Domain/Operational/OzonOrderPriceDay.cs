namespace SelmeBex.Domain.Operational;

/// <summary>
/// Ordered units of a product on one day, with the seller's and the customer's amounts.
/// </summary>
public sealed record OzonOrderPriceDay
{
    public string ProductId { get; init; } = "";
    public DateOnly Date { get; init; }
    public int Units { get; init; }
    /// <summary>
    /// Either amount may be null on its own, independent of Units.
    /// </summary>
    public decimal? SellerAmount { get; init; }
    public decimal? CustomerAmount { get; init; }
}
