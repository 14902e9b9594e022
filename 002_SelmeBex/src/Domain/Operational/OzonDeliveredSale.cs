/*
 * Holds one delivered Ozon sale line, whose SKU and name OzonProducts uses as an extra product id
 * and name source.
 */
namespace SelmeBex.Domain.Operational;

public sealed record OzonDeliveredSale
{
    public string PostingNumber { get; init; } = "";
    public string Sku { get; init; } = "";
    public string Name { get; init; } = "";
    public DateOnly DeliveredOn { get; init; }
    public int Quantity { get; init; }
    public decimal? Amount { get; init; }
}
