/*
 * Turns realization records into per-product lists of cost breakdown items, then finds those lists
 * again by vendor code or by a list of numeric ids. Calculate keys each record by its trimmed
 * vendor code, or by its NmId when the vendor code is blank. It adds up to five nonzero items per
 * record (logistics, storage, acceptance, deductions, penalties) and passes each product's list
 * through MarketplaceMetricBreakdowns.Merge before wrapping the result in the index. GetForProduct
 * uses the same keying, so a product stored under its vendor code is found by that code, and one
 * stored under its NmId is found through the id list.
 */
using System.Collections.Immutable;
using System.Globalization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Marketplaces;

public sealed class WbMarketplaceMetricBreakdownIndex
{
    /// <summary>
    /// Lookups ignore case because Calculate builds this dictionary with OrdinalIgnoreCase.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<MarketplaceMetricBreakdownItem>> _itemsByProduct;

    internal WbMarketplaceMetricBreakdownIndex(
        IReadOnlyDictionary<string, IReadOnlyList<MarketplaceMetricBreakdownItem>> itemsByProduct) =>
        _itemsByProduct = itemsByProduct;

    /// <summary>
    /// If the trimmed vendor code is a stored key, it wins and the ids are never read. For example,
    /// vendorCode " " with nmIds "123; 456" collects "123" and "456" when both are stored and
    /// merges their items together. When nothing matches, the result is Merge of an empty sequence.
    /// </summary>
    public IReadOnlyList<MarketplaceMetricBreakdownItem> GetForProduct(string vendorCode, string nmIds)
    {
        // The set stops an id that is listed twice from having its items merged twice.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedVendorCode = vendorCode.Trim();
        if (normalizedVendorCode.Length > 0 && _itemsByProduct.ContainsKey(normalizedVendorCode))
            keys.Add(normalizedVendorCode);
        else
        {
            // Ids may be separated by commas, semicolons, spaces or line breaks. Each piece must
            // parse as an int and also be a stored key.
            foreach (var nmText in nmIds.Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(nmText, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) &&
                    _itemsByProduct.ContainsKey(nmText))
                    keys.Add(nmText);
            }
        }

        return MarketplaceMetricBreakdowns.Merge(
            keys.SelectMany(key => _itemsByProduct[key]));
    }
}

public static class WbMarketplaceMetricBreakdownCalculator
{
    public static WbMarketplaceMetricBreakdownIndex Calculate(
        IReadOnlyCollection<RealizationRecord> records)
    {
        var raw = new Dictionary<string, List<MarketplaceMetricBreakdownItem>>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in records)
        {
            // Blank vendor codes fall back to the invariant text of NmId, which matches the id
            // path in GetForProduct.
            var productKey = string.IsNullOrWhiteSpace(record.VendorCode)
                ? record.NmId.ToString(CultureInfo.InvariantCulture)
                : record.VendorCode.Trim();
            var bonus = record.BonusTypeName.Trim();
            var operation = record.SellerOperName.Trim();
            var logistics = LogisticsAmount(record, bonus, operation);

            // Each item is named by the bonus type if present, otherwise by the operation,
            // otherwise by the fixed label.
            Add(
                raw,
                productKey,
                MarketplaceMetricBreakdownKind.Logistics,
                DetailName(bonus, operation, "Логистика"),
                logistics);
            Add(
                raw,
                productKey,
                MarketplaceMetricBreakdownKind.Storage,
                DetailName(bonus, operation, "Платное хранение"),
                record.PaidStorage);
            Add(
                raw,
                productKey,
                MarketplaceMetricBreakdownKind.Acceptance,
                DetailName(bonus, operation, "Платная приёмка"),
                record.PaidAcceptance);
            Add(
                raw,
                productKey,
                MarketplaceMetricBreakdownKind.Deductions,
                DetailName(bonus, operation, "Прочее удержание"),
                record.Deduction);
            Add(
                raw,
                productKey,
                MarketplaceMetricBreakdownKind.Penalties,
                DetailName(bonus, operation, "Штраф"),
                record.Penalty);
        }

        return new WbMarketplaceMetricBreakdownIndex(
            raw.ToDictionary(
                pair => pair.Key,
                pair => MarketplaceMetricBreakdowns.Merge(pair.Value),
                StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// DeliveryService counts as logistics only for the four listed bonus types or for any bonus
    /// containing the seller substring. A logistics correction also keeps it, but negates it when
    /// the operation is the storno label: a DeliveryService of 150 gives -150. Every other bonus
    /// yields zero, so Add drops it.
    /// </summary>
    private static decimal LogisticsAmount(
        RealizationRecord record,
        string bonus,
        string operation)
    {
        if (bonus.Equals("К клиенту при продаже", StringComparison.OrdinalIgnoreCase) ||
            bonus.Equals("К клиенту при отмене", StringComparison.OrdinalIgnoreCase) ||
            bonus.Equals("От клиента при отмене", StringComparison.OrdinalIgnoreCase) ||
            bonus.Equals("От клиента при возврате", StringComparison.OrdinalIgnoreCase) ||
            bonus.Contains("продавц", StringComparison.OrdinalIgnoreCase))
            return record.DeliveryService;

        return bonus.Equals("коррекция логистики", StringComparison.OrdinalIgnoreCase)
            ? record.DeliveryService * (operation.Equals("Логистика сторно", StringComparison.OrdinalIgnoreCase) ? -1m : 1m)
            : 0m;
    }

    private static string DetailName(string bonus, string operation, string fallback) =>
        bonus.Length > 0 ? bonus : operation.Length > 0 ? operation : fallback;

    private static void Add(
        IDictionary<string, List<MarketplaceMetricBreakdownItem>> items,
        string productKey,
        MarketplaceMetricBreakdownKind kind,
        string name,
        decimal amount)
    {
        // Zero amounts are skipped, so a product whose costs are all zero gets no dictionary
        // entry.
        if (amount == 0m)
            return;
        if (!items.TryGetValue(productKey, out var productItems))
        {
            productItems = [];
            items[productKey] = productItems;
        }

        // Each item stands for a single record, so Operations starts at 1.
        productItems.Add(new MarketplaceMetricBreakdownItem
        {
            Kind = kind,
            Name = name,
            Amount = amount,
            Operations = 1
        });
    }
}
