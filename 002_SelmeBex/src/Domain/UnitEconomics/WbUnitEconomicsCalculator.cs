/*
 * Computes per-unit cost, logistics, withholdings, taxes and profit for one product from a single
 * input record, and the result depends on the scheme (Fbs, Fbw or Dbs) and the delivery type.
 * Calculate works in order: batch and unit cost, then size category and rounded volume, then a
 * logistics base from liter tariffs. An input FBS tariff can replace that base. The base then
 * drives delivery and return costs, which add up with commission, acquiring, advertising and
 * warehouse services into withholdings; VAT and tax on that total lead to profit and the ratios.
 * The public helpers keep no state and can be called on their own.
 */
using System.Runtime.CompilerServices;

namespace SelmeBex.Domain.UnitEconomics;

public static class WbUnitEconomicsCalculator
{
    public static readonly decimal DefaultAcquiringRate = 0.025m;

    public static WbUnitEconomicsResult Calculate(WbUnitEconomicsInput input)
    {
        var purchaseApi = input.PurchasePrice * input.BatchQuantity;
        var purchaseCommission = purchaseApi * input.PurchaseCommissionRate;
        var batchCost = purchaseApi + purchaseCommission;
        var batchTotal = batchCost + input.ExtraCostPerUnit * input.BatchQuantity + input.ExtraCostPerBatch;
        // A zero or negative batch quantity gives a unit cost of 0 instead of dividing by zero.
        var unitCost = input.BatchQuantity > 0 ? batchTotal / input.BatchQuantity : 0;

        var size = DetermineSizeCategory(input.LengthCm, input.WidthCm, input.HeightCm, input.WeightKg);
        var volume = CalculateVolumeLiters(input.LengthCm, input.WidthCm, input.HeightCm);
        var firstLiter = FirstLiterTariffFor(volume);
        var (extraLiterTariff, tariffMinimum, tariffMaximum) = DeliveryProfileFor(input.DeliveryType);
        var extraLiter = volume > 1m ? extraLiterTariff : 0m;
        // With a volume of 2.5 and PickupPoint delivery, 46 + 1.5 × 14 = 67.
        var additionalLiter = volume > 1m ? firstLiter + (volume - 1m) * extraLiter : firstLiter;
        // PickupPoint is never clamped; every other type is held within its profile's range, so
        // the 67 above becomes 500 for WbCourierSmall.
        var pickupBase = input.DeliveryType == WbDeliveryType.PickupPoint ? additionalLiter : Math.Clamp(additionalLiter, tariffMinimum, tariffMaximum);
        var logisticsCoefficient = input.Scheme switch
        {
            WbCalculatorScheme.Dbs => 1m,
            _ => size == WbSizeCategory.Oversized ? 1m : 1.7m
        };

        // A null FbsDeliveryBase fails the `is > 0m` pattern, so the input tariff applies only
        // when a positive base is supplied under Fbs.
        var usesFbsTariff = input.Scheme == WbCalculatorScheme.Fbs
            && input.FbsDeliveryBase is > 0m;
        if (usesFbsTariff)
        {
            var addedLiters = Math.Max(volume - 1m, 0m);
            // A null per-liter rate adds nothing; for example, base 50, rate 5 and volume 3.0 give
            // 50 + 2 × 5 = 60.
            pickupBase = input.FbsDeliveryBase!.Value + addedLiters * input.FbsDeliveryLiter!.GetValueOrDefault();
            logisticsCoefficient = 1m;
        }

        var pickupProcessingFee = input.Scheme == WbCalculatorScheme.Fbs ? input.PickupPointProcessingFee : 0m;
        decimal deliveryCost;
        decimal returnLogistics;
        if (input.Scheme == WbCalculatorScheme.Dbs)
        {
            deliveryCost = input.OwnDeliveryCost;
            returnLogistics = input.OwnReturnCost;
        }
        else if (usesFbsTariff)
        {
            deliveryCost = pickupBase + pickupProcessingFee;
            returnLogistics = pickupBase;
        }
        else
        {
            // The coefficient and processing fee apply only to PickupPoint and CargoOversized; the
            // fee itself is nonzero only under Fbs.
            deliveryCost = input.DeliveryType == WbDeliveryType.PickupPoint || input.DeliveryType == WbDeliveryType.CargoOversized
                ? pickupBase * logisticsCoefficient + pickupProcessingFee
                : pickupBase;
            returnLogistics = input.DeliveryType == WbDeliveryType.CargoOversized ? 1050m : pickupBase;
        }

        var commissionDelta = input.Scheme == WbCalculatorScheme.Fbs
            ? CommissionDeltaForShipmentHours(input.ShipmentHours)
            : 0m;
        var effectiveCommissionRate = input.CommissionRate + commissionDelta;
        var commission = effectiveCommissionRate * input.ListPrice;
        var acquiring = input.AcquiringRate * input.ListPrice;
        // Volume 3.0 gives 25 + 2 × 4 = 33; this amount is reported in the result only.
        var autoReturnCost = input.Scheme == WbCalculatorScheme.Fbs ? 25m + (volume - 1m) * 4m : 0m;
        // Buyout 80, delivery 100 and return 60 give 1.25 × 100 + 0.25 × 60 = 140; a zero or
        // negative buyout percentage yields 0.
        var totalLogistics = input.BuyoutPercent > 0
            ? 100m / input.BuyoutPercent * deliveryCost + (100m / input.BuyoutPercent - 1m) * returnLogistics
            : 0m;
        var advertising = input.AdvertisingRate * input.ListPrice;
        var warehouseServices = input.Scheme == WbCalculatorScheme.Fbw ? input.StoragePerUnit + input.AcceptancePerUnit : 0m;
        var totalWithholdings = advertising + totalLogistics + commission + acquiring + warehouseServices;
        var priceWithSpp = input.ListPrice * (1 - input.SppRate);
        // VAT is taken out of the price after SPP: list 1000 with SPP 0.2 gives 800, and a VAT
        // rate of 0.2 gives 800 × 0.2 / 1.2 ≈ 133.33.
        var vat = input.VatRate > 0 ? priceWithSpp * input.VatRate / (1 + input.VatRate) : 0m;
        // Income regimes tax the SPP price net of VAT; income-minus-expenses regimes tax the list
        // price less withholdings, unit cost and VAT, and a negative result is raised to 0 just
        // below.
        var usnTax = input.TaxSystem switch
        {
            WbTaxSystem.UsnIncome or WbTaxSystem.AusnIncome => input.TaxRate * (priceWithSpp - vat),
            WbTaxSystem.UsnIncomeMinusExpenses or WbTaxSystem.AusnIncomeMinusExpenses =>
                input.TaxRate * (input.ListPrice - totalWithholdings - unitCost - vat),
            _ => 0m
        };
        usnTax = Math.Max(0m, usnTax);
        var totalTaxes = usnTax + vat;
        var totalCostPerUnit = unitCost + totalWithholdings + totalTaxes;
        var profitPerUnit = input.ListPrice - totalCostPerUnit;

        return new WbUnitEconomicsResult
        {
            BatchCost = batchCost,
            BatchCostWithExtras = batchTotal,
            UnitCost = unitCost,
            SizeCategory = size,
            VolumeLiters = volume,
            FirstLiterTariff = firstLiter,
            ExtraLiterTariff = extraLiter,
            BaseLogistics = pickupBase,
            LogisticsCoefficient = logisticsCoefficient,
            UsesFbsTariff = usesFbsTariff,
            CommissionDelta = commissionDelta,
            EffectiveCommissionRate = effectiveCommissionRate,
            Commission = commission,
            Acquiring = acquiring,
            AutoReturnCost = autoReturnCost,
            DeliveryCost = deliveryCost,
            ReturnLogistics = returnLogistics,
            TotalLogistics = totalLogistics,
            LogisticsShare = Share(totalLogistics, input.ListPrice),
            Advertising = advertising,
            WarehouseServices = warehouseServices,
            TotalWithholdings = totalWithholdings,
            WithholdingsShare = Share(totalWithholdings, input.ListPrice),
            PriceWithSpp = priceWithSpp,
            Vat = vat,
            UsnTax = usnTax,
            TotalTaxes = totalTaxes,
            TaxShare = Share(totalTaxes, input.ListPrice),
            TotalCostPerUnit = totalCostPerUnit,
            ProfitPerUnit = profitPerUnit,
            ProfitPerBatch = profitPerUnit * input.BatchQuantity,
            Margin = Share(profitPerUnit, input.ListPrice),
            Roi = Share(profitPerUnit, unitCost)
        };
    }

