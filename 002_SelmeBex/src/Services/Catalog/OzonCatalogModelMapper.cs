/*
 * Converts Ozon catalog items into grouped marketplace products with prices, and converts stored
 * products back into Ozon models. MapModels groups items by model, prices each model and each
 * variant through a lookup the caller supplies, then sorts the result. ToModels reverses the
 * mapping for Ozon products only.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;

namespace SelmeBex.Services.Catalog;

public static class OzonCatalogModelMapper
{
    public static IReadOnlyList<MarketplaceCatalogProduct> MapModels(
        StoreProfile store,
        IReadOnlyList<OzonProductCatalogItem> catalog,
        Func<IEnumerable<string>, MarketplacePriceSnapshot> resolvePrice) => OzonProductModelGrouping.Build(catalog)
        .Select(model =>
        {
            // resolvePrice runs once per model and once per variant, each time over the
            // identifiers of that level.
            var prices = resolvePrice(model.Identifiers);
            return new MarketplaceCatalogProduct
            {
                StoreId = store.Id,
                Marketplace = MarketplaceKind.Ozon,
                ProductId = model.ModelKey,
                PlatformProductId = model.Variants[0].PlatformProductId,
                VendorCode = model.OfferId,
                Name = model.Name,
                ImageUrl = model.PrimaryImage,
                Brand = model.Brand,
                Category = model.Category,
                Tnved = model.Tnved,
                CurrentPrice = prices.CurrentPrice,
                BasePrice = prices.BasePrice,
                DescriptionCategoryId = model.DescriptionCategoryId,
                TypeId = model.TypeId,
                Variants = model.Variants.Select(variant =>
                {
                    var variantPrices = resolvePrice(variant.Identifiers);
                    return new MarketplaceCatalogVariant
                    {
                        Id = variant.Skus.FirstOrDefault() ?? variant.PlatformProductId,
                        Name = variant.SizeLabel,
                        SecondaryName = variant.SecondarySizeLabel,
                        VendorCode = variant.OfferId,
                        Barcodes = variant.Identifiers.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                        CurrentPrice = variantPrices.CurrentPrice,
                        BasePrice = variantPrices.BasePrice
                    };
                }).ToArray()
            };
        })
        .OrderBy(product => product.Name, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(product => product.ProductId, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static IReadOnlyList<OzonProductModel> ToModels(IEnumerable<MarketplaceCatalogProduct> products) => products
        .Where(product => product.Marketplace == MarketplaceKind.Ozon)
        .Select(product => new OzonProductModel
        {
            StoreId = product.StoreId,
            ModelKey = product.ProductId,
            Name = product.Name,
            OfferId = product.VendorCode,
            PrimaryImage = product.ImageUrl,
            Brand = product.Brand,
            Category = product.Category,
            Tnved = product.Tnved,
            DescriptionCategoryId = product.DescriptionCategoryId,
            TypeId = product.TypeId,
            Variants = product.Variants.Select(variant => new OzonProductModelVariant
            {
                PlatformProductId = product.PlatformProductId,
                OfferId = string.IsNullOrWhiteSpace(variant.VendorCode) ? product.VendorCode : variant.VendorCode,
                SizeLabel = variant.Name,
                SecondarySizeLabel = variant.SecondaryName,
                Skus = variant.Barcodes.Count > 0 ? variant.Barcodes : [variant.Id]
            }).ToArray()
        })
        .Where(model => model.Variants.Count > 0)
        .ToArray();
}

/// <summary>
/// The price pair that the resolver returns for one set of identifiers.
/// </summary>
public sealed record MarketplacePriceSnapshot
{
    public decimal CurrentPrice { get; init; }
    public decimal BasePrice { get; init; }
}
