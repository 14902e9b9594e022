/*
 * Turns Wildberries supply cards and Ozon catalog items into MarketplaceCatalogProduct entries for
 * a store, and attaches prices to them. For Wildberries, price rows are grouped by product and by
 * size: product prices are averages of the positive rows, and each size becomes a variant with its
 * own price. For Ozon, each SKU key becomes a separate product, priced by looking the key up in a
 * map of prices keyed by identifier. ResolveOzonPrice and Identifiers work with that same kind of
 * identifier-keyed price data. The priced mappers keep the first entry for each ProductId, and all
 * mappers sort by name and then by id.
 */
using System.Globalization;
using SelmeBex.Domain.Catalog;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Pricing;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Services.Catalog;

internal static class MarketplaceCatalogMapper
{
    /// <summary>
    /// Only cards that SelectActiveWildberriesCards returns, given the price list, are mapped. If
    /// two cards share an NmId, the first one in selection order is kept.
    /// </summary>
    internal static IReadOnlyList<MarketplaceCatalogProduct> MapWildberries(
        StoreProfile store,
        IReadOnlyCollection<SupplyProductCard> products,
        IReadOnlyCollection<ProductPriceInfo> prices)
    {
        // Price rows without a positive NmId are dropped, and the rest are grouped per product.
        // Every row is kept so that the product-level prices can be averaged across sizes.
        Dictionary<int, ProductPriceInfo[]> pricesByProduct = prices
            .Where(static price => price.NmId > 0)
            .GroupBy(static price => price.NmId)
            .ToDictionary(static group => group.Key, static group => group.ToArray());

        return MarketplaceCatalogSelectionPolicy.SelectActiveWildberriesCards(products, prices)
            .Select(product =>
            {
                // A card with no price rows gets an empty array, so both prices come out as 0 and
                // EditableSizePrice comes out false.
                ProductPriceInfo[] productPrices = pricesByProduct.GetValueOrDefault(product.NmId, []);
                return new MarketplaceCatalogProduct
                {
                    StoreId = store.Id,
                    Marketplace = MarketplaceKind.Wildberries,
                    ProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                    PlatformProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                    VendorCode = product.VendorCode,
                    Name = product.Title,
                    ImageUrl = product.PhotoUrl,
                    Brand = product.Brand,
                    Category = product.Subject,
                    NeedsMarking = product.NeedsMarking,
                    Tnved = product.Tnved,
                    CurrentPrice = PositiveAverage(productPrices.Select(static price => price.DiscountedPrice)),
                    BasePrice = PositiveAverage(productPrices.Select(static price => price.Price)),
                    EditableSizePrice = productPrices.Any(static price => price.EditableSizePrice),
                    Variants = WildberriesVariants(product.Sizes, productPrices)
                };
            })
            .GroupBy(static product => product.ProductId, StringComparer.Ordinal)
            .Select(static group => group.First())
            .OrderBy(static product => product.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(static product => product.ProductId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Builds one variant per size, in input order. Each size is matched to a price row whose
    /// SizeId equals its ChrtId; if several rows share a SizeId, the first one wins. A size with no
    /// matching row is priced at 0.
    /// </summary>
    internal static IReadOnlyList<MarketplaceCatalogVariant> WildberriesVariants(
        IReadOnlyList<SupplyProductSize> sizes,
        IReadOnlyCollection<ProductPriceInfo> prices)
    {
        Dictionary<long, ProductPriceInfo> priceBySize = prices
            .Where(static price => price.SizeId > 0)
            .GroupBy(static price => price.SizeId)
            .ToDictionary(static group => group.Key, static group => group.First());
        return sizes.Select(size =>
        {
            // Sizes whose ChrtId has no price row get null here, which the null-coalescing
            // defaults below turn into 0.
            ProductPriceInfo? price = priceBySize.GetValueOrDefault(size.ChrtId);
            // Name uses TechSize and falls back to WbSize, trimmed, or is empty if both are blank.
            // Barcodes drops blanks and case-insensitive duplicates, keeping the first spelling.
            return new MarketplaceCatalogVariant
            {
                Id = size.ChrtId.ToString(CultureInfo.InvariantCulture),
                Name = FirstNotEmpty(size.TechSize, size.WbSize),
                SecondaryName = MarketplaceSizeLabel.Secondary(size.TechSize, size.WbSize),
                Barcodes = size.Barcodes
                    .Where(static value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                CurrentPrice = price?.DiscountedPrice ?? 0m,
                BasePrice = price?.Price ?? 0m
            };
        }).ToArray();
    }

    /// <summary>
    /// Maps the cards chosen by SelectPresentableWildberriesCards and leaves every price field
    /// unset. Unlike MapWildberries, it does not group by ProductId, so two cards with the same
    /// NmId both appear in the result.
    /// </summary>
    internal static IReadOnlyList<MarketplaceCatalogProduct> MapWildberriesForAnalytics(
        StoreProfile store,
        IReadOnlyCollection<SupplyProductCard> products) =>
        MarketplaceCatalogSelectionPolicy.SelectPresentableWildberriesCards(products)
            .Select(product => new MarketplaceCatalogProduct
            {
                StoreId = store.Id,
                Marketplace = MarketplaceKind.Wildberries,
                ProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                PlatformProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                VendorCode = product.VendorCode,
                Name = product.Title,
                ImageUrl = product.PhotoUrl,
                Brand = product.Brand,
                Category = product.Subject,
                NeedsMarking = product.NeedsMarking,
                Tnved = product.Tnved,
                Variants = product.Sizes.Select(size => new MarketplaceCatalogVariant
                {
                    Id = size.ChrtId.ToString(CultureInfo.InvariantCulture),
                    Name = FirstNotEmpty(size.TechSize, size.WbSize),
                    SecondaryName = MarketplaceSizeLabel.Secondary(size.TechSize, size.WbSize),
                    Barcodes = size.Barcodes
                        .Where(static value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                }).ToArray()
            })
            .OrderBy(static product => product.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(static product => product.ProductId, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Every distinct non-blank SKU of an item becomes its own product with a single variant whose
    /// Id and barcode are the SKU. An item with no SKUs falls back to OfferId or PlatformProductId.
    /// If those are blank too, the fallback is an empty string, the Length filter removes it, and
    /// the item yields nothing.
    /// </summary>
    internal static IReadOnlyList<MarketplaceCatalogProduct> OzonVariants(
        StoreProfile store,
        IReadOnlyList<OzonProductCatalogItem> catalog,
        IReadOnlyDictionary<string, MarketplacePriceCatalogItem> priceByIdentifier)
    {
        List<MarketplaceCatalogProduct> items = [];
        foreach (OzonProductCatalogItem item in catalog)
        {
            // Каждый SKU Ozon — отдельный товар со своим ключом цены.
            IEnumerable<string> keys = item.Skus
                .Where(static v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .DefaultIfEmpty(FirstNotEmpty(item.OfferId, item.PlatformProductId))
                .Where(static v => v.Length > 0);
            foreach (string key in keys)
            {
                // The boolean result is ignored; a missing key leaves priceItem null, and the
                // prices below then become 0.
                priceByIdentifier.TryGetValue(key, out MarketplacePriceCatalogItem? priceItem);
                items.Add(new MarketplaceCatalogProduct
                {
                    StoreId = store.Id,
                    Marketplace = MarketplaceKind.Ozon,
                    ProductId = key,
                    PlatformProductId = item.PlatformProductId,
                    VendorCode = item.OfferId,
                    Name = item.Name,
                    ImageUrl = item.PrimaryImage,
                    Brand = OzonCatalogFacets.ResolveBrand(item.Attributes),
                    Category = item.Category,
                    CurrentPrice = priceItem?.CurrentPrice ?? 0m,
                    BasePrice = priceItem?.BasePrice ?? 0m,
                    DescriptionCategoryId = item.DescriptionCategoryId,
                    TypeId = item.TypeId,
                    Variants = [new MarketplaceCatalogVariant { Id = key, Name = item.OfferId, Barcodes = [key] }]
                });
            }
        }

        // Duplicates are matched case-insensitively here, unlike the ordinal grouping used for
        // Wildberries. The first product in catalog order keeps the key.
        return items
            .Where(static product => !string.IsNullOrWhiteSpace(product.ProductId))
            .GroupBy(static product => product.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .OrderBy(static product => product.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(static product => product.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Each identifier is trimmed and looked up, and misses are discarded. Distinct makes sure one
    /// price entry reached through several identifiers counts once. For example, "A" and "B" both
    /// hitting a 500 entry and "C" hitting a 700 entry give (500 + 700) / 2 = 600.
    /// </summary>
    internal static MarketplacePriceSnapshot ResolveOzonPrice(
        IReadOnlyDictionary<string, MarketplacePriceCatalogItem> priceByIdentifier,
        IEnumerable<string> identifiers)
    {
        MarketplacePriceCatalogItem[] matches = identifiers
            .Select(identifier => priceByIdentifier.GetValueOrDefault(identifier.Trim()))
            .OfType<MarketplacePriceCatalogItem>()
            .Distinct()
            .ToArray();
        return new MarketplacePriceSnapshot
        {
            CurrentPrice = PositiveAverage(matches.Select(static price => price.CurrentPrice)),
            BasePrice = PositiveAverage(matches.Select(static price => price.BasePrice))
        };
    }

    /// <summary>
    /// Yields the economics ids first, then ProductId, PlatformProductId and OfferId, skipping
    /// blanks. Case-insensitive duplicates are dropped, keeping the first occurrence.
    /// </summary>
    internal static IEnumerable<string> Identifiers(MarketplacePriceCatalogItem product) =>
        product.EconomicsProductIds
            .Append(product.ProductId)
            .Append(product.PlatformProductId)
            .Append(product.OfferId)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Zero and negative values are treated as missing. For example, 0, 100 and 300 average to 200,
    /// and an input with no positive values gives 0 rather than an exception from Average.
    /// </summary>
    internal static decimal PositiveAverage(IEnumerable<decimal> values)
    {
        decimal[] positive = values.Where(static value => value > 0m).ToArray();
        return positive.Length == 0 ? 0m : positive.Average();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. If there are no arguments
    /// or every argument is blank, it returns an empty string.
    /// </summary>
    internal static string FirstNotEmpty(params string?[] values) =>
        values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