    public static WbSizeCategory DetermineSizeCategory(decimal lengthCm, decimal widthCm, decimal heightCm, decimal weightKg)
    {
        // Only an input whose dimensions and weight sum to zero or less is Unknown.
        if (lengthCm + widthCm + heightCm + weightKg <= 0)
        {
            return WbSizeCategory.Unknown;
        }

        var sumSides = lengthCm + widthCm + heightCm;
        if (sumSides <= 200 && lengthCm <= 120 && widthCm <= 120 && heightCm <= 120 && weightKg < 25)
        {
            return WbSizeCategory.Small;
        }

        // 130×50×50 cm at 15 kg fails Small (length above 120), but no side exceeds 200, the sum
        // of 230 is at most 280 and the weight is below 25, so it is Large.
        return weightKg >= 25 || lengthCm > 200 || widthCm > 200 || heightCm > 200 || sumSides > 280
            ? WbSizeCategory.Oversized
            : WbSizeCategory.Large;
    }

    public static bool RequiresCourierDelivery(WbSizeCategory category) => category == WbSizeCategory.Oversized;

    public static decimal CalculateVolumeLiters(decimal lengthCm, decimal widthCm, decimal heightCm)
    {
        var exact = lengthCm * widthCm * heightCm / 1000m;
        if (exact <= 0)
        {
            return 0m;
        }

        // Volume is rounded to one decimal and floored at 0.1: 25×20×10 gives 5.0, while 2×2×2
        // gives 0.008, which rounds to 0.0 and is raised to 0.1.
        var wholeLiters = Math.Round(exact, 1, MidpointRounding.AwayFromZero);

        return Math.Max(
            wholeLiters,
            0.1m);
    }

