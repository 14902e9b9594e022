/*
 * Computes the per-order economics of a marketplace sale, plus batch ("party") totals, five price
 * scenarios, a break-even price and a target-margin price. Calculate runs CalculateCore for the
 * base price, adds batch figures, then reruns CalculateCore once per scenario price. Inside
 * CalculateCore, SolvePrice finds the two special prices, using either a closed formula or
 * bisection over CalculateAtPrice. Every rate goes through Rate, which clamps it to 0–1, and every
 * money input is floored at zero. The only shared state is the read-only scenario array.
 */
using System;
using System.Linq;

namespace SelmeBex.Domain.Profitability
{
    /// <summary>
    /// Единый калькулятор юнит-экономики; все денежные значения — в рублях одного заказа.
    /// </summary>
    public sealed class UnitEconomicsCalculator
    {
        /// <summary>
        /// Adds batch totals and scenarios to the core result. For example, 100 units at cost 200
        /// with a 0.05 purchase commission, delivery 10 and packaging 5 give 225 per unit. That
        /// makes 22500, plus fixed costs 1000, so 23500. A reserve rate of 0.1 adds 2350, giving a
        /// PartyBudget of 25850.
        /// </summary>
        public UnitEconomicsResult Calculate(UnitEconomicsInput input)
        {
            var core = CalculateCore(input);
            // A negative batch quantity counts as zero, so the batch totals become zero or just
            // the fixed costs.
            int partyQuantity = Math.Max(0, input.PartyQuantity);
            decimal partyPurchasePerUnit = Math.Max(0m, input.UnitCost) * (1m + Rate(input.PurchaseCommissionRate))
                + Math.Max(0m, input.PurchaseDeliveryPerUnit)
                + Math.Max(0m, input.PackagingPerUnit);
            decimal partyBudget = partyQuantity * partyPurchasePerUnit + Math.Max(0m, input.PartyFixedCosts);
            decimal partyReserve = partyBudget * Rate(input.PartyReserveRate);
            // Profit is per bought-out unit, not per order, because each unit in the batch is
            // meant to be sold.
            decimal partyProfit = core.ProfitPerSale * partyQuantity;

            // OrdersNeededForParty divides quantity by the buyout rate. For example, 100 units at
            // 0.8 buyout need 125 orders. A zero buyout rate yields 0 instead of dividing by zero.
            return core with
            {
                PartyBudget = partyBudget + partyReserve,
                PartyReserve = partyReserve,
                PartyExpectedRevenue = core.SellerPrice * partyQuantity,
                PartyExpectedProfit = partyProfit,
                OrdersNeededForParty = core.BuyoutRate > 0m ? partyQuantity / core.BuyoutRate : 0m,
                Scenarios = ScenarioChanges.Select(change =>
                {
                    // Each scenario reruns the full core calculation, including both price solves,
                    // at the shifted list price. For example, 1000 with a change of -0.20 becomes
                    // 800. Only the price, profit, margin and ROI fields are copied out.
                    var scenario = CalculateCore(input with
                    {
                        ListPrice = Math.Max(0m, input.ListPrice * (1m + change))
                    });

                    return new UnitEconomicsScenario
                    {
                        PriceChangeRate = change,
                        ListPrice = scenario.ListPrice,
                        BuyerPrice = scenario.BuyerPrice,
                        ProfitPerOrder = scenario.ProfitPerOrder,
                        ProfitPerSale = scenario.ProfitPerSale,
                        Margin = scenario.Margin,
                        Roi = scenario.Roi
                    };
                }).ToArray()
            };
        }

        /// <summary>
        /// Relative list-price shifts for the scenarios. The 0 entry reproduces the base price.
        /// </summary>
        private static readonly decimal[] ScenarioChanges = { -0.20m, -0.10m, 0m, 0.10m, 0.20m };

