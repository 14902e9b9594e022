using System.Linq;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Rebuilds the Ozon profitability inputs and paid storage rows of a period snapshot
/// from its raw finance payloads and the snapshot's frozen currency rates.
/// </summary>
public static class OzonSnapshotRebuilder
{
    /// <summary>
    /// True when the snapshot is an Ozon snapshot whose finance payloads all carry an
    /// accrual array and every currency/date pair in them resolves to a rate.
    /// </summary>
    public static bool CanRebuild(MarketplaceRawAnalyticsSnapshot snapshot)
    {
        // Non-Ozon snapshots and snapshots with no finance payloads are never rebuilt, so Rebuild
        // hands them back untouched.
        if (snapshot.Marketplace != MarketplaceKind.Ozon || snapshot.OzonFinancePayloads.Count == 0)
        {
            return false;
        }

        // A single payload without an accrual array blocks the whole rebuild rather than
        // rebuilding from the rest.
        if (!snapshot.OzonFinancePayloads.All(OzonAccrualIngest.HasAccrualArray))
        {
            return false;
        }

        IReadOnlyList<string> payloads = snapshot.OzonFinancePayloads;
        IReadOnlyList<(string Currency, DateOnly Date)> pairs = OzonAccrualIngest.CollectCurrencyDates(
            payloads.Select(json => new OzonAccrualDayPayload(json, snapshot.From)));
        // Every currency/date pair must resolve here, because ResolveRate uses First and would
        // throw during Rebuild on a missing rate.
        return pairs.All(pair => CanResolveRate(snapshot, pair.Currency, pair.Date));
    }

    private static bool CanResolveRate(MarketplaceRawAnalyticsSnapshot snapshot, string currency, DateOnly date)
    {
        string code = CurrencyCode(snapshot, currency);
        // RUB needs no stored rate. Any other code needs a rate with a positive value on exactly
        // that date. There is no nearest-date fallback.
        return code == "RUB" || snapshot.CurrencyRates.Any(rate =>
            rate.CurrencyCode.Equals(code, StringComparison.OrdinalIgnoreCase)
            && rate.Date == date && rate.RublesPerUnit > 0);
    }

    /// <summary>
    /// Precondition: CanResolveRate is true for this pair. Otherwise First throws
    /// InvalidOperationException.
    /// </summary>
    internal static decimal ResolveRate(MarketplaceRawAnalyticsSnapshot snapshot, string currency, DateOnly date)
    {
        string code = CurrencyCode(snapshot, currency);
        return code == "RUB"
            ? 1m
            : snapshot.CurrencyRates
                .First(rate => rate.CurrencyCode.Equals(code, StringComparison.OrdinalIgnoreCase)
                               && rate.Date == date && rate.RublesPerUnit > 0)
                .RublesPerUnit;
    }

    /// <summary>A blank currency falls back to the snapshot's single rate currency, or to
    /// RUB when there is none, or to an empty code that never resolves when there are several.</summary>
    private static string CurrencyCode(MarketplaceRawAnalyticsSnapshot snapshot, string currency) =>
        string.IsNullOrWhiteSpace(currency)
            ? snapshot.CurrencyRates.Select(rate => rate.CurrencyCode).Distinct().Take(2).ToArray() switch
            {
                [] => "RUB",
                [var single] => single,
                _ => ""
            }
            : currency.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns <paramref name="snapshot"/> with its Ozon inputs recomputed from the raw
    /// finance evidence, or the snapshot unchanged when it cannot be rebuilt.
    /// </summary>
    public static MarketplaceRawAnalyticsSnapshot Rebuild(MarketplaceRawAnalyticsSnapshot snapshot)
    {
        if (!CanRebuild(snapshot))
        {
            return snapshot;
        }

        StoreProfile store = new()
        {
            Id = snapshot.StoreId,
            Name = snapshot.StoreName,
            Marketplace = MarketplaceKind.Ozon
        };

        OzonAccrualDayPayload[] payloads = snapshot.OzonFinancePayloads
            .Select(payload => new OzonAccrualDayPayload(payload, snapshot.From))
            .ToArray();
        OzonAccrualIngestResult ingest = OzonAccrualIngest.Ingest(
            payloads,
            OzonAccrualIngest.ParseTypes(snapshot.OzonAccrualTypesPayload),
            (currency, date) => ResolveRate(snapshot, currency, date));

        // Null entries are skipped. Stored inputs that share a normalized SKU and month collapse
        // to the first one.
        Dictionary<OzonFinanceKey, OzonProfitabilityInput> previous = snapshot.OzonInputs
            .Where(input => input is not null)
            .GroupBy(KeyOf).ToDictionary(group => group.Key, group => group.First());
        // Keys are the union of freshly ingested and stored keys, so a stored input without fresh
        // finance still survives. Sorting by year, month and then SKU (case-insensitive) gives a
        // stable order. Rows without movement are dropped afterwards.
        OzonProfitabilityInput[] inputs = ingest.Aggregates.Keys
            .Concat(previous.Keys).Distinct()
            .OrderBy(key => key.Year).ThenBy(key => key.Month)
            .ThenBy(key => key.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(key =>
            {
                previous.TryGetValue(key, out OzonProfitabilityInput? stored);
                ingest.Aggregates.TryGetValue(key, out OzonFinanceAggregate? finance);
                // Either side may be null: finance is null for stored-only keys, and stored is
                // null for new keys.
                return OzonProfitabilityInputFactory.Build(store, key, AnalyticsOf(stored), finance, stored);
            })
            .Where(input => input.HasMovement)
            .ToArray();
        // The schema version is raised to at least 6 and never lowered. Paid storage rows are
        // replaced wholesale by the ingested ones.
        return snapshot with
        {
            SchemaVersion = Math.Max(snapshot.SchemaVersion, 6),
            OzonInputs = inputs,
            OzonPaidStorage = ingest.StorageRows
        };
    }

    /// <summary>
    /// Orders, order amount and product name always carry over. Units, returns and cancellations
    /// carry over only when the stored input had no financial data; otherwise they are zero.
    /// </summary>
    private static OzonAnalyticsInput? AnalyticsOf(OzonProfitabilityInput? stored) =>
        stored is null
            ? null
            : new OzonAnalyticsInput(
                stored.Orders,
                stored.HasFinancialData ? 0 : stored.Units,
                stored.HasFinancialData ? 0 : stored.Returns,
                stored.HasFinancialData ? 0 : stored.Cancellations,
                stored.OrderAmount,
                stored.ProductName);

    /// <summary>
    /// The SKU is normalized the same way as in the ingest, so stored and fresh rows for one
    /// product and month share a key.
    /// </summary>
    private static OzonFinanceKey KeyOf(OzonProfitabilityInput input) =>
        new(OzonAccrualIngest.NormalizeSku(input.ProductId), input.PeriodStart.Year, input.PeriodStart.Month);
}
