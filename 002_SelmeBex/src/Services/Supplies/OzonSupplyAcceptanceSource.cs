/*
 * Reads stored Ozon acceptance snapshots and turns them into supply lists, per-supply goods and a
 * cross-store index. Every reader goes through LoadAcceptancesAsync, which drops non-positive
 * supply ids and keeps one record per supply id. MapGoods merges repeated SKUs and takes size
 * labels from the catalog lookup through SizeLabels. RefreshAsync awaits the injected refresh
 * delegate and then rereads the store.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Supplies;
using SelmeBex.Services.Api;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.MarketplaceReferences;

namespace SelmeBex.Services.Supplies;

/// <summary>
/// Источник приёмок Ozon. Сырые данные приёмок берутся из MarketplaceReferenceDataStore, и
/// состав приёмки читается из той же записи. Обновление выполняет переданный делегат.
/// </summary>
public sealed class OzonSupplyAcceptanceSource
{
    private readonly MarketplaceReferenceDataStore _store;
    private readonly Func<string, IReadOnlyList<MarketplaceCatalogProduct>> _catalogLookup;
    private readonly Func<StoreProfile, IProgress<string>?, CancellationToken, Task> _refresh;

    /// <summary>
    /// The catalog lookup here returns nothing, so TechSize comes out empty. RefreshAsync on this
    /// instance throws InvalidOperationException.
    /// </summary>
    public static OzonSupplyAcceptanceSource ForReading(MarketplaceReferenceDataStore store) =>
        new(store, _ => [], (_, _, _) =>
            throw new InvalidOperationException("Этот источник приёмок доступен только для чтения."));

    public OzonSupplyAcceptanceSource(
        MarketplaceReferenceDataStore store,
        Func<string, IReadOnlyList<MarketplaceCatalogProduct>> catalogLookup,
        Func<StoreProfile, IProgress<string>?, CancellationToken, Task> refresh)
    {
        _store = store;
        _catalogLookup = catalogLookup;
        _refresh = refresh;
    }

    /// <summary>
    /// Only accepted states are listed, newest first. The sort date is FactDate, else CreateDate,
    /// else DateOnly.MinValue, so an undated supply sorts last. Supplies with the same date put the
    /// higher SupplyId first.
    /// </summary>
    public async Task<IReadOnlyList<AcceptedSupply>> LoadStoredAsync(string storeId, CancellationToken cancellationToken = default) =>
        (await LoadAcceptancesAsync(storeId, cancellationToken).ConfigureAwait(false))
        .Where(acceptance => OzonSupplyAcceptanceStates.IsAccepted(acceptance.State))
        .Select(MapSupply)
        .OrderByDescending(supply => supply.FactDate ?? supply.CreateDate ?? DateOnly.MinValue)
        .ThenByDescending(supply => supply.SupplyId)
        .ToArray();

    public async Task<IReadOnlyList<AcceptedSupplyGood>> LoadGoodsAsync(string storeId, long supplyId, CancellationToken cancellationToken = default)
    {
        var acceptance = (await LoadAcceptancesAsync(storeId, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(item => item.SupplyId == supplyId);
        // An unknown supplyId yields an empty list. Unlike LoadStoredAsync, the acceptance state
        // is not checked here.
        return acceptance is null ? [] : MapGoods(acceptance, SizeLabels(storeId));
    }

    public async Task<OzonSupplyAcceptanceIndex> LoadIndexAsync(IEnumerable<StoreProfile> stores, CancellationToken cancellationToken = default)
    {
        // Every deduplicated acceptance id lands here, whatever its state. AcceptedSupplyIds gets
        // only the accepted ones.
        var supplyIds = new HashSet<long>();
        var acceptedSupplyIds = new HashSet<long>();
        var quantities = new Dictionary<(long SupplyId, long NmId), int>();
        var goodBySku = new Dictionary<long, AcceptedSupplyGood>();

        // Stores of other marketplaces are skipped entirely.
        foreach (var store in stores.Where(store => store.Marketplace == MarketplaceKind.Ozon))
        {
            var sizeLabels = SizeLabels(store.Id);
            foreach (var acceptance in await LoadAcceptancesAsync(store.Id, cancellationToken).ConfigureAwait(false))
            {
                supplyIds.Add(acceptance.SupplyId);

                // Составы берутся только у принятых приёмок, как и в списке поставок.
                if (!OzonSupplyAcceptanceStates.IsAccepted(acceptance.State))
                {
                    continue;
                }

                acceptedSupplyIds.Add(acceptance.SupplyId);
                foreach (var good in MapGoods(acceptance, sizeLabels))
                {
                    var key = (good.SupplyId, good.NmId);
                    // MapGoods already merges a SKU within one acceptance, so sums grow only when
                    // several stores report the same supply id and SKU. For example, 3 units in
                    // one store and 4 in another give 7.
                    quantities[key] = quantities.GetValueOrDefault(key) + good.AcceptedQuantity;
                    // The first good seen for a SKU is kept. Later supplies or stores with that
                    // SKU do not replace it.
                    goodBySku.TryAdd(good.NmId, good);
                }
            }
        }

        return new OzonSupplyAcceptanceIndex(supplyIds, quantities, goodBySku) { AcceptedSupplyIds = acceptedSupplyIds };
    }

    public async Task<IReadOnlyList<AcceptedSupply>> RefreshAsync(StoreProfile store, IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        // The refresh must complete before the reread, otherwise the returned list would come from
        // the old snapshot.
        await _refresh(store, progress, cancellationToken).ConfigureAwait(false);
        return await LoadStoredAsync(store.Id, cancellationToken).ConfigureAwait(false);
    }

    // --- Parsing ---

    private async Task<IReadOnlyList<OzonSupplyAcceptance>> LoadAcceptancesAsync(string storeId, CancellationToken cancellationToken)
    {
        var snapshot = await _store.LoadOzonAcceptancesAsync(storeId, cancellationToken).ConfigureAwait(false);
        // A missing snapshot gives an empty list. For each supply id, the record with the most
        // items wins, and equal counts keep the earliest record because the ordering is stable.
        // For example, records for supply 10 with 0 and 3 items keep the 3-item one.
        return (snapshot?.Data ?? [])
            .Where(acceptance => acceptance.SupplyId > 0)
            .GroupBy(acceptance => acceptance.SupplyId)
            .Select(group => group.OrderByDescending(item => item.Items.Count).First())
            .ToArray();
    }

    /// <summary>
    /// AcceptedQuantity sums all raw items, including those whose Sku fails to parse, so it can
    /// exceed the total of the MapGoods rows.
    /// </summary>
    private static AcceptedSupply MapSupply(OzonSupplyAcceptance acceptance) => new()
    {
        SupplyId = acceptance.SupplyId,
        Number = acceptance.OrderNumber.Trim(),
        CreateDate = acceptance.CreatedAt,
        FactDate = acceptance.AcceptedAt,
        WarehouseName = acceptance.WarehouseName,
        AcceptedQuantity = acceptance.Items.Sum(item => item.Quantity),
        HasGoods = acceptance.Items.Count > 0
    };

    /// <summary>
    /// Одна строка на (приёмка, SKU): повторные строки одного SKU суммируются.
    /// </summary>
    private static IReadOnlyList<AcceptedSupplyGood> MapGoods(OzonSupplyAcceptance acceptance, IReadOnlyDictionary<string, string> sizeLabels)
    {
        var bySku = new Dictionary<long, AcceptedSupplyGood>();
        foreach (var item in acceptance.Items)
        {
            // NumberStyles.None rejects signs, inner spaces and separators, and zero is dropped
            // too. For example, " 123 " is trimmed and parses to 123, while "+5" is skipped.
            if (!long.TryParse(item.Sku.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var sku) || sku <= 0)
            {
                continue;
            }

            if (bySku.TryGetValue(sku, out var existing))
            {
                // Only the quantity grows here. OfferId, Name and the size label stay those of the
                // SKU's first item.
                bySku[sku] = existing with { AcceptedQuantity = existing.AcceptedQuantity + item.Quantity };
                continue;
            }

            // The SKU text doubles as the barcode, so the size label is found only if a catalog
            // variant lists the SKU among its barcodes.
            var barcode = sku.ToString(CultureInfo.InvariantCulture);
            bySku[sku] = new AcceptedSupplyGood
            {
                SupplyId = acceptance.SupplyId,
                NmId = sku,
                Barcode = barcode,
                VendorCode = item.OfferId,
                TechSize = sizeLabels.GetValueOrDefault(barcode, ""),
                Title = item.Name,
                AcceptedQuantity = item.Quantity
            };
        }

        // Rows sort by VendorCode, ignoring case under the current culture, and then by SKU.
        return bySku.Values.OrderBy(good => good.VendorCode, StringComparer.CurrentCultureIgnoreCase).ThenBy(good => good.NmId).ToArray();
    }

    private IReadOnlyDictionary<string, string> SizeLabels(string storeId)
    {
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in _catalogLookup(storeId))
        {
            foreach (var variant in product.Variants)
            {
                var label = MarketplaceSizeLabel.Compose(variant.Name, variant.SecondaryName);
                if (label.Length == 0)
                {
                    continue;
                }

                foreach (var barcode in variant.Barcodes)
                {
                    if (!string.IsNullOrWhiteSpace(barcode))
                    {
                        // Barcodes match case-insensitively. The first product and variant to
                        // claim a barcode keep its label.
                        labels.TryAdd(barcode.Trim(), label);
                    }
                }
            }
        }

        return labels;
    }
}