        /// <summary>
        /// Values are expectations per placed order: revenue and cost of goods are weighted by the
        /// buyout rate. For example, list price 1000 with a 0.1 seller discount gives a seller
        /// price of 900, and a buyout of 0.8 gives an expected revenue of 720.
        /// </summary>
        private static CoreResult CalculateCore(UnitEconomicsInput input)
        {
            decimal listPrice = Math.Max(0m, input.ListPrice);
            decimal unitCost = Math.Max(0m, input.UnitCost);
            decimal sellerDiscount = Rate(input.SellerDiscountRate);
            decimal marketplaceDiscount = Rate(input.MarketplaceDiscountRate);
            decimal buyoutRate = Rate(input.BuyoutRate);
            decimal commissionRate = Rate(input.CommissionRate);
            decimal acquiringRate = Rate(input.AcquiringRate);
            decimal targetMarginRate = Rate(input.TargetMarginRate);

            decimal sellerPrice = listPrice * (1m - sellerDiscount);
            // The buyer price is only reported. Revenue and deductions are based on the seller
            // price, and the marketplace discount only affects VAT and the Income tax base.
            decimal buyerPrice = sellerPrice * (1m - marketplaceDiscount);
            decimal expectedRevenue = sellerPrice * buyoutRate;
            decimal afterMarketplaceDiscountRevenue = expectedRevenue * (1m - marketplaceDiscount);
            decimal percentageDeductions = expectedRevenue * (commissionRate + acquiringRate);

            // The batch fixed costs are spread over the batch quantity when it is positive. With
            // 1000 in fixed costs and 100 units, that adds 10 per unit.
            decimal purchasePerUnit = unitCost * (1m + Rate(input.PurchaseCommissionRate))
                + Math.Max(0m, input.PurchaseDeliveryPerUnit)
                + Math.Max(0m, input.PackagingPerUnit)
                + (input.PartyQuantity > 0 ? Math.Max(0m, input.PartyFixedCosts) / input.PartyQuantity : 0m);
            // Purchase and defect costs apply only to the bought-out share, so a 0.8 buyout
            // carries 80% of the unit cost.
            decimal costOfGoods = purchasePerUnit * buyoutRate;
            decimal defectCost = purchasePerUnit * Rate(input.DefectRate) * buyoutRate;

            // Forward logistics is charged on every order. Return logistics applies only to the
            // share not bought out: forward 50 and return 40 at 0.8 buyout give 50 + 8 = 58.
            decimal deliveredLogistics = Math.Max(0m, input.ForwardLogistics)
                + Math.Max(0m, input.ReturnLogistics) * (1m - buyoutRate);
            decimal variableServices = Math.Max(0m, input.StoragePerOrder)
                + expectedRevenue * Rate(input.StorageRate);
            decimal acceptanceAndSupplies = Math.Max(0m, input.AcceptancePerOrder)
                + expectedRevenue * Rate(input.AcceptanceRate);
            decimal advertising = Math.Max(0m, input.AdvertisingPerOrder)
                + expectedRevenue * Rate(input.AdvertisingRate);
            decimal otherCosts = Math.Max(0m, input.OtherCostsPerOrder)
                + expectedRevenue * Rate(input.OtherCostsRate);
            decimal nonCommissionMarketplaceDeductions = deliveredLogistics
                + variableServices
                + acceptanceAndSupplies
                + advertising
                + otherCosts;

            decimal vatRate = Rate(input.VatRate);
            // VAT is extracted from a VAT-inclusive amount. For example, 720 at a rate of 0.2
            // gives 720 × 0.2 / 1.2 = 120.
            decimal vatPerOrder = vatRate == 0m
                ? 0m
                : afterMarketplaceDiscountRevenue * vatRate / (1m + vatRate);
            decimal taxableBase;
            // The taxable base depends on the mode. Income uses revenue after the marketplace
            // discount, minus VAT. IncomeMinusExpenses also subtracts every cost. PaymentToAccount
            // subtracts marketplace deductions but not VAT. Any other mode uses plain revenue
            // minus VAT.
            switch (input.TaxMode)
            {
                case TaxCalculationMode.Income:
                    taxableBase = afterMarketplaceDiscountRevenue - vatPerOrder;
                    break;
                case TaxCalculationMode.IncomeMinusExpenses:
                    taxableBase = expectedRevenue
                        - vatPerOrder
                        - percentageDeductions
                        - costOfGoods
                        - defectCost
                        - nonCommissionMarketplaceDeductions;
                    break;
                case TaxCalculationMode.NoTax:
                    taxableBase = 0m;
                    break;
                case TaxCalculationMode.PaymentToAccount:
                    taxableBase = expectedRevenue - percentageDeductions - nonCommissionMarketplaceDeductions;
                    break;
                default:
                    taxableBase = expectedRevenue - vatPerOrder;
                    break;
            }

            // A negative base, such as a loss under IncomeMinusExpenses, is floored at zero so
            // that tax never becomes a credit.
            decimal usnPerOrder = input.TaxMode == TaxCalculationMode.NoTax
                ? 0m
                : Math.Max(0m, taxableBase) * Rate(input.TaxRate);
            decimal taxPerOrder = vatPerOrder + usnPerOrder;
            // VAT and the second tax are grouped with commission and acquiring as marketplace
            // deductions in the reported figure.
            decimal totalMarketplaceDeductions = percentageDeductions + taxPerOrder;
            decimal profitPerOrder = expectedRevenue
                - totalMarketplaceDeductions
                - costOfGoods
                - defectCost
                - nonCommissionMarketplaceDeductions;
            // Converts back to profit per bought-out unit. For example, 72 per order at 0.8 buyout
            // gives 90 per sale.
            decimal profitPerSale = buyoutRate > 0m ? profitPerOrder / buyoutRate : 0m;
            // Margin is measured against expected revenue and ROI against cost of goods. Divide
            // returns 0 when the denominator is zero.
            decimal margin = Divide(profitPerOrder, expectedRevenue);
            decimal roi = Divide(profitPerOrder, costOfGoods);

            decimal breakEvenPrice = SolvePrice(input, 0m);
            decimal targetPrice = SolvePrice(input, targetMarginRate);
            // Advertising is already included in the profit, so profit plus advertising is the
            // advertising spend at which profit would reach zero, floored at zero.
            decimal maxAdvertisingPerOrder = Math.Max(0m, profitPerOrder + advertising);

            return new CoreResult
            {
                ListPrice = listPrice,
                BuyoutRate = buyoutRate,
                SellerPrice = sellerPrice,
                BuyerPrice = buyerPrice,
                ExpectedRevenuePerOrder = expectedRevenue,
                MarketplaceDeductionsPerOrder = totalMarketplaceDeductions,
                CostOfGoodsPerOrder = costOfGoods,
                DefectCostPerOrder = defectCost,
                LogisticsPerOrder = deliveredLogistics,
                VatPerOrder = vatPerOrder,
                UsnPerOrder = usnPerOrder,
                TaxPerOrder = taxPerOrder,
                ProfitPerOrder = profitPerOrder,
                ProfitPerSale = profitPerSale,
                Margin = margin,
                Roi = roi,
                BreakEvenListPrice = breakEvenPrice,
                TargetMarginListPrice = targetPrice,
                MaximumAdvertisingPerOrder = maxAdvertisingPerOrder
            };
        }

