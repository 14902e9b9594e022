/*
 * Turns stored Ozon daily accrual pages into per-SKU, per-month finance aggregates, plus
 * storage-charge rows and the one currency seen across them. ParseTypes builds the id-to-name
 * directory that classification depends on, and CollectCurrencyDates lists the currency and day
 * pairs for each accrual so the caller can prepare the rates Ingest asks for. Ingest reads every
 * accrual, converts amounts with the rate, and sends each accrual to Apply. Apply books amounts by
 * product, then by item fee, then as unallocated, so the accrual total always lands somewhere. A
 * BuyoutTracker shared across all pages counts not-bought-out units only after every accrual is
 * read.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Api;

/// <summary>
/// Converts raw Ozon accrual days into classified monthly aggregates.
///
/// Kept as a pure, synchronous function over already-decoded pages: the caller owns paging,
/// throttling and persistence, so this stays trivially testable.
/// </summary>
public static class OzonAccrualIngest
{
    /// <summary>Key for charges Ozon attaches to no SKU.</summary>
    public const string UnallocatedSku = "__OZON_UNALLOCATED__";

    /// <summary>
    /// Product name given to every aggregate keyed by UnallocatedSku, so those rows show a label
    /// and not the key.
    /// </summary>
    private const string UnallocatedLabel = "Удержания Ozon без SKU";

    /// <summary>
    /// Shared by every Deserialize call; case-insensitive matching lets "Accruals" and "accruals"
    /// bind alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Every key and tracker entry passes through here, so " ab12 " and "AB12" both become "AB12"
    /// and merge. Null, empty and whitespace all collapse to UnallocatedSku.
    /// </summary>
    public static string NormalizeSku(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? UnallocatedSku : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Name directory keyed by accrual type id; the last row wins for a repeated id.
    /// </summary>
    public static IReadOnlyDictionary<long, OzonAccrualTypeInfo> ParseTypes(string? payload)
    {
        // An empty payload gives an empty directory, so every id later resolves to empty type
        // info.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return new Dictionary<long, OzonAccrualTypeInfo>();
        }

        // A literal JSON null gives a null result and is replaced by an empty response. Malformed
        // JSON is not caught here, so JsonException reaches the caller.
        var response = Deserialize<OzonAccrualTypesResponse>(payload) ?? new OzonAccrualTypesResponse();
        // Rows with id 0 are dropped. For a repeated id the last row supplies both name and
        // description, and a null name or description becomes "".
        return response.AccrualTypes
            .Where(type => type.Id != 0)
            .GroupBy(type => type.Id)
            .ToDictionary(
                group => group.Key,
                group => new OzonAccrualTypeInfo(
                    group.Last().Name ?? "",
                    group.Last().Description ?? ""));
    }

    /// <summary>
    /// Uses the same currency detection and the same date parsing as Ingest for each accrual. An
    /// undetected currency is recorded as an empty code.
    /// </summary>
    public static IReadOnlyList<(string CurrencyCode, DateOnly Date)> CollectCurrencyDates(
        IEnumerable<OzonAccrualDayPayload> payloads)
    {
        // The set removes duplicates, so a currency seen on many accruals of one day appears once.
        // Enumeration order of the set, and so of the result, is not defined.
        var result = new HashSet<(string CurrencyCode, DateOnly Date)>();
        foreach (var payload in payloads)
        {
            foreach (var accrual in ReadAccruals(payload))
            {
                // Scoped to a single accrual so the rate is resolved at that same operation date.
                result.Add((
                    StoreCurrencyPolicy.DetectSingle(GetCurrencies(accrual)) ?? "",
                    ParseDate(accrual.Date, payload.FallbackDate)));
            }
        }

        return [.. result];
    }

    /// <summary>
    /// A null rate leaves amounts as they come. Otherwise every amount of an accrual is multiplied
    /// by rate(currency, operation date). The directory decides how each charge is classified.
    /// </summary>
    public static OzonAccrualIngestResult Ingest(
        IEnumerable<OzonAccrualDayPayload> payloads,
        IReadOnlyDictionary<long, OzonAccrualTypeInfo> types,
        Func<string, DateOnly, decimal>? rate = null)
    {
        var aggregates = new Dictionary<OzonFinanceKey, OzonFinanceAggregate>();
        var storageRows = new List<OzonPaidStorageRecord>();
        // Collects the single currency of each accrual, ignoring case. At the end, DetectSingle
        // over this set supplies the result's currency.
        var currencyCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One tracker spans all pages, so a returned sale on one day can offset a return-flow
        // charge for the same unit on another day.
        var tracker = new BuyoutTracker();

        foreach (var payload in payloads)
        {
            foreach (var accrual in ReadAccruals(payload))
            {
                var currency = StoreCurrencyPolicy.DetectSingle(GetCurrencies(accrual));
                if (currency is not null)
                {
                    currencyCodes.Add(currency);
                }

                var operationDate = ParseDate(accrual.Date, payload.FallbackDate);
                // A rate of 0.9 scales a 1000 amount to 900. A zero rate is replaced by 1, which
                // books the amounts unscaled and keeps them from vanishing.
                var rublesPerUnit = rate is null ? 1m : rate(currency!, operationDate);
                Apply(aggregates, accrual, operationDate, types,
                    rublesPerUnit == 0m ? 1m : rublesPerUnit, storageRows, tracker);
            }
        }

        // Runs after the loop because a return sale may be read after the return-flow charge that
        // it offsets.
        tracker.Apply(aggregates);
        return new OzonAccrualIngestResult(aggregates, storageRows, StoreCurrencyPolicy.DetectSingle(currencyCodes));
    }

    /// <summary>
    /// Books one accrual into exactly one of three paths: posting products, item fees, or the
    /// unallocated SKU. Each path ends with its booked payout equal to the accrual's signed total.
    /// </summary>
    private static void Apply(
        Dictionary<OzonFinanceKey, OzonFinanceAggregate> aggregates,
        OzonAccrual accrual,
        DateOnly operationDate,
        IReadOnlyDictionary<long, OzonAccrualTypeInfo> types,
        decimal rublesPerUnit,
        List<OzonPaidStorageRecord> storageRows,
        BuyoutTracker tracker)
    {
        var rootType = TypeOf(accrual, types);
        // Signed total for the whole accrual: positive is money to the seller, negative is a
        // charge.
        var totalSigned = Money(accrual.TotalAmount, rublesPerUnit);
        // Tracker calls ignore a blank unit number, so accruals without one never affect buyout
        // counts.
        var unitNumber = accrual.UnitNumber ?? "";

        // Storage-bucket amounts reach AddService through this sink, which records a dated storage
        // row under the normalized SKU.
        void AddStorage(string serviceName, decimal amount, string? sku)
        {
            storageRows.Add(new OzonPaidStorageRecord
            {
                Date = operationDate,
                Sku = NormalizeSku(sku),
                ServiceName = serviceName,
                Amount = amount,
            });
        }

        // Products whose SKU is null, missing or blank are skipped. A missing posting gives no
        // products, which moves the accrual on to the item-fee path.
        var products = accrual.Posting?.Products.Where(product => Sku(product.Sku).Length > 0).ToArray()
            ?? [];
        if (products.Length > 0)
        {
            var allocated = 0m;
            foreach (var product in products)
            {
                var sku = Sku(product.Sku);
                var key = KeyOf(sku, operationDate);
                var target = GetAggregate(aggregates, key);
                var commission = product.Commission ?? new OzonAccrualCommission();
                var sale = Money(commission.SaleAmount, rublesPerUnit);
                var fee = Money(commission.Commission, rublesPerUnit);
                // A zero commission, whether absent or actually 0, falls back to sale_commission.
                if (fee == 0m)
                {
                    fee = Money(commission.SaleCommission, rublesPerUnit);
                }

                AddRevenue(target, sale);
                AddUnits(target, sale, Money(commission.SellerPrice, rublesPerUnit));
                // A negative sale marks a returned unit. Inside the tracker, this clears any
                // not-bought-out count for the same unit and SKU.
                if (sale < 0m)
                {
                    tracker.TrackReturn(unitNumber, sku);
                }

                var coinvestment = Money(commission.Coinvestment, rublesPerUnit);
                target.Coinvestment += coinvestment;
                var bonus = Money(commission.Bonus, rublesPerUnit);
                // Without sale_price, realization is derived. Example: sale 1000, bonus 50 and
                // coinvestment 30 give a realization of 920. RealizationAmount then grows by 950
                // and MarketplaceDiscount by 1000 − 920 = 80.
                var realization = commission.SalePrice is null
                    ? sale - bonus - coinvestment
                    : Money(commission.SalePrice, rublesPerUnit);
                target.RealizationAmount += realization + coinvestment;
                target.MarketplaceDiscount += sale - realization;
                // Fees arrive signed negative, so a fee of −150 adds 150 to Commission.
                var commissionAmount = Expense(fee);
                target.Commission += commissionAmount;
                target.Breakdowns.Add(MarketplaceMetricBreakdownKind.Commission,
                    "Комиссия за продажу", commissionAmount);

                var services = product.Delivery?.Services ?? [];
                decimal logisticsSigned;
                // Itemised delivery services are classified one by one. Without them, the delivery
                // total is booked as generic logistics, and no storage sink is passed.
                if (services.Count > 0)
                {
                    logisticsSigned = 0m;
                    foreach (var service in services)
                    {
                        var amount = Money(service.Accrued, rublesPerUnit);
                        logisticsSigned += amount;
                        var type = TypeOf(service, types);
                        AddService(target, type, amount, (name, value) => AddStorage(name, value, sku));
                        TrackReturnFlow(tracker, type, unitNumber, sku, key, amount);
                    }
                }
                else
                {
                    logisticsSigned = Money(product.Delivery?.TotalAccrued, rublesPerUnit);
                    AddService(target, new OzonAccrualTypeInfo("Logistic", "Логистика"), logisticsSigned);
                }

                // Every part is signed. For example, 1000 + (−150) + (−80) gives a product payout
                // of 770.
                var productPayout = sale + fee + logisticsSigned;
                target.Payout += productPayout;
                allocated += productPayout;
            }

            // The rest of the accrual total goes under the root type. With a single product it
            // stays on that SKU, and with several it goes to the unallocated SKU. Example: total
            // 760 with 770 allocated books −10.
            ApplyUnallocated(products.Length == 1 ? Sku(products[0].Sku) : UnallocatedSku, totalSigned - allocated);
            return;
        }

        // This path is reached only when no product carries a SKU. Item rows without a SKU are
        // skipped in the same way.
        var itemRows = accrual.ItemFees?.Fees.Where(item => Sku(item.Sku).Length > 0).ToArray() ?? [];
        if (itemRows.Length > 0)
        {
            var allocated = 0m;
            foreach (var row in itemRows)
            {
                var sku = Sku(row.Sku);
                var key = KeyOf(sku, operationDate);
                var target = GetAggregate(aggregates, key);
                // Sums the signed fees of this SKU row, which become its payout and count toward
                // the allocated amount.
                var signed = 0m;
                foreach (var fee in row.Fees)
                {
                    var amount = Money(fee.Accrued, rublesPerUnit);
                    signed += amount;
                    var type = TypeOf(fee, types);
                    AddService(target, type, amount, (name, value) => AddStorage(name, value, sku));
                    TrackReturnFlow(tracker, type, unitNumber, sku, key, amount);
                }

                target.Payout += signed;
                allocated += signed;
            }

            ApplyUnallocated(itemRows.Length == 1 ? Sku(itemRows[0].Sku) : UnallocatedSku, totalSigned - allocated);
            return;
        }

        // With no SKU-bearing rows, the whole total lands on the unallocated SKU, and Payout is
        // added once here.
        var unallocatedKey = KeyOf(UnallocatedSku, operationDate);
        var unallocated = GetAggregate(aggregates, unallocatedKey);
        unallocated.ProductName = UnallocatedLabel;
        unallocated.Payout += totalSigned;
        // The non-item fee is classified under its own type, and the remainder goes under the root
        // type. Example: total −300 with a non-item fee of −200 books −100 under the root type.
        // Without a fee the amount is 0, so the whole total goes under the root type.
        var nonItemSigned = Money(accrual.NonItemFee?.Accrued, rublesPerUnit);
        if (accrual.NonItemFee is not null)
        {
            AddService(unallocated, TypeOf(accrual.NonItemFee, types), nonItemSigned,
                (name, value) => AddStorage(name, value, UnallocatedSku));
        }

        AddService(unallocated, rootType, totalSigned - nonItemSigned,
            (name, value) => AddStorage(name, value, UnallocatedSku));
        // This explicit return ends the third path before the local function that the first two
        // paths use.
        return;

        void ApplyUnallocated(string sku, decimal amount)
        {
            // A zero remainder is skipped, so no empty aggregate is created for the SKU.
            if (amount == 0m)
            {
                return;
            }

            var target = GetAggregate(aggregates, KeyOf(sku, operationDate));
            if (sku == UnallocatedSku)
            {
                target.ProductName = UnallocatedLabel;
            }

            target.Payout += amount;
            AddService(target, rootType, amount, (name, value) => AddStorage(name, value, sku));
        }
    }

    /// <summary>
    /// Only negative amounts whose type the classifier calls return flow mark a unit as possibly
    /// not bought out.
    /// </summary>
    private static void TrackReturnFlow(
        BuyoutTracker tracker,
        OzonAccrualTypeInfo type,
        string unitNumber,
        string sku,
        OzonFinanceKey key,
        decimal signedAmount)
    {
        if (signedAmount < 0m && OzonAccrualClassifier.IsReturnFlow(type.Name, type.Description))
        {
            tracker.TrackReturnFlow(unitNumber, sku, key);
        }
    }

    /// <summary>
    /// Aggregates are grouped by month, so every operation day within a month shares one aggregate
    /// per SKU.
    /// </summary>
    private static OzonFinanceKey KeyOf(string sku, DateOnly operationDate) =>
        new(NormalizeSku(sku), operationDate.Year, operationDate.Month);

    /// <summary>
    /// Creates the aggregate the first time a key is seen. Afterwards, callers add to the same
    /// instance in place.
    /// </summary>
    private static OzonFinanceAggregate GetAggregate(
        Dictionary<OzonFinanceKey, OzonFinanceAggregate> aggregates,
        OzonFinanceKey key)
    {
        if (!aggregates.TryGetValue(key, out var aggregate))
        {
            aggregate = new OzonFinanceAggregate();
            aggregates[key] = aggregate;
        }

        return aggregate;
    }

    /// <summary>
    /// Returns keep their negative sign in ReturnRevenue. HasAccruals turns true on any nonzero
    /// sale and never turns back to false.
    /// </summary>
    private static void AddRevenue(OzonFinanceAggregate aggregate, decimal amount)
    {
        if (amount > 0m)
        {
            aggregate.OrderRevenue += amount;
        }
        else if (amount < 0m)
        {
            aggregate.ReturnRevenue += amount;
        }

        aggregate.HasAccruals |= amount != 0m;
    }

    /// <summary>
    /// Units are the rounded size of sale divided by seller price, at least 1. A sale of 2990 at a
    /// price of 1000 gives 2.99, which rounds to 3. A sale of −500 at 1000 gives 0.5, which rounds
    /// away from zero to 1 returned unit. A zero seller price counts as 1.
    /// </summary>
    private static void AddUnits(OzonFinanceAggregate aggregate, decimal saleAmount, decimal sellerPrice)
    {
        if (saleAmount == 0m)
        {
            return;
        }

        var units = sellerPrice == 0m
            ? 1
            : Math.Max(1, (int)Math.Round(Math.Abs(saleAmount / sellerPrice), MidpointRounding.AwayFromZero));
        if (saleAmount > 0m)
        {
            aggregate.SoldUnits += units;
        }
        else
        {
            aggregate.ReturnedUnits += units;
        }
    }

    /// <param name="storageSink">
    /// Receives the display name and expense of every Storage-bucket amount; null where no
    /// storage row is wanted.
    /// </param>
    private static void AddService(
        OzonFinanceAggregate aggregate,
        OzonAccrualTypeInfo type,
        decimal signedAmount,
        Action<string, decimal>? storageSink = null)
    {
        // Zero amounts add nothing, not even a breakdown line.
        if (signedAmount == 0m)
        {
            return;
        }

        var expense = Expense(signedAmount);
        var displayName = OzonAccrualClassifier.DisplayName(type.Name, type.Description);
        // A matched bucket returns early. Unmatched types fall through to the compensation and
        // utilization checks and then to OtherExpenses.
        switch (OzonAccrualClassifier.Classify(type.Name, type.Description))
        {
            case OzonAccrualBucket.Commission:
                aggregate.Commission += expense;
                aggregate.Breakdowns.Add(MarketplaceMetricBreakdownKind.Commission, displayName, expense);
                return;
            case OzonAccrualBucket.Acquiring:
                aggregate.Acquiring += expense;
                aggregate.Breakdowns.Add(MarketplaceMetricBreakdownKind.Acquiring, displayName, expense);
                return;
            case OzonAccrualBucket.DeliveryLogistics:
                aggregate.Logistics += expense;
                aggregate.DeliveryLogistics += expense;
                aggregate.Breakdowns.Add(MarketplaceMetricBreakdownKind.Logistics, displayName, expense);
                return;
            case OzonAccrualBucket.ReturnLogistics:
                aggregate.Logistics += expense;
                aggregate.ReturnLogistics += expense;
                aggregate.Breakdowns.Add(MarketplaceMetricBreakdownKind.Logistics, displayName, expense);
                return;
            case OzonAccrualBucket.Storage:
                aggregate.Storage += expense;
                storageSink?.Invoke(displayName, expense);
                aggregate.Breakdowns.Add(MarketplaceMetricBreakdownKind.Storage, displayName, expense);
                return;
            case OzonAccrualBucket.Advertising:
                aggregate.Advertising += expense;
                aggregate.Breakdowns.Add(MarketplaceMetricBreakdownKind.Advertising, displayName, expense);
                return;
        }

        // Only the positive part counts as compensation. The same amount still reaches
        // OtherExpenses below as a negative expense, so a payment of 200 adds 200 to Compensation
        // and −200 to OtherExpenses.
        if (OzonAccrualClassifier.IsCompensation(type.Name, type.Description))
        {
            var payment = Math.Max(0m, signedAmount);
            aggregate.Compensation += payment;

            if (OzonAccrualClassifier.IsPointsCompensation(type.Name, type.Description))
            {
                aggregate.CompensationWithPoints += payment;
            }
            else
            {
                aggregate.CompensationWithoutPoints += payment;
            }
        }

        // Each negative utilization charge counts as one unit, whatever its size.
        if (OzonAccrualClassifier.IsUtilization(type.Name, type.Description))
        {
            aggregate.UtilizationDeduction += expense;
            aggregate.UtilizationUnits += signedAmount < 0m ? 1m : 0m;
        }

        // Every unbucketed amount ends here, including compensation and utilization amounts, so
        // the Deductions breakdown matches OtherExpenses.
        aggregate.OtherExpenses += expense;
        aggregate.Breakdowns.Add(MarketplaceMetricBreakdownKind.Deductions, displayName, expense);
    }

    /// <summary>
    /// A blank page, or one that fails to parse, yields no accruals, so the remaining pages are
    /// still ingested.
    /// </summary>
    private static IEnumerable<OzonAccrual> ReadAccruals(OzonAccrualDayPayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Json))
        {
            return [];
        }

        try
        {
            return Deserialize<OzonAccrualByDayResponse>(payload.Json)?.Accruals ?? [];
        }
        catch (JsonException)
        {
            // An unreadable stored page must not block the days that do read.
            return [];
        }
    }

    private static T? Deserialize<T>(string payload)
    {
        return JsonSerializer.Deserialize<T>(payload, JsonOptions);
    }

    /// <summary>
    /// Empty info for unknown ids: the operation still stands without a name.
    /// </summary>
    private static OzonAccrualTypeInfo TypeOf(
        OzonAccrual accrual,
        IReadOnlyDictionary<long, OzonAccrualTypeInfo> types) =>
        TypeOf(accrual.TypeId != 0 ? accrual.TypeId : accrual.AccrualId, types);

    /// <summary>
    /// A zero type_id, which is also what an absent one reads as, falls back to accrual_id before
    /// the directory lookup.
    /// </summary>
    private static OzonAccrualTypeInfo TypeOf(
        OzonAccrualFee fee,
        IReadOnlyDictionary<long, OzonAccrualTypeInfo> types) =>
        TypeOf(fee.TypeId != 0 ? fee.TypeId : fee.AccrualId, types);

    /// <summary>
    /// An id missing from the directory gives empty name and description, and classification then
    /// works from those empty strings.
    /// </summary>
    private static OzonAccrualTypeInfo TypeOf(long id, IReadOnlyDictionary<long, OzonAccrualTypeInfo> types) =>
        types.TryGetValue(id, out var info) ? info : new OzonAccrualTypeInfo("", "");

    /// <summary>
    /// Yields every currency field of the accrual, including nulls. Deciding on a single currency
    /// is left to StoreCurrencyPolicy.
    /// </summary>
    private static IEnumerable<string?> GetCurrencies(OzonAccrual accrual)
    {
        yield return accrual.TotalAmount?.Currency;
        foreach (var product in accrual.Posting?.Products ?? [])
        {
            yield return product.Commission?.SaleAmount?.Currency;
            yield return product.Commission?.Commission?.Currency;
            yield return product.Commission?.SaleCommission?.Currency;
            yield return product.Delivery?.TotalAccrued?.Currency;
            foreach (var service in product.Delivery?.Services ?? [])
            {
                yield return service.Accrued?.Currency;
            }
        }

        foreach (var item in accrual.ItemFees?.Fees ?? [])
        {
            foreach (var fee in item.Fees)
            {
                yield return fee.Accrued?.Currency;
            }
        }

        yield return accrual.NonItemFee?.Accrued?.Currency;
    }

    /// <summary>
    /// A missing money object counts as 0. Otherwise the amount is parsed and multiplied by the
    /// rate.
    /// </summary>
    private static decimal Money(OzonMoney? money, decimal rublesPerUnit)
    {
        return money is null ? 0m : ParseDecimal(money.Amount) * rublesPerUnit;
    }

    /// <summary>
    /// Turns signed cash flow into a positive expense: a charge of −80 becomes an expense of 80,
    /// and a credit becomes a negative expense.
    /// </summary>
    private static decimal Expense(decimal signedValue)
    {
        return -signedValue;
    }

    /// <summary>
    /// SKUs may arrive as JSON numbers or strings. The number 12345 and the string " 12345 " both
    /// give "12345", and null or absent gives "".
    /// </summary>
    private static string Sku(JsonElement sku)
    {
        return sku.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? ""
            : sku.ToString().Trim();
    }

    /// <summary>
    /// Dates without an offset are read as UTC; the operation day is the UTC calendar day.
    /// </summary>
    private static DateOnly ParseDate(string? value, DateOnly fallback)
    {
        // Text that is missing or unparseable uses the page's fallback day. An offset time is
        // converted to UTC first, so an early-morning time at +03:00 lands on the previous UTC
        // day.
        return string.IsNullOrWhiteSpace(value)
            || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment)
                ? fallback
                : DateOnly.FromDateTime(moment.UtcDateTime);
    }

    private static decimal ParseDecimal(JsonElement value)
    {
        // Numeric JSON is read directly. Otherwise the raw text is parsed with invariant culture,
        // so "1234.50" gives 1234.50, and anything unparseable counts as 0.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
        {
            return number;
        }

        return !decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number)
            ? 0m
            : number;
    }

    /// <summary>
    /// True when the payload is an object carrying an `accruals` array.
    /// </summary>
    public static bool HasAccrualArray(string payload)
    {
        // Malformed JSON gives false and no exception.
        try
        {
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("accruals", out var array)
                && array.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only the accruals whose day is in the given dates. The filter runs on the raw
    /// element so unknown accrual fields survive.
    /// </summary>
    public static string SelectDates(OzonAccrualDayPayload payload, IReadOnlySet<DateOnly> dates)
    {
        // Rows without a date field use the page's fallback day. A root object without an accruals
        // array gives an empty array.
        using var document = JsonDocument.Parse(payload.Json);
        var accruals = document.RootElement.TryGetProperty("accruals", out var array)
            && array.ValueKind == JsonValueKind.Array
                ? array.EnumerateArray()
                    .Where(row => dates.Contains(ParseDate(
                        row.TryGetProperty("date", out var date) ? date.GetString() : null,
                        payload.FallbackDate)))
                    .ToArray()
                : [];
        // Serialising happens before the document is disposed; the selected elements point into it
        // and would be unusable afterward. Only accruals is written, so other root fields such as
        // last_id are not carried over.
        return JsonSerializer.Serialize(new { accruals });
    }

    /// <summary>
    /// Counts a unit as not bought out when a return-flow charge was seen for it but no returned
    /// sale; the month of the first return-flow charge carries the count.
    /// </summary>
    private sealed class BuyoutTracker
    {
        /// <summary>
        /// Unit and SKU pairs that had a negative sale, meaning the return reached the seller.
        /// </summary>
        private readonly HashSet<(string UnitNumber, string Sku)> _returnedUnits = [];
        /// <summary>
        /// Unit and SKU pairs with a return-flow charge, mapped to the key where it was first seen.
        /// TryAdd keeps that first key.
        /// </summary>
        private readonly Dictionary<(string UnitNumber, string Sku), OzonFinanceKey> _returnFlow = [];

        public void TrackReturn(string unitNumber, string sku)
        {
            if (!string.IsNullOrWhiteSpace(unitNumber))
            {
                _returnedUnits.Add((unitNumber.Trim(), NormalizeSku(sku)));
            }
        }

        public void TrackReturnFlow(string unitNumber, string sku, OzonFinanceKey key)
        {
            if (!string.IsNullOrWhiteSpace(unitNumber))
            {
                _returnFlow.TryAdd((unitNumber.Trim(), NormalizeSku(sku)), key);
            }
        }

        /// <summary>
        /// Each unit with a return-flow charge but no returned sale adds one NotBuyoutUnits to the
        /// aggregate of its first return-flow month.
        /// </summary>
        public void Apply(Dictionary<OzonFinanceKey, OzonFinanceAggregate> aggregates)
        {
            foreach (var (unit, key) in _returnFlow)
            {
                if (!_returnedUnits.Contains(unit))
                {
                    if (aggregates.TryGetValue(key, out var aggregate))
                    {
                        aggregate.NotBuyoutUnits += 1;
                    }
                }
            }
        }
    }

    // Shapes of the accrual API responses.
    private sealed record OzonAccrualTypesResponse
    {
        [JsonPropertyName("accrual_types")]
        public List<OzonAccrualTypeRow> AccrualTypes { get; init; } = [];
    }

    private sealed record OzonAccrualTypeRow
    {
        [JsonPropertyName("id")]
        public long Id { get; init; }

        [JsonPropertyName("name")]
        public string? Name { get; init; }

        [JsonPropertyName("description")]
        public string? Description { get; init; }
    }

    private sealed record OzonAccrualByDayResponse
    {
        [JsonPropertyName("accruals")]
        public List<OzonAccrual> Accruals { get; init; } = [];

        [JsonPropertyName("last_id")]
        public string? LastId { get; init; }
    }

    private sealed record OzonAccrual
    {
        /// <summary>
        /// An absent type_id reads as 0, which makes the lookup fall back to accrual_id.
        /// </summary>
        [JsonPropertyName("type_id")]
        public long TypeId { get; init; }

        [JsonPropertyName("accrual_id")]
        public long AccrualId { get; init; }

        [JsonPropertyName("date")]
        public string? Date { get; init; }

        [JsonPropertyName("unit_number")]
        public string? UnitNumber { get; init; }

        [JsonPropertyName("accrued_category")]
        public string? AccruedCategory { get; init; }

        [JsonPropertyName("total_amount")]
        public OzonMoney? TotalAmount { get; init; }

        [JsonPropertyName("posting")]
        public OzonAccrualPosting? Posting { get; init; }

        [JsonPropertyName("item_fees")]
        public OzonAccrualItemFees? ItemFees { get; init; }

        [JsonPropertyName("non_item_fee")]
        public OzonAccrualFee? NonItemFee { get; init; }
    }

    private sealed record OzonAccrualPosting
    {
        [JsonPropertyName("products")]
        public List<OzonAccrualProduct> Products { get; init; } = [];
    }

    private sealed record OzonAccrualProduct
    {
        /// <summary>
        /// Kept as JsonElement so both numeric and string SKUs deserialize. Sku() normalizes them
        /// to text.
        /// </summary>
        [JsonPropertyName("sku")]
        public JsonElement Sku { get; init; }

        [JsonPropertyName("commission")]
        public OzonAccrualCommission? Commission { get; init; }

        [JsonPropertyName("delivery")]
        public OzonAccrualDelivery? Delivery { get; init; }
    }

    private sealed record OzonAccrualCommission
    {
        [JsonPropertyName("commission")]
        public OzonMoney? Commission { get; init; }

        [JsonPropertyName("sale_commission")]
        public OzonMoney? SaleCommission { get; init; }

        [JsonPropertyName("sale_amount")]
        public OzonMoney? SaleAmount { get; init; }

        [JsonPropertyName("seller_price")]
        public OzonMoney? SellerPrice { get; init; }

        [JsonPropertyName("sale_price")]
        public OzonMoney? SalePrice { get; init; }

        [JsonPropertyName("coinvestment")]
        public OzonMoney? Coinvestment { get; init; }

        [JsonPropertyName("bonus")]
        public OzonMoney? Bonus { get; init; }
    }

    private sealed record OzonAccrualDelivery
    {
        [JsonPropertyName("services")]
        public List<OzonAccrualFee> Services { get; init; } = [];

        [JsonPropertyName("total_accrued")]
        public OzonMoney? TotalAccrued { get; init; }
    }

    private sealed record OzonAccrualItemFees
    {
        [JsonPropertyName("fees")]
        public List<OzonAccrualItemFee> Fees { get; init; } = [];
    }

    private sealed record OzonAccrualItemFee
    {
        [JsonPropertyName("sku")]
        public JsonElement Sku { get; init; }

        [JsonPropertyName("fees")]
        public List<OzonAccrualFee> Fees { get; init; } = [];
    }

    private sealed record OzonAccrualFee
    {
        [JsonPropertyName("type_id")]
        public long TypeId { get; init; }

        [JsonPropertyName("accrual_id")]
        public long AccrualId { get; init; }

        [JsonPropertyName("accrued")]
        public OzonMoney? Accrued { get; init; }
    }

    private sealed record OzonMoney
    {
        /// <summary>
        /// Kept as JsonElement so both numbers and numeric strings bind. ParseDecimal reads either
        /// form.
        /// </summary>
        [JsonPropertyName("amount")]
        public JsonElement Amount { get; init; }

        [JsonPropertyName("currency")]
        public string? Currency { get; init; }
    }
}
