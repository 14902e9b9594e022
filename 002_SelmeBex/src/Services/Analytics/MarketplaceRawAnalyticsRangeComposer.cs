/*
 * Merges several stored analytics snapshots of one store into a single snapshot for the requested
 * date range. Compose first ranks the snapshots, and every later merge keeps the first copy of a
 * duplicate, so that ranking decides which snapshot wins when two snapshots hold the same row.
 * Each Wildberries list is filtered to the range, deduplicated by an identity key and sorted.
 * Coverage lists record which days the stored data really spans, clipped by the marketplace's
 * 90-day order-statistics window. Ozon finance, storage and inputs come from
 * OzonReportRangeComposer when the store is an Ozon store, and otherwise fall back to plain
 * merging.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Analytics;

internal static class MarketplaceRawAnalyticsRangeComposer
{
    /// <summary>
    /// Length of the order-statistics window. Subtracting one from it when counting back makes the
    /// window 90 days including the completion day itself.
    /// </summary>
    private const int WildberriesOrderStatisticsDays = 90;

    public static MarketplaceRawAnalyticsSnapshot Compose(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> storedSnapshots)
    {
        // Ranks snapshots: an exact match on the requested range first, then the most recently
        // completed (a null CompletedAt sorts last under descending order), then the latest To.
        // GroupBy keeps source order, so group.First() in every merge below picks the
        // highest-ranked copy.
        var snapshots = storedSnapshots
            .OrderByDescending(item => item.From == from && item.To == to)
            .ThenByDescending(item => item.CompletedAt)
            .ThenByDescending(item => item.To)
            .ToArray();
        // For any other marketplace this stays null, and the ?? fallbacks below merge storage and
        // finance payloads straight from the snapshots.
        var ozonRange = store.Marketplace == MarketplaceKind.Ozon
            ? OzonReportRangeComposer.Compose(store, from, to, snapshots)
            : null;

        // Min and Max throw on an empty sequence, so at least one stored snapshot is required. A
        // snapshot whose own SourceFrom or SourceTo is default falls back to its stored From or
        // To.
        var composed = new MarketplaceRawAnalyticsSnapshot
        {
            StoreId = store.Id,
            StoreName = store.Name,
            Marketplace = store.Marketplace,
            From = from,
            To = to,
            SourceFrom = snapshots.Min(item => item.Snapshot.SourceFrom == default ? item.From : item.Snapshot.SourceFrom),
            SourceTo = snapshots.Max(item => item.Snapshot.SourceTo == default ? item.To : item.Snapshot.SourceTo),
            WbSalesFunnel = ComposeFunnel(snapshots, from, to),
            WbFinanceRows = ComposeFinance(snapshots, from, to),
            WbWarehouseOrders = ComposeWarehouseOrders(snapshots, from, to),
            WbWarehouseSales = ComposeWarehouseSales(snapshots, from, to),
            WbTradingCoverage = ComposeTradingCoverage(snapshots, from, to),
            WbWarehouseOrderCoverage = ComposeWarehouseOrderCoverage(snapshots, from, to),
            WbAdvertisingExpenses = ComposeAdvertisingExpenses(snapshots, from, to),
            CurrencyRates = snapshots
                .SelectMany(item => item.Snapshot.CurrencyRates ?? [])
                .Where(rate => rate is not null && rate.Date >= from && rate.Date <= to)
                .GroupBy(rate => (rate.CurrencyCode, rate.Date))
                .Select(group => group.First())
                .ToArray(),
            OzonInputs = ozonRange?.Inputs ?? [],
            OzonAnalyticsCoverage = ComposeOzonAnalyticsCoverage(snapshots, from, to),
            OzonOrderCoverage = ozonRange?.OrderCoverage,
            OzonPaidStorage = ozonRange?.Storage ?? snapshots
                .SelectMany(item => item.Snapshot.OzonPaidStorage ?? [])
                .Where(row => row is not null && row.Date >= from && row.Date <= to)
                .GroupBy(row => (row.Date, row.Sku, row.ServiceName, row.Amount))
                .Select(group => group.First())
                .OrderBy(row => row.Date)
                .ToArray(),
            OzonAnalyticsPayloads = snapshots
                .SelectMany(item => item.Snapshot.OzonAnalyticsPayloads ?? [])
                .Where(value => value is not null)
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            OzonFinancePayloads = ozonRange?.Payloads ?? snapshots
                .SelectMany(item => item.Snapshot.OzonFinancePayloads ?? [])
                .Where(value => value is not null)
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            OzonAccrualTypesPayload = snapshots
                .Select(item => item.Snapshot.OzonAccrualTypesPayload)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
            OzonFinanceCoverage = ozonRange?.Coverage ?? []
        };

        return composed;
    }

    /// <summary>
    /// Builds one product per NmId across all snapshots. Title, vendor code, brand and currency are
    /// each the first non-blank value in ranking order, so they may come from different snapshots.
    /// Days are cut to the range and kept once per date. A product with no day left in range is
    /// dropped, and the result is sorted by NmId.
    /// </summary>
    private static IReadOnlyList<SalesFunnelProductHistory> ComposeFunnel(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        return snapshots
            .SelectMany(snapshot => snapshot.Snapshot.WbSalesFunnel ?? [])
            .Where(product => product is not null)
            .GroupBy(product => product.NmId)
            .Select(group =>
            {
                var rows = group.ToArray();
                return new SalesFunnelProductHistory
                {
                    NmId = group.Key,
                    Title = FirstNotEmpty(rows.Select(row => row.Title)),
                    VendorCode = FirstNotEmpty(rows.Select(row => row.VendorCode)),
                    BrandName = FirstNotEmpty(rows.Select(row => row.BrandName)),
                    CurrencyCode = FirstNotEmpty(rows.Select(row => row.CurrencyCode)),
                    Days = rows
                        .SelectMany(row => row.Days ?? [])
                        .Where(day => day is not null && day.Date >= from && day.Date <= to)
                        .GroupBy(day => day.Date)
                        .Select(days => days.First())
                        .OrderBy(day => day.Date)
                        .ToArray()
                };
            })
            .Where(product => product.Days.Count > 0)
            .OrderBy(product => product.NmId)
            .ToArray();
    }

    /// <summary>
    /// Each finance row is paired with its snapshot's To date. ResolveOperationDate uses it as the
    /// fallback when no date field in the row parses. A row with no parseable date is therefore
    /// kept or dropped according to the snapshot it came from.
    /// </summary>
    private static IReadOnlyList<RealizationRecord> ComposeFinance(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        return snapshots
            .SelectMany(snapshot => (snapshot.Snapshot.WbFinanceRows ?? [])
                .Where(row => row is not null)
                .Select(row => (Row: row, Source: snapshot.Snapshot.To)))
            .Where(item =>
            {
                var date = ResolveOperationDate(item.Row, item.Source);
                return date >= from && date <= to;
            })
            .GroupBy(item => FinanceIdentity(item.Row), StringComparer.Ordinal)
            .Select(group => group.First().Row)
            .OrderBy(row => row.RrdId)
            .ToArray();
    }

    /// <summary>
    /// The range filter uses the calendar date part of OrderedAt as stored, without conversion. The
    /// identity key below uses universal time instead.
    /// </summary>
    private static IReadOnlyList<MarketplaceWarehouseOrderSnapshot> ComposeWarehouseOrders(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        return snapshots
            .SelectMany(snapshot => snapshot.Snapshot.WbWarehouseOrders ?? [])
            .Where(order => order is not null)
            .Where(order =>
            {
                var date = DateOnly.FromDateTime(order.OrderedAt.Date);
                return date >= from && date <= to;
            })
            .GroupBy(WarehouseOrderIdentity, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(order => order.OrderedAt)
            .ThenBy(order => order.Srid, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Reports the stretch of days for which each snapshot's warehouse orders can be trusted.
    /// Snapshots without a completion time or without orders are skipped. Periods are sorted but
    /// not merged, so they may overlap.
    /// </summary>
    private static IReadOnlyList<MarketplaceHistoryPeriod> ComposeWarehouseOrderCoverage(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        var periods = new List<MarketplaceHistoryPeriod>();
        foreach (var stored in snapshots)
        {
            if (stored.CompletedAt is not DateTimeOffset completedAt || (stored.Snapshot.WbWarehouseOrders ?? []).Count == 0)
            {
                continue;
            }

            // The completion instant is read as a calendar date at a fixed UTC+3 offset.
            var completedMoscowDate = DateOnly.FromDateTime(
                completedAt.ToOffset(TimeSpan.FromHours(3)).Date);
            // Example: completed on day D, the retention start is D-89. A snapshot stored for
            // D-120..D+2 with a wider request yields D-89..D, because days before the window had
            // already expired and days after completion were not yet collected.
            var marketplaceRetentionFrom = completedMoscowDate.AddDays(-(WildberriesOrderStatisticsDays - 1));
            var availableFrom = stored.From > marketplaceRetentionFrom ? stored.From : marketplaceRetentionFrom;
            if (availableFrom < from)
            {
                availableFrom = from;
            }

            var availableTo = stored.To < to ? stored.To : to;
            if (availableTo > completedMoscowDate)
            {
                availableTo = completedMoscowDate;
            }

            if (availableFrom <= availableTo)
            {
                periods.Add(new MarketplaceHistoryPeriod(availableFrom, availableTo));
            }
        }

        return periods
            .OrderBy(range => range.From)
            .ThenBy(range => range.To)
            .ToArray();
    }

    private static IReadOnlyList<MarketplaceWarehouseSaleSnapshot> ComposeWarehouseSales(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        return snapshots
            .SelectMany(snapshot => snapshot.Snapshot.WbWarehouseSales ?? [])
            .Where(sale => sale is not null)
            .Where(sale =>
            {
                var date = DateOnly.FromDateTime(sale.OccurredAt.Date);
                return date >= from && date <= to;
            })
            .GroupBy(WarehouseSaleIdentity, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(sale => sale.OccurredAt)
            .ThenBy(sale => sale.SaleId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Unlike the Wildberries coverage, this needs no completion time: any snapshot with Ozon
    /// inputs covers its stored range intersected with the request.
    /// </summary>
    private static IReadOnlyList<MarketplaceHistoryPeriod> ComposeOzonAnalyticsCoverage(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        var periods = new List<MarketplaceHistoryPeriod>();
        foreach (var stored in snapshots)
        {
            if ((stored.Snapshot.OzonInputs ?? []).Count == 0)
            {
                continue;
            }

            var availableFrom = stored.From < from ? from : stored.From;
            var availableTo = stored.To > to ? to : stored.To;
            if (availableFrom <= availableTo)
            {
                periods.Add(new MarketplaceHistoryPeriod(availableFrom, availableTo));
            }
        }

        return periods
            .OrderBy(range => range.From)
            .ThenBy(range => range.To)
            .ToArray();
    }

    /// <summary>
    /// Expenses count as duplicates when date and campaign match and the product id matches
    /// ignoring case. Sorting then uses ordinal case-sensitive product order.
    /// </summary>
    private static IReadOnlyList<MarketplaceAdvertisingExpenseSnapshot> ComposeAdvertisingExpenses(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        return snapshots
            .SelectMany(snapshot => snapshot.Snapshot.WbAdvertisingExpenses ?? [])
            .Where(item => item is not null)
            .Where(item => item.Date >= from && item.Date <= to)
            .GroupBy(
                item => (
                    item.Date,
                    item.CampaignId,
                    ProductId: item.ProductId),
                AdvertisingIdentityComparer.Instance)
            .Select(group => group.First())
            .OrderBy(item => item.Date)
            .ThenBy(item => item.CampaignId)
            .ThenBy(item => item.ProductId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// A non-zero RrdId is the identity on its own. Otherwise a composite of report, Srid, NmId,
    /// sale date, operation and document type is used. The "rrd:" prefix keeps the two forms from
    /// matching each other.
    /// </summary>
    private static string FinanceIdentity(RealizationRecord row)
    {
        if (row.RrdId != 0)
        {
            return $"rrd:{row.RrdId.ToString(CultureInfo.InvariantCulture)}";
        }

        return string.Join(
            "|",
            row.ReportId.ToString(CultureInfo.InvariantCulture),
            row.Srid,
            row.NmId.ToString(CultureInfo.InvariantCulture),
            row.SaleDate,
            row.SellerOperName,
            row.DocTypeName);
    }

    /// <summary>
    /// Srid is trimmed, so copies that differ only by surrounding whitespace collapse into one
    /// order. Without a Srid, the round-trip "O" UTC timestamp plus product, barcode and warehouse
    /// form the key, so one instant written with different offsets still matches.
    /// </summary>
    private static string WarehouseOrderIdentity(MarketplaceWarehouseOrderSnapshot order)
    {
        if (string.IsNullOrWhiteSpace(order.Srid))
        {
            return string.Join(
                "|",
                order.OrderedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                order.ProductId,
                order.Barcode,
                order.WarehouseName);
        }

        return $"srid:{order.Srid.Trim()}";
    }

    /// <summary>
    /// Same scheme as orders, keyed on SaleId. The fallback composite also includes Srid.
    /// </summary>
    private static string WarehouseSaleIdentity(MarketplaceWarehouseSaleSnapshot sale)
    {
        if (string.IsNullOrWhiteSpace(sale.SaleId))
        {
            return string.Join(
                "|",
                sale.OccurredAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                sale.Srid,
                sale.ProductId,
                sale.Barcode,
                sale.WarehouseName);
        }

        return $"sale:{sale.SaleId.Trim()}";
    }

    /// <summary>
    /// Tries ReportDate, SaleDate, CreateDate and DateTo in that order and returns the first that
    /// parses. Each is tried as a plain date, then as a timestamp; a timestamp without an offset is
    /// assumed UTC.
    /// </summary>
    private static DateOnly ResolveOperationDate(RealizationRecord row, DateOnly fallback)
    {
        foreach (var value in new[] { row.ReportDate, row.SaleDate, row.CreateDate, row.DateTo })
        {
            if (DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date))
            {
                return date;
            }

            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp))
            {
                // DateTimeOffset.DateTime drops the offset without converting, so a timestamp
                // carrying +03:00 keeps its own local calendar date.
                return DateOnly.FromDateTime(timestamp.DateTime);
            }
        }

        return fallback;
    }

    /// <summary>
    /// Returns an empty string rather than null when every value is blank.
    /// </summary>
    private static string FirstNotEmpty(IEnumerable<string?> values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Builds one entry per calendar day, recording the latest completion time at which orders and
    /// sales were captured for that day. Only completed Wildberries snapshots with schema version 3
    /// or higher count.
    /// </summary>
    private static IReadOnlyList<MarketplaceTradingCoverage> ComposeTradingCoverage(
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots,
        DateOnly from,
        DateOnly to)
    {
        var days = new Dictionary<DateOnly, MarketplaceTradingCoverage>();
        foreach (var stored in snapshots)
        {
            if (stored.Snapshot.Marketplace != MarketplaceKind.Wildberries ||
                stored.CompletedAt is not DateTimeOffset completedAt ||
                stored.Snapshot.SchemaVersion < 3)
            {
                continue;
            }

            var completedMoscowDate = DateOnly.FromDateTime(
                completedAt.ToOffset(TimeSpan.FromHours(3)).Date);
            // Days are the intersection of the request, the stored range and the 90-day window
            // ending on the completion date at UTC+3. If the intersection is empty, the loop does
            // not run.
            var first = new[] { from, stored.From, completedMoscowDate.AddDays(-(WildberriesOrderStatisticsDays - 1)) }.Max();
            var last = new[] { to, stored.To, completedMoscowDate }.Min();
            for (var date = first; date <= last; date = date.AddDays(1))
            {
                var existing = days.GetValueOrDefault(date);
                // Orders time is always raised to the latest completion. The sales time moves only
                // for schema 4 or higher; a version-3 snapshot keeps the existing value, which
                // stays null if no version-4 snapshot covered the day. Example: a version-3
                // snapshot at T1 and a version-4 snapshot at an earlier T2 give orders at T1 and
                // sales at T2.
                days[date] = new MarketplaceTradingCoverage(
                    date,
                    Latest(existing?.OrdersCapturedAt, completedAt),
                    stored.Snapshot.SchemaVersion >= 4
                        ? Latest(existing?.SalesCapturedAt, completedAt)
                        : existing?.SalesCapturedAt);
            }
        }

        return days.Values.OrderBy(day => day.Date).ToArray();
    }

    /// <summary>
    /// Returns current when previous is null or equal to it, so the result is never earlier than
    /// current.
    /// </summary>
    private static DateTimeOffset Latest(DateTimeOffset? previous, DateTimeOffset current)
    {
        return previous is DateTimeOffset value && value > current
            ? value
            : current;
    }

    /// <summary>
    /// Equality and hash both ignore case in ProductId, which GroupBy needs for consistent buckets.
    /// </summary>
    private sealed class AdvertisingIdentityComparer
        : IEqualityComparer<(DateOnly Date, long CampaignId, string ProductId)>
    {
        public static AdvertisingIdentityComparer Instance { get; } = new();

        public bool Equals(
            (DateOnly Date, long CampaignId, string ProductId) left,
            (DateOnly Date, long CampaignId, string ProductId) right)
        {
            return left.Date == right.Date &&
                left.CampaignId == right.CampaignId &&
                string.Equals(left.ProductId, right.ProductId, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((DateOnly Date, long CampaignId, string ProductId) value)
        {
            // Null ProductId is hashed as "", since the string comparer's GetHashCode throws on
            // null.
            return HashCode.Combine(
                value.Date,
                value.CampaignId,
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.ProductId ?? ""));
        }
    }
}
