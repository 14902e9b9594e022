/*
 * Looks up a cabinet price by store and product; null means none is available.
 */
namespace SelmeBex.Services.Pricing;

public interface ICabinetPriceSource
{
    decimal? GetCabinetPrice(string storeId, long productId);
}
