/*
 * Applies a manual base price or seller discount to one tracked product, or to one of its sizes,
 * on Wildberries or Ozon. The public setters normalize the value through PriceMonitoringPolicy and
 * all funnel into ApplyAsync. ApplyAsync resolves the target's store, checks that its marketplace
 * matches, loads the store's API token and hands off to a marketplace-specific method. Each
 * marketplace path reads the current prices first, sends one update and returns the expected price
 * after discount, along with the WB task id (null for Ozon).
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;

namespace SelmeBex.Services.Pricing;

/// <summary>
/// Dispose disposes both marketplace clients passed to the constructor, but not the token vault.
/// </summary>
public sealed class ManualMarketplacePriceService : IDisposable
{
    private readonly TokenVaultService _tokenVault;
    private readonly WbApiClient _wbApi;
    private readonly OzonPricePromotionApiService _ozonApi;

    public ManualMarketplacePriceService(TokenVaultService tokenVault, WbApiClient wbApi, OzonPricePromotionApiService ozonApi)
    {
        _tokenVault = tokenVault;
        _wbApi = wbApi;
        _ozonApi = ozonApi;
    }

    /// <summary>
    /// Each public setter passes exactly one of base price or discount, leaving the other null; a
    /// null size id means the whole product card.
    /// </summary>
    public Task<ManualMarketplacePriceUpdateResult> SetBasePriceAsync(
        PriceMonitorTarget target,
        decimal basePrice,
        CancellationToken cancellationToken)
        => ApplyAsync(target, PriceMonitoringPolicy.NormalizeManualPrice(basePrice), null, null, cancellationToken);

    public Task<ManualMarketplacePriceUpdateResult> SetDiscountAsync(
        PriceMonitorTarget target,
        decimal discountPercent,
        CancellationToken cancellationToken)
        => ApplyAsync(target, null, PriceMonitoringPolicy.NormalizeDiscountPercent(discountPercent), null, cancellationToken);

    public Task<ManualMarketplacePriceUpdateResult> SetSizeBasePriceAsync(
        PriceMonitorTarget target,
        long sizeId,
        decimal basePrice,
        CancellationToken cancellationToken)
    {
        // Size ids must be positive, and this check runs before the price is normalized or any API
        // call is made.
        if (sizeId <= 0)
            throw new ArgumentOutOfRangeException(nameof(sizeId), "Не указан размер товара.");
        return ApplyAsync(target, PriceMonitoringPolicy.NormalizeManualPrice(basePrice), null, sizeId, cancellationToken);
    }

    public Task<ManualMarketplacePriceUpdateResult> SetSizeDiscountAsync(
        PriceMonitorTarget target,
        long sizeId,
        decimal discountPercent,
        CancellationToken cancellationToken)
    {
        if (sizeId <= 0)
            throw new ArgumentOutOfRangeException(nameof(sizeId), "Не указан размер товара.");
        return ApplyAsync(target, null, PriceMonitoringPolicy.NormalizeDiscountPercent(discountPercent), sizeId, cancellationToken);
    }

    private async Task<ManualMarketplacePriceUpdateResult> ApplyAsync(
        PriceMonitorTarget target,
        decimal? basePrice,
        decimal? discountPercent,
        long? sizeId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The store is matched by exact, case-sensitive id, and a missing store throws before any
        // token is read.
        var store = StoreCatalogService.GetStores().FirstOrDefault(item =>
            string.Equals(item.Id, target.StoreId, StringComparison.Ordinal)) ?? throw new InvalidOperationException("Магазин отслеживаемого товара не найден.");
        if (store.Marketplace != target.Marketplace)
            throw new InvalidOperationException("Маркетплейс товара не совпадает с настройками магазина.");
        // The token is loaded on every call rather than cached, so a blank or missing entry fails
        // each attempt here.
        var apiKey = _tokenVault.Load(store.Id);
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException($"Для магазина «{store.Name}» не сохранён API-токен.");

        return store.Marketplace switch
        {
            MarketplaceKind.Wildberries => await ApplyWildberriesAsync(target, basePrice, discountPercent, sizeId, apiKey, cancellationToken),
            MarketplaceKind.Ozon => await ApplyOzonAsync(store, target, basePrice, discountPercent, sizeId, apiKey, cancellationToken),
            _ => throw new NotSupportedException("Ручное изменение цены поддерживает Wildberries и Ozon.")
        };
    }

    private async Task<ManualMarketplacePriceUpdateResult> ApplyWildberriesAsync(
        PriceMonitorTarget target, decimal? basePrice, decimal? discountPercent, long? sizeId,
        string apiKey, CancellationToken cancellationToken)
    {
        // This fetches the account's full price list and keeps only the rows for this product's
        // NmId; the size logic below treats each row as one size.
        var prices = await _wbApi.GetProductPricesAsync(apiKey, progress: null, cancellationToken: cancellationToken);
        var rows = prices.Where(row => row.NmId == target.ProductId).ToArray();
        if (rows.Length == 0)
            throw new InvalidOperationException("WB не вернул настройки цены выбранного товара.");
        // Size prices count as editable if any one row allows it.
        var editableSizePrice = rows.Any(row => row.EditableSizePrice);
        // The current card discount is the rounded average over all rows. For example, rows at 30
        // and 31 average 30.5, which rounds to 31. This value is kept when only the base price
        // changes.
        var discount = RoundPrice(rows.Average(row => row.DiscountPercent));
        var newDiscount = RoundPrice(discountPercent ?? discount);
        if (sizeId is { } requestedSizeId)
        {
            // A discount-only request for a single size is rejected, because the discount applies
            // to the whole card.
            if (basePrice is null)
                throw new InvalidOperationException("Wildberries задаёт скидку продавца сразу на всю карточку: у размера меняется только цена до скидки.");
            if (!editableSizePrice)
                throw new InvalidOperationException("Для категории этого товара WB не разрешает отдельные цены по размерам: цена меняется сразу для всей карточки.");
            if (rows.All(row => row.SizeId != requestedSizeId))
                throw new InvalidOperationException("WB не вернул этот размер у выбранного товара.");
            var newBase = RoundPrice(basePrice.Value);
            // Only the requested size receives the new base. The returned price comes from
            // DiscountedPrice applied to that base and the card's current discount.
            var taskId = await _wbApi.UpdateProductSizePricesAsync(apiKey, new[]
            {
                new WbProductSizePriceUpdate { NmId = target.ProductId, SizeId = requestedSizeId, BasePrice = newBase }
            }, cancellationToken);
            return new ManualMarketplacePriceUpdateResult(MarketplaceKind.Wildberries,
                PriceMonitoringPolicy.DiscountedPrice(newBase, newDiscount), taskId);
        }

        // When the whole card gets a new base and sizes are editable, the same base is sent for
        // every row with a positive SizeId; rows with SizeId 0 are skipped.
        if (basePrice is not null && editableSizePrice)
        {
            var newBase = RoundPrice(basePrice.Value);
            var updates = rows
                .Where(row => row.SizeId > 0)
                .Select(row => new WbProductSizePriceUpdate
                {
                    NmId = target.ProductId,
                    SizeId = row.SizeId,
                    BasePrice = newBase
                }).ToArray();
            if (updates.Length == 0)
                throw new InvalidOperationException("WB не вернул размеры выбранного товара.");
            var taskId = await _wbApi.UpdateProductSizePricesAsync(apiKey, updates, cancellationToken);
            return new ManualMarketplacePriceUpdateResult(MarketplaceKind.Wildberries,
                PriceMonitoringPolicy.DiscountedPrice(newBase, newDiscount), taskId);
        }

        // This path handles discount changes and base changes on cards without editable sizes. The
        // current base averages only positive prices, so 1000 and 1100 give 1050, and it falls
        // back to 0 when there are none.
        var currentBase = rows.Where(row => row.Price > 0).Select(row => row.Price).DefaultIfEmpty(0).Average();
        var baseToSend = RoundPrice(basePrice ?? currentBase);
        // A zero base is tolerated only for editable-size cards, because their BasePrice is sent
        // as null and only the discount is updated.
        if (!editableSizePrice && baseToSend <= 0)
            throw new InvalidOperationException("WB не вернул цену до скидки выбранного товара.");
        var productTaskId = await _wbApi.UpdateProductPricesAsync(apiKey, new[]
        {
            new WbProductPriceUpdate
            {
                NmId = target.ProductId,
                BasePrice = editableSizePrice ? null : baseToSend,
                DiscountPercent = newDiscount
            }
        }, cancellationToken);
        return new ManualMarketplacePriceUpdateResult(MarketplaceKind.Wildberries,
            PriceMonitoringPolicy.DiscountedPrice(baseToSend, newDiscount), productTaskId);
    }

    /// <summary>
    /// Prices and discounts are rounded to whole units, with midpoints going away from zero: 99.5
    /// becomes 100 and 100.4 becomes 100.
    /// </summary>
    private static decimal RoundPrice(decimal value) => decimal.Round(value, 0, MidpointRounding.AwayFromZero);

    private async Task<ManualMarketplacePriceUpdateResult> ApplyOzonAsync(
        StoreProfile store, PriceMonitorTarget target, decimal? basePrice, decimal? discountPercent,
        long? sizeId, string apiKey, CancellationToken cancellationToken)
    {
        // On Ozon a size id replaces the product id. The first price row whose product, platform,
        // offer or economics identifier matches it is used.
        var targetId = (sizeId ?? target.ProductId).ToString(CultureInfo.InvariantCulture);
        var prices = await _ozonApi.GetPricesAsync(store, apiKey, cancellationToken);
        var product = prices.FirstOrDefault(item =>
            SameIdentifier(item.ProductId, targetId)
            || SameIdentifier(item.PlatformProductId, targetId)
            || SameIdentifier(item.OfferId, targetId)
            || item.EconomicsProductIds.Any(identifier => SameIdentifier(identifier, targetId)));
        if (product is null)
            throw new InvalidOperationException(sizeId is null
                ? "Ozon не вернул настройки цены выбранного товара."
                : "Ozon не вернул настройки цены выбранного размера.");
        // OldPrice counts as the price before promotion when it is positive; otherwise
        // CurrentPrice is used.
        var beforePromotion = product.OldPrice > 0 ? product.OldPrice : product.CurrentPrice;
        decimal newPrice;
        decimal oldPrice;
        if (basePrice is not null)
        {
            var requestedBase = basePrice.Value;
            // The new price keeps the product's current price-to-old-price ratio. For example, old
            // 2000 and current 1500 give 0.75, so a requested base of 1000 yields 750.00. Min
            // keeps the result from exceeding the base.
            var actualMultiplier = beforePromotion > 0 && product.CurrentPrice > 0
                ? product.CurrentPrice / beforePromotion : 1;
            oldPrice = requestedBase;
            newPrice = PriceMonitoringPolicy.NormalizeManualPrice(Math.Min(
                requestedBase, decimal.Round(requestedBase * actualMultiplier, 2)));
        }
        else
        {
            // Setting a discount needs a positive pre-promotion price to apply it to. The
            // null-forgiving use of discountPercent relies on the setters passing a discount
            // whenever the base is null.
            if (beforePromotion <= 0)
                throw new InvalidOperationException("У товара на Ozon не задана цена до скидки, скидку задать не от чего.");
            oldPrice = beforePromotion;
            newPrice = PriceMonitoringPolicy.NormalizeManualPrice(
                PriceMonitoringPolicy.DiscountedPrice(beforePromotion, discountPercent!.Value));
        }

        // The matched Ozon price row is sent back unchanged, along with the new price and the old
        // price; no task id is returned.
        await _ozonApi.UpdatePricesAsync(store, apiKey, new[]
        {
            new OzonPriceUpdate { Product = product, Price = newPrice, OldPrice = oldPrice }
        }, cancellationToken);
        return new ManualMarketplacePriceUpdateResult(MarketplaceKind.Ozon, newPrice, null);
    }

    /// <summary>
    /// Only the left side is trimmed, and the comparison ignores case. The right side comes from
    /// ToString, so it is never null, which means a null left never matches.
    /// </summary>
    private static bool SameIdentifier(string? left, string right) =>
        string.Equals(left?.Trim(), right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both clients are disposed here, so they should not be used elsewhere after this service is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _wbApi.Dispose();
        _ozonApi.Dispose();
    }
}
