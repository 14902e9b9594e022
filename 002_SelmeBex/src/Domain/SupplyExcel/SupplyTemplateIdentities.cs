/*
 * Builds the identity of one supply template row from product and variant fields. The variant
 * vendor code is trimmed and wins when it is not blank; otherwise the product vendor code is used
 * unchanged. For Ozon rows with a non-blank variant id, that id becomes the marketplace product id
 * and the product id is kept as LegacyProductId.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyTemplateRowIdentity(
    string MarketplaceProductId,
    string VendorCode,
    string GroupKey,
    string LegacyProductId);

public static class SupplyTemplateRowIdentityPolicy
{
    public static SupplyTemplateRowIdentity Resolve(
        bool isOzon,
        string productId,
        string productVendorCode,
        string variantId,
        string variantVendorCode)
    {
        // An offer article belongs to the marketplace variant. Product Article
        // is deliberately a fallback for cards that have no variant rows.
        var resolvedVendorCode = string.IsNullOrWhiteSpace(variantVendorCode)
            ? productVendorCode
            : variantVendorCode.Trim();
        // Non-Ozon rows, or rows without a variant id, keep productId with an empty
        // LegacyProductId; GroupKey is productId in both branches.
        return isOzon && !string.IsNullOrWhiteSpace(variantId)
            ? new SupplyTemplateRowIdentity(
                variantId.Trim(),
                resolvedVendorCode,
                GroupKey: productId,
                LegacyProductId: productId)
            : new SupplyTemplateRowIdentity(
                productId,
                resolvedVendorCode,
                GroupKey: productId,
                LegacyProductId: "");
    }
}
