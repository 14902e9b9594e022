/*
 * Computes the per-unit economics of selling one product on Ozon from a single input record.
 * Purchase costs are spread over the batch, logistics come from a volume-and-price tariff table or
 * from the seller's own costs, and percentage withholdings are charged on the list price. VAT and
 * the simplified-system tax are then deducted to give profit, margin and ROI. Calculate calls
 * CalculateBillableVolumeLiters, then BaseTariffFor, and uses Share for every ratio. The class
 * holds no mutable state, so calls are independent of each other.
 */
namespace SelmeBex.Domain.UnitEconomics;

public static class OzonUnitEconomicsCalculator
{
    /// <summary>
    /// Доля интернет-эквайринга по умолчанию (1% от цены продажи).
    /// </summary>
    public const decimal DefaultAcquiringRate = 0.01m;

    /// <summary>
    /// Порог цены продажи, по которому выбирается тариф: до 300 ₽ включительно — низкая цена, выше — высокая.
    /// </summary>
    public const decimal TariffPriceThreshold = 300m;

    /// <summary>
    /// Базовые тарифы Ozon: верхняя граница объёма (л) и тариф при цене до 300 ₽ и выше 300 ₽ соответственно.
    /// Диапазон ограничен 800 л; свыше — фиксированный тариф.
    /// </summary>
    private static readonly (decimal VolumeUpTo, decimal LowPrice, decimal HighPrice)[] BaseTariffs =
    {
        (0.2m, 11m, 56m),
        (0.4m, 12m, 63m),
        (0.6m, 13m, 67m),
        (0.8m, 13m, 67m),
        (1m, 13m, 67m),
        (1.25m, 15m, 72m),
        (1.5m, 16m, 75m),
        (1.75m, 16m, 75m),
        (2m, 16m, 75m),
        (3m, 18m, 75m),
        (4m, 19m, 78m),
        (5m, 20m, 89m),
        (6m, 22m, 89m),
        (7m, 35m, 99m),
        (8m, 37m, 99m),
        (9m, 41m, 100m),
        (10m, 41m, 100m),
        (11m, 47m, 102m),
        (12m, 48m, 102m),
        (13m, 53m, 102m),
        (14m, 54m, 106m),
        (15m, 57m, 111m),
        (17m, 63m, 119m),
        (20m, 65m, 131m),
        (25m, 66m, 143m),
        (30m, 74m, 162m),
        (35m, 77m, 177m),
        (40m, 84m, 195m),
        (45m, 87m, 209m),
        (50m, 88m, 228m),
        (60m, 105m, 244m),
        (70m, 117m, 279m),
        (80m, 117m, 299m),
        (90m, 140m, 344m),
        (100m, 147m, 371m),
        (125m, 178m, 436m),
        (150m, 187m, 503m),
        (175m, 247m, 578m),
        (200m, 266m, 692m),
        (400m, 379m, 1026m),
        (600m, 400m, 1457m),
        (800m, 577m, 1891m)
    };

    /// <summary>
    /// These two flat tariffs apply when the volume exceeds the last table row (800 L), split by
    /// the same 300 ₽ price threshold.
    /// </summary>
    private const decimal OverflowLowPriceTariff = 635m;
    private const decimal OverflowHighPriceTariff = 2232m;

