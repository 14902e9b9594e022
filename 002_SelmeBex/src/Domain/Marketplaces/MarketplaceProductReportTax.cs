/*
 * Turns product metrics into tax inputs and totals them: ready-made taxes are summed as given, the
 * rest are grouped by marketplace and store, then taxed with a rule where Ozon clamps only USN at
 * zero and others clamp VAT plus USN.
 */
using System.Linq;

namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceProductReportTax
{
    public static decimal Tax(
        MarketplaceKind marketplace,
        decimal vat,
        decimal usn)
    {
        // Example: vat 10, usn -30 gives 10 for Ozon and 0 otherwise.
        return marketplace == MarketplaceKind.Ozon
            ? vat + System.Math.Max(0m, usn)
            : System.Math.Max(0m, vat + usn);
    }

    public static decimal DisplayedUsn(
        MarketplaceKind marketplace,
        decimal usn)
        => marketplace == MarketplaceKind.Ozon
            ? System.Math.Max(0m, usn)
            : usn;

    /// <summary>
    /// A product without its own inputs becomes one input from its totals, whose Tax counts as
    /// ready only when Vat and Usn are both zero.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ProductReportTaxInput> Inputs(
        System.Collections.Generic.IEnumerable<MarketplaceProductMetric> products)
        => products.SelectMany(product => product.ReportTaxInputs.Count > 0
            ? product.ReportTaxInputs
            : new[]
            {
                new ProductReportTaxInput(
                    product.Marketplace,
                    product.StoreId,
                    product.Vat,
                    product.Usn,
                    product.Vat == 0 && product.Usn == 0 ? product.Tax : null)
            }).ToArray();

    public static (decimal Usn, decimal Tax) Total(
        System.Collections.Generic.IReadOnlyList<ProductReportTaxInput> inputs)
    {
        var usn = 0m;
        var tax = inputs.Sum(input => input.ReadyTax ?? 0m);
        foreach (var taxGroup in inputs
                     .Where(input => input.ReadyTax is null)
                     .GroupBy(input => (input.Marketplace, StoreId: input.StoreId)))
        {
            // Summing before clamping lets a negative USN offset positive ones in the same group.
            var groupedUsn = taxGroup.Sum(input => input.Usn);
            usn += DisplayedUsn(taxGroup.Key.Marketplace, groupedUsn);
            tax += Tax(
                taxGroup.Key.Marketplace,
                taxGroup.Sum(input => input.Vat),
                groupedUsn);
        }

        return (usn, tax);
    }
}