        /// <summary>
        /// Finds the lowest list price at which profit per order reaches targetMargin × expected
        /// revenue. A target of 0 gives the break-even price. It returns 0 when no price can work
        /// or none is found.
        /// </summary>
        private static decimal SolvePrice(UnitEconomicsInput input, decimal targetMargin)
        {
            decimal Score(decimal price)
            {
                var result = CalculateAtPrice(input, price);
                decimal targetProfit = result.ExpectedRevenuePerOrder * targetMargin;
                return result.ProfitPerOrder - targetProfit;
            }

            decimal buyoutRate = Rate(input.BuyoutRate);
            decimal sellerRate = 1m - Rate(input.SellerDiscountRate);
            // With no buyout or a full seller discount, revenue is zero at every price, so no
            // price can meet the target.
            if (buyoutRate == 0m || sellerRate == 0m)
            {
                return 0m;
            }

            // When none of these rates are set and the mode is Income, every price-dependent cost
            // is a fixed share of revenue, so profit is linear in price and can be solved
            // directly.
            bool hasNoVariability = Rate(input.VatRate) == 0m
                && Rate(input.DefectRate) == 0m
                && Rate(input.StorageRate) == 0m
                && Rate(input.AcceptanceRate) == 0m
                && Rate(input.AdvertisingRate) == 0m
                && Rate(input.OtherCostsRate) == 0m;

            if (hasNoVariability
                && input.TaxMode == TaxCalculationMode.Income)
            {
                // The share of revenue left after commission, acquiring, tax on the discounted
                // base and the target margin. For example, 1 - 0.15 - 0.015 - 0.06 - 0 = 0.775.
                // With buyout 0.8, a seller rate of 0.9 and fixed costs of 300, this gives 300 /
                // 0.558 ≈ 537.63.
                decimal variableRate = 1m
                    - Rate(input.CommissionRate)
                    - Rate(input.AcquiringRate)
                    - Rate(input.TaxRate) * (1m - Rate(input.MarketplaceDiscountRate))
                    - targetMargin;
                decimal multiplier = buyoutRate * sellerRate * variableRate;
                decimal fixedPerOrder = (Math.Max(0m, input.UnitCost)
                        * (1m + Rate(input.PurchaseCommissionRate))
                    + Math.Max(0m, input.PurchaseDeliveryPerUnit)
                    + Math.Max(0m, input.PackagingPerUnit)
                    + (input.PartyQuantity > 0 ? Math.Max(0m, input.PartyFixedCosts) / input.PartyQuantity : 0m))
                    * buyoutRate
                    + Math.Max(0m, input.ForwardLogistics)
                    + Math.Max(0m, input.ReturnLogistics) * (1m - buyoutRate)
                    + Math.Max(0m, input.StoragePerOrder)
                    + Math.Max(0m, input.AcceptancePerOrder)
                    + Math.Max(0m, input.AdvertisingPerOrder)
                    + Math.Max(0m, input.OtherCostsPerOrder);
                // A multiplier of zero or below means each extra ruble of price adds no margin, so
                // there is no solution.
                return multiplier > 0m ? fixedPerOrder / multiplier : 0m;
            }

            // Bisection. The upper bound starts at the current list price, or at 1, and doubles up
            // to 32 times until it meets the target. From then on, high always scores
            // non-negative.
            decimal low = 0m;
            decimal high = Math.Max(1m, input.ListPrice);
            for (int i = 0; i < 32 && Score(high) < 0m; i++)
            {
                high *= 2m;
            }

            if (Score(high) < 0m)
            {
                return 0m;
            }

            // Eighty halvings of the interval. The result is the upper bound, rounded to 4
            // decimals, so it sits at or just above the target.
            for (int i = 0; i < 80; i++)
            {
                decimal middle = (low + high) / 2m;
                if (Score(middle) >= 0m)
                {
                    high = middle;
                }
                else
                {
                    low = middle;
                }
            }

            return decimal.Round(high, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Значения экономики на заданной цене — без полных сценариев; используется только при подборе цены.
        /// </summary>
        private static UnitEconomicsResult CalculateAtPrice(UnitEconomicsInput input, decimal listPrice)
        {
            // This repeats CalculateCore's formulas without solving for prices, because Score
            // calling CalculateCore would call SolvePrice again without end. Changes to the core
            // formulas must be mirrored here.
            var candidate = input with { ListPrice = Math.Max(0m, listPrice) };
            decimal sellerPrice = candidate.ListPrice * (1m - Rate(candidate.SellerDiscountRate));
            decimal buyoutRate = Rate(candidate.BuyoutRate);
            decimal expectedRevenue = sellerPrice * buyoutRate;
            decimal afterMarketplaceDiscountRevenue = expectedRevenue * (1m - Rate(candidate.MarketplaceDiscountRate));
            decimal percentageDeductions = expectedRevenue * (Rate(candidate.CommissionRate) + Rate(candidate.AcquiringRate));
            decimal purchasePerUnit = Math.Max(0m, candidate.UnitCost) * (1m + Rate(candidate.PurchaseCommissionRate))
                + Math.Max(0m, candidate.PurchaseDeliveryPerUnit)
                + Math.Max(0m, candidate.PackagingPerUnit)
                + (candidate.PartyQuantity > 0 ? Math.Max(0m, candidate.PartyFixedCosts) / candidate.PartyQuantity : 0m);
            decimal costOfGoods = purchasePerUnit * buyoutRate;
            decimal defectCost = purchasePerUnit * Rate(candidate.DefectRate) * buyoutRate;
            decimal nonCommissionMarketplaceDeductions = Math.Max(0m, candidate.ForwardLogistics)
                    + Math.Max(0m, candidate.ReturnLogistics) * (1m - buyoutRate)
                    + Math.Max(0m, candidate.StoragePerOrder)
                    + expectedRevenue * Rate(candidate.StorageRate)
                    + Math.Max(0m, candidate.AcceptancePerOrder)
                    + expectedRevenue * Rate(candidate.AcceptanceRate)
                    + Math.Max(0m, candidate.AdvertisingPerOrder)
                    + expectedRevenue * Rate(candidate.AdvertisingRate)
                    + Math.Max(0m, candidate.OtherCostsPerOrder)
                    + expectedRevenue * Rate(candidate.OtherCostsRate);

            decimal vatRate = Rate(candidate.VatRate);
            decimal vatPerOrder = vatRate == 0m
                ? 0m
                : afterMarketplaceDiscountRevenue * vatRate / (1m + vatRate);

            decimal taxableBase;
            switch (candidate.TaxMode)
            {
                case TaxCalculationMode.Income:
                    taxableBase = afterMarketplaceDiscountRevenue - vatPerOrder;
                    break;
                case TaxCalculationMode.IncomeMinusExpenses:
                    taxableBase = expectedRevenue - vatPerOrder - percentageDeductions
                        - costOfGoods - defectCost - nonCommissionMarketplaceDeductions;
                    break;
                case TaxCalculationMode.NoTax:
                    taxableBase = 0m;
                    break;
                case TaxCalculationMode.PaymentToAccount:
                    taxableBase = expectedRevenue - percentageDeductions - nonCommissionMarketplaceDeductions;
                    break;
                default:
                    taxableBase = expectedRevenue - vatPerOrder;
                    break;
            }

            decimal usnPerOrder = candidate.TaxMode == TaxCalculationMode.NoTax
                ? 0m
                : Math.Max(0m, taxableBase) * Rate(candidate.TaxRate);

            // This is the same profit as CalculateCore: revenue minus percentage deductions, both
            // taxes, goods, defects and the other marketplace costs.
            decimal profitPerOrder = expectedRevenue - percentageDeductions
                - vatPerOrder - usnPerOrder - costOfGoods - defectCost - nonCommissionMarketplaceDeductions;

            return new UnitEconomicsResult
            {
                ExpectedRevenuePerOrder = expectedRevenue,
                ProfitPerOrder = profitPerOrder
            };
        }

        /// <summary>
        /// Rates are fractions, so 1.5 becomes 1 and -0.1 becomes 0. This keeps factors such as 1 -
        /// rate non-negative.
        /// </summary>
        private static decimal Rate(decimal value) => Math.Clamp(value, 0m, 1m);

        private static decimal Divide(decimal numerator, decimal denominator)
            => denominator == 0m ? 0m : numerator / denominator;

        /// <summary>
        /// Carries the clamped list price and buyout rate that Calculate needs for batch revenue,
        /// order counts and scenarios. Calculate returns it through a with-expression as a
        /// UnitEconomicsResult.
        /// </summary>
        private sealed record CoreResult : UnitEconomicsResult
        {
            public decimal ListPrice { get; init; }

            public decimal BuyoutRate { get; init; }
        }
    }
}