    /// <summary>
    /// Считает юнит-экономику товара на Ozon: доли удержаний и налогов — от цены продажи,
    /// маржа — к цене продажи, ROI — к себестоимости единицы.
    /// </summary>
    public static OzonUnitEconomicsResult Calculate(OzonUnitEconomicsInput input)
    {
        // Example: price 100, quantity 10 and commission 0.1 give spending 1000, commission 100
        // and batch cost 1100. Extras of 5 per unit plus 50 per batch raise it to 1200, so the
        // unit cost is 120.
        var purchaseSpending = input.PurchasePrice * input.BatchQuantity;
        var purchaseCommission = purchaseSpending * input.PurchaseCommissionRate;
        var batchCost = purchaseSpending + purchaseCommission;
        var batchCostWithExtras = batchCost + input.ExtraCostPerUnit * input.BatchQuantity + input.ExtraCostPerBatch;
        // A zero or negative quantity yields unit cost 0 instead of a division error, which also
        // makes ROI 0 through Share.
        var unitCost = input.BatchQuantity > 0m ? batchCostWithExtras / input.BatchQuantity : 0m;

        var volumeLiters = CalculateBillableVolumeLiters(input.LengthCm, input.WidthCm, input.HeightCm);
        var isRfbs = input.Scheme == OzonCalculatorScheme.Rfbs;
        // Under rFBS the tariff is skipped entirely, so delivery and returns come only from the
        // seller-entered costs.
        var baseTariff = isRfbs ? 0m : BaseTariffFor(volumeLiters, input.ListPrice);
        var delivery = isRfbs
            ? input.OwnDeliveryCost
            : baseTariff + input.FbsProcessingFee + input.IssueFee;
        var returns = isRfbs ? input.OwnReturnCost : baseTariff;
        // Each sale carries its own delivery plus the failed attempts it needs. At 80% buyout that
        // is 1.25 × delivery + 0.25 × returns, so delivery 100 and returns 60 give 125 + 15 = 140.
        // A buyout of zero or less yields logistics 0 rather than dividing by zero.
        var totalLogistics = input.BuyoutPercent > 0m
            ? 100m / input.BuyoutPercent * delivery + (100m / input.BuyoutPercent - 1m) * returns
            : 0m;

        // All percentage fees are rates applied to the list price, so they scale with price while
        // logistics does not.
        var commission = input.CommissionRate * input.ListPrice;
        var acquiring = input.AcquiringRate * input.ListPrice;
        var otherServices = input.OtherServicesRate * input.ListPrice;
        var advertising = input.AdvertisingRate * input.ListPrice;
        var totalWithholdings = commission + acquiring + totalLogistics + otherServices + advertising;
        var payoutToSeller = input.ListPrice - totalWithholdings;
        var realizationAmount = input.ListPrice;

        // The price is treated as VAT-inclusive. At price 1220 and rate 0.22, VAT is 1220 × 0.22 /
        // 1.22 = 220.
        var vat = input.VatRate > 0m ? realizationAmount * input.VatRate / (1m + input.VatRate) : 0m;
        // Income regimes tax revenue net of VAT. Income-minus-expenses regimes tax the payout less
        // unit cost and VAT. Any other tax system gives base 0 and therefore tax 0.
        var taxBase = input.TaxSystem switch
        {
            OzonTaxSystem.UsnIncome or OzonTaxSystem.AusnIncome => realizationAmount - vat,
            OzonTaxSystem.UsnIncomeMinusExpenses
                or OzonTaxSystem.AusnIncomeMinusExpenses => payoutToSeller - unitCost - vat,
            _ => 0m
        };
        // A negative base is clamped, so a loss produces zero tax rather than a credit, while
        // TaxBase itself keeps the negative value.
        var tax = Math.Max(0m, taxBase * input.TaxRate);
        var totalTaxes = tax + vat;

        var profitPerUnit = payoutToSeller - totalTaxes - unitCost;

        return new OzonUnitEconomicsResult
        {
            BatchCost = batchCost,
            BatchCostWithExtras = batchCostWithExtras,
            UnitCost = unitCost,
            BillableVolumeLiters = volumeLiters,
            BaseTariff = baseTariff,
            DeliveryLogistics = delivery,
            ReturnLogistics = returns,
            TotalLogistics = totalLogistics,
            LogisticsShare = Share(totalLogistics, input.ListPrice),
            Commission = commission,
            Acquiring = acquiring,
            OtherServices = otherServices,
            Advertising = advertising,
            TotalWithholdings = totalWithholdings,
            WithholdingsShare = Share(totalWithholdings, input.ListPrice),
            PayoutToSeller = payoutToSeller,
            RealizationAmount = realizationAmount,
            Vat = vat,
            TaxBase = taxBase,
            Tax = tax,
            TotalTaxes = totalTaxes,
            TaxShare = Share(totalTaxes, input.ListPrice),
            ProfitPerUnit = profitPerUnit,
            ProfitPerBatch = profitPerUnit * input.BatchQuantity,
            Margin = Share(profitPerUnit, input.ListPrice),
            Roi = Share(profitPerUnit, unitCost)
        };
    }

    /// <summary>
    /// Объём отправления для логистики: произведение габаритов в см делится на 1 000
    /// и округляется вверх до десятых литра.
    /// </summary>
    public static decimal CalculateBillableVolumeLiters(decimal lengthCm, decimal widthCm, decimal heightCm)
    {
        // Example: 10 × 15 × 7 cm gives 1050 / 1000 = 1.05 L, and ceiling(10.5) / 10 = 1.1 L.
        var liters = lengthCm * widthCm * heightCm / 1000m;
        // Zero or negative dimensions give 0 L, which BaseTariffFor turns into tariff 0.
        return liters <= 0m ? 0m : Math.Ceiling(liters * 10m) / 10m;
    }

    /// <summary>
    /// Подбирает базовый тариф по объёму (первая строка, граница которой не меньше объёма)
    /// и цене продажи (≤ 300 ₽ или выше); свыше диапазона — фиксированный тариф.
    /// </summary>
    public static decimal BaseTariffFor(decimal volumeLiters, decimal listPrice)
    {
        if (volumeLiters <= 0m)
        {
            return 0m;
        }

        // A price of exactly 300 still uses the low-price column.
        var lowPrice = listPrice <= TariffPriceThreshold;
        // The first row whose bound is at least the volume wins, so rows must stay in ascending
        // order. For example, 1.1 L matches the 1.25 row and gives 15 or 72.
        foreach (var (volumeUpTo, low, high) in BaseTariffs)
        {
            if (volumeLiters <= volumeUpTo)
            {
                return lowPrice ? low : high;
            }
        }

        return lowPrice ? OverflowLowPriceTariff : OverflowHighPriceTariff;
    }

    /// <summary>
    /// A basis of zero or below gives 0, so Margin is 0 for a non-positive price and Roi is 0 when
    /// unit cost is 0.
    /// </summary>
    private static decimal Share(decimal value, decimal basis) => basis > 0m ? value / basis : 0m;
}
