/*
 * Turns seller warehouse stock rows into supply stock records by matching each stock's ChrtId to a
 * product size. Rows with zero or negative amounts, and rows with no matching size, are dropped. A
 * warehouse name gets an " · FBS" suffix unless it already contains "FBS", and the external id
 * carries the "FBS:" prefix.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.SupplyExcel;

public static class WbSellerStockRecords
{
    public const string ExternalIdPrefix = "FBS:";

    public static IReadOnlyList<SupplyStockRecord> Build(
        IReadOnlyCollection<WbSellerWarehouseStock> stocks,
        IReadOnlyCollection<SupplyProductCard> products)
    {
        // Sizes with a ChrtId of 0 or less are ignored; when several sizes share a ChrtId, the
        // first in product order wins.
        var sizesByChrtId = products
            .SelectMany(product => product.Sizes.Select(size => (product, size)))
            .Where(value => value.size.ChrtId > 0)
            .GroupBy(value => value.size.ChrtId)
            .ToDictionary(group => group.Key, group => group.First());
        return [.. stocks
            .Where(stock => stock.Amount > 0 && sizesByChrtId.ContainsKey(stock.ChrtId))
            .Select(stock =>
            {
                var (product, size) = sizesByChrtId[stock.ChrtId];
                var warehouseName = stock.WarehouseName.Contains("FBS", StringComparison.OrdinalIgnoreCase)
                    ? stock.WarehouseName
                    : stock.WarehouseName + " · FBS";
                return new SupplyStockRecord
                {
                    NmId = product.NmId,
                    ChrtId = stock.ChrtId,
                    WarehouseId = stock.WarehouseId is > 0 and <= int.MaxValue ? (int)stock.WarehouseId : 0,
                    WarehouseExternalId = ExternalIdPrefix + stock.WarehouseId,
                    WarehouseName = warehouseName,
                    VendorCode = product.VendorCode,
                    Title = product.Title,
                    Brand = product.Brand,
                    TechSize = size.TechSize,
                    Barcode = size.Barcodes.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                    Quantity = stock.Amount
                };
            })];
    }
}