    /// <summary>
    /// Arms match from the top, so 0.5 gives 29 and any volume above 1 gives 46.
    /// </summary>
    public static decimal FirstLiterTariffFor(decimal volumeLiters) => volumeLiters switch
    {
        <= 0m => 0m,
        <= 0.2m => 23m,
        <= 0.4m => 26m,
        <= 0.6m => 29m,
        <= 0.8m => 30m,
        <= 1m => 32m,
        _ => 46m
    };

    /// <summary>
    /// 50 hours give 0.006, 57 hours give 0.018 + 0.0105 = 0.0285, and 300 hours are capped at 240,
    /// giving 0.039 + 0.0045 × 180 = 0.849.
    /// </summary>
    public static decimal CommissionDeltaForShipmentHours(int hours) => hours switch
    {
        <= 13 => -0.05m,
        <= 42 => -0.035m,
        <= 48 => 0m,
        <= 54 => 0.003m * (hours - 48),
        <= 60 => 0.018m + 0.0035m * (hours - 54),
        _ => 0.039m + 0.0045m * (Math.Min(hours, 240) - 60)
    };

    /// <summary>
    /// The daily rate is the base plus the per-liter rate for each liter beyond the first; for
    /// example, base 0.1, rate 0.05 and 3 liters give 0.2 per billable day.
    /// </summary>
    public static decimal StorageCostPerUnit(
        decimal basePerDay,
        decimal literPerDay,
        decimal volumeLiters,
        decimal days) =>
        days <= 0 || volumeLiters <= 0
            ? 0m
            : (basePerDay + Math.Max(volumeLiters - 1m, 0m) * literPerDay)
              * BillableStorageDays(days);

    /// <summary>
    /// Applies WB's surcharge windows for long storage instead of a
    /// flat daily multiplier. Days 61-90 are 50% more expensive, and every
    /// day after 90 costs twice the ordinary daily rate.
    /// </summary>
    public static decimal BillableStorageDays(decimal days)
    {
        if (days <= 0)
        {
            return 0m;
        }

        // 100 days bill as 60 + 30 × 1.5 + 10 × 2 = 125.
        return Math.Min(days, 60m)
               + Math.Clamp(days - 60m, 0m, 30m) * 1.5m
               + Math.Max(days - 90m, 0m) * 2m;
    }

    /// <summary>
    /// Returns the per-liter rate and the clamp bounds; any delivery type not listed falls into the
    /// last arm.
    /// </summary>
    private static (decimal ExtraLiter, decimal Minimum, decimal Maximum) DeliveryProfileFor(WbDeliveryType type) => type switch
    {
        WbDeliveryType.PickupPoint => (14m, 0m, decimal.MaxValue),
        WbDeliveryType.CargoOversized => (14m, 1000m, 3000m),
        WbDeliveryType.WbCourierSmall => (22m, 500m, 1500m),
        _ => (10m, 1000m, 3000m)
    };

    /// <summary>
    /// A zero or negative basis gives 0, so margin and ROI are 0 when the list price or unit cost
    /// is not positive.
    /// </summary>
    private static decimal Share(decimal value, decimal basis) => basis > 0 ? value / basis : 0m;
}
