/*
 * Keeps advertising statistics history, retry deadlines, Ozon report reservations and Ozon
 * collection cycles in one SQLite file. Every public method opens its own connection through
 * OpenAsync, which creates the directory and every table first, so no setup call has to come
 * before the others. SaveAsync splits a chunk per campaign and writes it to one of three history
 * tables chosen by report kind, trimming older overlapping rows so they no longer cover the new
 * range. CoverageAsync and ReadAsync pick the same tables through their queries and productSpends
 * flags. ReserveReportAsync enforces the daily campaign budget and a cap on pending reports per
 * organization, throwing AdvertisingRequestDeferredException with a retry time.
 */
using System.Globalization;
using System.Linq;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace SelmeBex.Services.Advertising;

public sealed class AdvertisingHistoryStore
{
    private readonly string _path;
    private readonly string _connectionString;

    public AdvertisingHistoryStore(string databasePath)
    {
        _path = databasePath;
        // ReadWriteCreate creates the database file on first open, and DefaultTimeout sets the
        // default command timeout in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            DefaultTimeout = 30
        }.ToString();
    }

    /// <summary>
    /// Writes the chunk as one row per distinct campaign id. Stored rows of that campaign whose
    /// ranges overlap the chunk are replaced by the parts that lie outside it, all inside one
    /// transaction.
    /// </summary>
    public async Task SaveAsync(AdvertisingHistoryChunk chunk, CancellationToken token = default)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        // SearchQueries maps to the table that the read methods select with queries=true, and
        // AllSkuOrders to the one they select with productSpends=true. Every other kind goes to
        // the main table.
        var table = chunk.OzonReportKind == OzonAdvertisingReportKind.SearchQueries
            ? "advertising_query_history"
            : chunk.OzonReportKind == OzonAdvertisingReportKind.AllSkuOrders
                ? "advertising_product_spend_history" : "advertising_history";
        // Every campaign's delete and insert commit together at the end. An exception before
        // Commit disposes the transaction uncommitted, so none of the campaigns is changed.
        await using var transaction = connection.BeginTransaction();
        foreach (var id in chunk.CampaignIds.Distinct(StringComparer.Ordinal))
        {
            // Per-campaign copy: each row list is filtered to rows of this campaign. Numeric WB
            // and query campaign ids are turned into invariant strings to compare with the string
            // id. Rows whose campaign is not in CampaignIds are stored nowhere.
            var stored = chunk with
            {
                CampaignIds = [id],
                WbStatistics = chunk.WbStatistics.Where(row => row.AdvertId.ToString(CultureInfo.InvariantCulture) == id).ToArray(),
                WbExpenses = chunk.WbExpenses.Where(row => row.AdvertId.ToString(CultureInfo.InvariantCulture) == id).ToArray(),
                OzonProducts = chunk.OzonProducts.Where(row => row.CampaignId == id).ToArray(),
                OzonCampaignDays = chunk.OzonCampaignDays.Where(row => row.CampaignId == id).ToArray(),
                OzonQueries = chunk.OzonQueries.Where(row => row.Statistic.CampaignId.ToString(CultureInfo.InvariantCulture) == id).ToArray(),
                WbKeywords = chunk.WbKeywords.Where(row => row.Statistic.CampaignId.ToString(CultureInfo.InvariantCulture) == id).ToArray()
            };
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Two ranges overlap when each starts no later than the other ends. Dates are
                // yyyy-MM-dd text, so string comparison matches date order. For example, a stored
                // range of days 1 to 10 overlaps a new range of days 5 to 15.
                command.CommandText = $"""
                    SELECT payload FROM {table} WHERE store_id=$store AND marketplace=$market
                        AND campaign_id=$campaign AND date_from <= $to AND date_to >= $from;
                    """;
                command.Parameters.AddWithValue("$store", chunk.StoreId);
                command.Parameters.AddWithValue("$market", (int)chunk.Marketplace);
                command.Parameters.AddWithValue("$campaign", id);
                command.Parameters.AddWithValue("$from", Date(chunk.From));
                command.Parameters.AddWithValue("$to", Date(chunk.To));
                // The overlapping payloads are read before the DELETE below removes them, so their
                // outside parts can be written back.
                var existing = new List<AdvertisingHistoryChunk>();
                await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(token).ConfigureAwait(false))
                        existing.Add(JsonSerializer.Deserialize<AdvertisingHistoryChunk>(reader.GetString(0))!);
                }
                // The same command and parameters are reused, so the DELETE hits exactly the rows
                // the SELECT just returned.
                command.CommandText = $"""
                    DELETE FROM {table} WHERE store_id=$store AND marketplace=$market
                        AND campaign_id=$campaign AND date_from <= $to AND date_to >= $from;
                    """;
                await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                // Only the parts outside the new range survive. For example, a stored range of
                // days 1 to 10 and a new range of days 5 to 8 give back two slices, days 1 to 4
                // and days 9 to 10. A stored range that lies fully inside the new one leaves
                // nothing.
                foreach (var previous in existing)
                {
                    if (previous.From < chunk.From)
                        await WriteAsync(id, Slice(previous, previous.From, chunk.From.AddDays(-1))).ConfigureAwait(false);
                    if (previous.To > chunk.To)
                        await WriteAsync(id, Slice(previous, chunk.To.AddDays(1), previous.To)).ConfigureAwait(false);
                }
            }
            // Written after the slices. The new range does not overlap them, so it never conflicts
            // with their keys.
            await WriteAsync(id, stored).ConfigureAwait(false);
        }
        transaction.Commit();

        // Upserts on the primary key, so a row with the same campaign and exact date range is
        // overwritten. Store and marketplace come from the outer chunk. Dates and captured_at come
        // from the value, so slices keep their original capture time, which ReadAsync sorts by.
        async Task WriteAsync(string id, AdvertisingHistoryChunk value)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"""
                INSERT INTO {table}(store_id,marketplace,campaign_id,date_from,date_to,captured_at,payload)
                VALUES($store,$market,$campaign,$from,$to,$at,$payload)
                ON CONFLICT(store_id,marketplace,campaign_id,date_from,date_to)
                DO UPDATE SET captured_at=excluded.captured_at,payload=excluded.payload;
                """;
            command.Parameters.AddWithValue("$store", chunk.StoreId);
            command.Parameters.AddWithValue("$market", (int)chunk.Marketplace);
            command.Parameters.AddWithValue("$campaign", id);
            command.Parameters.AddWithValue("$from", Date(value.From));
            command.Parameters.AddWithValue("$to", Date(value.To));
            command.Parameters.AddWithValue("$at", Stamp(value.CapturedAt));
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(value));
            await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Narrows a chunk to the inclusive range from..to. Dated lists keep only rows inside it, and
    /// OzonProducts and WbExpenses rows with no date are dropped. In each WB statistic the per-day
    /// lists are filtered while Products and Platforms are emptied. CampaignIds and CapturedAt stay
    /// as they were.
    /// </summary>
    private static AdvertisingHistoryChunk Slice(AdvertisingHistoryChunk chunk, DateOnly from, DateOnly to) => chunk with
    {
        From = from,
        To = to,
        OzonCampaignDays = chunk.OzonCampaignDays.Where(row => row.Date >= from && row.Date <= to).ToArray(),
        OzonQueries = chunk.OzonQueries.Where(row => row.Date >= from && row.Date <= to).ToArray(),
        WbKeywords = chunk.WbKeywords.Where(row => row.Date >= from && row.Date <= to).ToArray(),
        OzonProducts = chunk.OzonProducts.Where(row => row.Date is { } date && date >= from && date <= to).ToArray(),
        WbExpenses = chunk.WbExpenses.Where(row => row.Date is { } date && date >= from && date <= to).ToArray(),
        WbStatistics = chunk.WbStatistics.Select(row => row with
        {
            Days = row.Days.Where(day => day.Date >= from && day.Date <= to).ToArray(),
            DailyProducts = row.DailyProducts.Where(day => day.Date >= from && day.Date <= to).ToArray(),
            Positions = row.Positions.Where(day => day.Date >= from && day.Date <= to).ToArray(),
            DailyPlatforms = row.DailyPlatforms.Where(day => day.Date >= from && day.Date <= to).ToArray(),
            Products = [],
            Platforms = []
        }).ToArray()
    };

    /// <summary>
    /// Lists campaign id and date range for each stored row of the store and marketplace, with no
    /// date filter, so one campaign can appear many times. A payload without DataVersion counts as
    /// version 0. With requireKeywords, only rows whose HasWbKeywords is true (json_extract gives
    /// 1) are listed. productSpends takes precedence over queries when choosing the table.
    /// </summary>
    public async Task<IReadOnlyList<AdvertisingHistoryCoverage>> CoverageAsync(string storeId, MarketplaceKind marketplace,
        CancellationToken token = default, int minimumVersion = 0, bool requireKeywords = false,
        bool queries = false, bool productSpends = false)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        var table = productSpends ? "advertising_product_spend_history" : queries ? "advertising_query_history" : "advertising_history";
        command.CommandText = $"""
            SELECT campaign_id,date_from,date_to FROM {table} WHERE store_id=$store AND marketplace=$market
            AND COALESCE(json_extract(payload,'$.DataVersion'),0) >= $version AND ($keywords=0 OR json_extract(payload,'$.HasWbKeywords')=1);
            """;
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$market", (int)marketplace);
        command.Parameters.AddWithValue("$version", minimumVersion);
        command.Parameters.AddWithValue("$keywords", requireKeywords ? 1 : 0);
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        var result = new List<AdvertisingHistoryCoverage>();
        while (await reader.ReadAsync(token).ConfigureAwait(false))
            result.Add(new AdvertisingHistoryCoverage(reader.GetString(0),
                DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd"), DateOnly.ParseExact(reader.GetString(2), "yyyy-MM-dd")));
        return result;
    }

    /// <summary>
    /// Returns whole payloads of every row overlapping from..to, not trimmed to the range, so
    /// callers may receive days outside it. captured_at is fixed-width UTC text, so ordering by it
    /// is chronological, oldest capture first.
    /// </summary>
    public async Task<IReadOnlyList<AdvertisingHistoryChunk>> ReadAsync(string storeId,
        MarketplaceKind marketplace, DateOnly from, DateOnly to, CancellationToken token = default,
        bool queries = false, bool productSpends = false)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        var table = productSpends ? "advertising_product_spend_history" : queries ? "advertising_query_history" : "advertising_history";
        command.CommandText = $"""
            SELECT payload FROM {table} WHERE store_id=$store AND marketplace=$market
                AND date_from <= $to AND date_to >= $from ORDER BY captured_at,date_from,campaign_id;
            """;
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$market", (int)marketplace);
        command.Parameters.AddWithValue("$from", Date(from));
        command.Parameters.AddWithValue("$to", Date(to));
        await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
        var result = new List<AdvertisingHistoryChunk>();
        while (await reader.ReadAsync(token).ConfigureAwait(false))
            result.Add(JsonSerializer.Deserialize<AdvertisingHistoryChunk>(reader.GetString(0))!);
        return result;
    }

    /// <summary>
    /// Returns null when the scope has no row. The stored text is the round-trip UTC form written
    /// by Stamp.
    /// </summary>
    public async Task<DateTimeOffset?> RetryAtAsync(string scope, CancellationToken token = default)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT retry_at FROM advertising_history_retries WHERE scope=$scope;";
        command.Parameters.AddWithValue("$scope", scope);
        return await command.ExecuteScalarAsync(token).ConfigureAwait(false) is string value
            ? DateTimeOffset.Parse(value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// On an existing scope, MAX keeps the later of the stored and the new time, so a deferral is
    /// never shortened. This text comparison is chronological because Stamp writes fixed-width UTC
    /// strings.
    /// </summary>
    public async Task DeferAsync(string scope, DateTimeOffset retryAt, CancellationToken token = default)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO advertising_history_retries(scope,retry_at) VALUES($scope,$at)
            ON CONFLICT(scope) DO UPDATE SET retry_at=MAX(retry_at,excluded.retry_at);
            """;
        command.Parameters.AddWithValue("$scope", scope);
        command.Parameters.AddWithValue("$at", Stamp(retryAt));
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose. The schema statements use IF NOT
    /// EXISTS, so running them on every open is harmless. If opening or schema creation fails, the
    /// connection is disposed before the exception is rethrown.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(token).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS advertising_history(
                    store_id TEXT NOT NULL,marketplace INTEGER NOT NULL,campaign_id TEXT NOT NULL,
                    date_from TEXT NOT NULL,date_to TEXT NOT NULL,captured_at TEXT NOT NULL,payload TEXT NOT NULL,
                    PRIMARY KEY(store_id,marketplace,campaign_id,date_from,date_to));
                CREATE TABLE IF NOT EXISTS advertising_query_history(
                    store_id TEXT NOT NULL,marketplace INTEGER NOT NULL,campaign_id TEXT NOT NULL,
                    date_from TEXT NOT NULL,date_to TEXT NOT NULL,captured_at TEXT NOT NULL,payload TEXT NOT NULL,
                    PRIMARY KEY(store_id,marketplace,campaign_id,date_from,date_to));
                CREATE TABLE IF NOT EXISTS advertising_product_spend_history(
                    store_id TEXT NOT NULL,marketplace INTEGER NOT NULL,campaign_id TEXT NOT NULL,
                    date_from TEXT NOT NULL,date_to TEXT NOT NULL,captured_at TEXT NOT NULL,payload TEXT NOT NULL,
                    PRIMARY KEY(store_id,marketplace,campaign_id,date_from,date_to));
                CREATE TABLE IF NOT EXISTS advertising_history_retries(scope TEXT PRIMARY KEY,retry_at TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS advertising_ozon_reports(
                    account TEXT PRIMARY KEY,organization TEXT NOT NULL,payload TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS advertising_ozon_requests(
                    id INTEGER PRIMARY KEY,account TEXT NOT NULL,organization TEXT NOT NULL,
                    requested_at TEXT NOT NULL,campaign_count INTEGER NOT NULL);
                CREATE TABLE IF NOT EXISTS advertising_ozon_cycles(
                    store_id TEXT NOT NULL,date_from TEXT NOT NULL,date_to TEXT NOT NULL,
                    started_at TEXT NOT NULL,completed_at TEXT,
                    PRIMARY KEY(store_id,date_from,date_to));
                """;
            await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Date text format shared by all date columns and by the ParseExact in CoverageAsync.
    /// </summary>
    private static string Date(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts to UTC before the round-trip format, so values with different offsets compare
    /// correctly as text.
    /// </summary>
    private static string Stamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Starts a cycle for the store and range, or reuses one, and returns its effective start time.
    /// An existing cycle is restarted with now only if it completed at least two hours before now.
    /// One still running (completed_at NULL) or completed within two hours keeps its row, and its
    /// old started_at is returned. For example, a cycle completed three hours ago restarts, but one
    /// completed one hour ago returns its earlier start.
    /// </summary>
    public async Task<DateTimeOffset> BeginOzonCycleAsync(string storeId, DateOnly from, DateOnly to,
        DateTimeOffset now, CancellationToken token)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO advertising_ozon_cycles(store_id,date_from,date_to,started_at,completed_at)
            VALUES($store,$from,$to,$now,NULL)
            ON CONFLICT(store_id,date_from,date_to) DO UPDATE SET started_at=excluded.started_at,completed_at=NULL
            WHERE advertising_ozon_cycles.completed_at IS NOT NULL AND advertising_ozon_cycles.completed_at <= $stale;
            SELECT started_at FROM advertising_ozon_cycles WHERE store_id=$store AND date_from=$from AND date_to=$to;
            """;
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$from", Date(from));
        command.Parameters.AddWithValue("$to", Date(to));
        command.Parameters.AddWithValue("$now", Stamp(now));
        command.Parameters.AddWithValue("$stale", Stamp(now.AddHours(-2)));
        // The SELECT runs after the upsert, so a row always exists and the scalar is never null
        // here.
        return DateTimeOffset.Parse((string)(await command.ExecuteScalarAsync(token).ConfigureAwait(false))!,
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Marks the cycle complete. It does nothing if BeginOzonCycleAsync was never called for this
    /// exact store and range.
    /// </summary>
    public async Task CompleteOzonCycleAsync(string storeId, DateOnly from, DateOnly to,
        DateTimeOffset now, CancellationToken token)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE advertising_ozon_cycles SET completed_at=$now
            WHERE store_id=$store AND date_from=$from AND date_to=$to;
            """;
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$from", Date(from));
        command.Parameters.AddWithValue("$to", Date(to));
        command.Parameters.AddWithValue("$now", Stamp(now));
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// One pending report per account, since account is the table's primary key. Returns null when
    /// none is stored.
    /// </summary>
    public async Task<OzonPendingAdvertisingReport?> PendingAsync(string account, CancellationToken token)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM advertising_ozon_reports WHERE account=$account;";
        command.Parameters.AddWithValue("$account", account);
        return await command.ExecuteScalarAsync(token).ConfigureAwait(false) is string value
            ? JsonSerializer.Deserialize<OzonPendingAdvertisingReport>(value) : null;
    }

    /// <summary>
    /// Reserves an Ozon report within one transaction, in three steps. First it checks the budget
    /// of the 24 hours before CreatedAt. Then it drops expired reports and caps the pending count.
    /// Last it records both the report and the request.
    /// </summary>
    public async Task ReserveReportAsync(OzonPendingAdvertisingReport pending, int activeCampaigns,
        CancellationToken token)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COALESCE(SUM(CASE WHEN account=$account THEN campaign_count ELSE 0 END),0),
                COALESCE(SUM(campaign_count),0),MIN(requested_at)
            FROM advertising_ozon_requests WHERE organization=$org AND requested_at > $since;
            """;
        command.Parameters.AddWithValue("$account", pending.Account);
        command.Parameters.AddWithValue("$org", pending.Organization);
        command.Parameters.AddWithValue("$since", Stamp(pending.CreatedAt.AddDays(-1)));
        await using (var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false))
        {
            // An aggregate query without GROUP BY always yields one row, even when no requests
            // match. In that case the sums are 0 and MIN is NULL.
            await reader.ReadAsync(token).ConfigureAwait(false);
            var account = reader.GetInt64(0);
            var total = reader.GetInt64(1);
            // Per-account limit is 120 campaigns per active campaign, at least 120 and at most
            // 1000. For example, 0 active gives 120, 3 give 360 and 10 or more give 1000. The
            // organization as a whole is also capped at 1000.
            var limit=Math.Min(1000L,Math.Max(1L,activeCampaigns)*120L);
            if (account+pending.CampaignIds.Count > limit || total+pending.CampaignIds.Count > 1000)
                throw new AdvertisingRequestDeferredException(
                    reader.IsDBNull(2) ? pending.CreatedAt.AddDays(1) : DateTimeOffset.Parse(
                        reader.GetString(2), CultureInfo.InvariantCulture).AddDays(1).AddMinutes(1),
                    "Дневной бюджет выгрузок Ozon использован. Загрузка продолжится автоматически.");
        }
        // Reports created 20 or more hours before this one are deleted as expired before the
        // remaining ones are counted.
        command.CommandText = """
            DELETE FROM advertising_ozon_reports WHERE organization=$org AND json_extract(payload,'$.CreatedAt') <= $expired;
            SELECT COUNT(*) FROM advertising_ozon_reports WHERE organization=$org;
            """;
        // Parameters accumulate on the reused command, so $org bound earlier still applies.
        command.Parameters.AddWithValue("$expired", Stamp(pending.CreatedAt.AddHours(-20)));
        // An organization can hold at most four pending reports. A fifth waits five minutes.
        if (Convert.ToInt32(await command.ExecuteScalarAsync(token).ConfigureAwait(false)) >= 4)
            throw new AdvertisingRequestDeferredException(pending.CreatedAt.AddMinutes(5),
                "Ozon уже формирует отчёты этой организации.");
        // The first insert fails on the primary key if the account already has a pending report.
        // The second records the request so it counts against later budgets.
        command.CommandText = """
            INSERT INTO advertising_ozon_reports(account,organization,payload) VALUES($account,$org,$payload);
            INSERT INTO advertising_ozon_requests(account,organization,requested_at,campaign_count)
                VALUES($account,$org,$at,$count);
            """;
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(pending));
        command.Parameters.AddWithValue("$at", Stamp(pending.CreatedAt));
        command.Parameters.AddWithValue("$count", pending.CampaignIds.Count);
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        transaction.Commit();
    }

    /// <summary>
    /// Replaces the stored payload for the report's account. It does nothing if no report is
    /// pending for that account.
    /// </summary>
    public async Task SetReportUuidAsync(OzonPendingAdvertisingReport pending, CancellationToken token)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE advertising_ozon_reports SET payload=$payload WHERE account=$account;";
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(pending));
        command.Parameters.AddWithValue("$account", pending.Account);
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Frees the account's pending-report slot. The matching row in advertising_ozon_requests
    /// stays, so its campaigns still count toward the 24-hour budget.
    /// </summary>
    public async Task CompleteReportAsync(string account, CancellationToken token)
    {
        await using var connection = await OpenAsync(token).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM advertising_ozon_reports WHERE account=$account;";
        command.Parameters.AddWithValue("$account", account);
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }
}
