/*
 * Immutable record of one dated Ozon paid-storage charge for a SKU and service.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record OzonPaidStorageRecord
{
    public DateOnly Date { get; init; }

    public string Sku { get; init; } = "";

    public string ServiceName { get; init; } = "";

    public decimal Amount { get; init; }
}
