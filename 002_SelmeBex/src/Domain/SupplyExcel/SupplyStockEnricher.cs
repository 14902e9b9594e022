/*
 * Fills blank descriptive fields of stock rows from product cards and returns a new array in the
 * input order. Two lookups are built once, by card NmId and by size ChrtId, and then each row is
 * copied with its empty text fields taken from the matched card or size, while non-blank values
 * are left as they are.
 */
namespace SelmeBex.Domain.SupplyExcel;

public static class SupplyStockEnricher
{
    public static IReadOnlyList<SupplyStockRecord> Enrich(
        IReadOnlyCollection<SupplyStockRecord> stocks,
        IReadOnlyCollection<SupplyProductCard> products)
    {
        // If cards share an NmId, the first one in input order wins.
        var productsByNmId = products
            .GroupBy(product => product.NmId)
            .ToDictionary(group => group.Key, group => group.First());
        // Sizes with a ChrtId of zero or less are skipped, so a row with ChrtId 0 never matches a
        // size; on duplicate ChrtIds the first one wins.
        var sizesByChrtId = products
            .SelectMany(product => product.Sizes.Select(size => new { Product = product, Size = size }))
            .Where(value => value.Size.ChrtId > 0)
            .GroupBy(value => value.Size.ChrtId)
            .ToDictionary(group => group.Key, group => group.First());

        return stocks
            .Select(stock =>
            {
                productsByNmId.TryGetValue(stock.NmId, out var product);
                sizesByChrtId.TryGetValue(stock.ChrtId, out var sizeWithProduct);
                // If no card matches the NmId, the card that owns the matched size is used
                // instead.
                if (product is null)
                    product = sizeWithProduct?.Product;
                var size = sizeWithProduct?.Size;
                
                return stock with
                {
                    VendorCode = Prefer(stock.VendorCode, product?.VendorCode),
                    Title = Prefer(stock.Title, product?.Title),
                    Brand = Prefer(stock.Brand, product?.Brand),
                    TechSize = Prefer(stock.TechSize, size?.TechSize),
                    Barcode = Prefer(stock.Barcode, size?.Barcodes.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)))
                };
            })
            .ToArray();
    }

    private static string Prefer(string current, string? fallback)
    {
        // For example, a current value of "  " with fallback " ABC " gives "ABC", and a null
        // fallback gives "". A non-blank current value is returned untrimmed.
        return string.IsNullOrWhiteSpace(current) ? fallback?.Trim() ?? "" : current;
    }
}
