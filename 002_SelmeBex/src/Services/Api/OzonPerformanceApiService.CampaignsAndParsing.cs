/*
 * Reads and changes Ozon Performance API advertising campaigns, and turns semicolon-separated
 * statistics reports into per-SKU records. Each HTTP call here is built by Authorized with a
 * bearer token, sent through _requestLimiter under the account key, and checked by
 * EnsureSuccessAsync before any JSON body is read. Paged reads keep requesting until a page
 * returns fewer rows than the page size, then drop duplicates, keeping the last row seen. Money
 * arrives in micro-rubles and is divided by one million; ToMicroRubles converts the other way for
 * requests. ParseReport finds the row holding a "sku" column, locates other columns by Russian
 * header text, and maps each data row, skipping totals.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Api;

public sealed partial class OzonPerformanceApiService : IDisposable
{
    /// <summary>
    /// Used both as the requested page size and as the stop test: a page shorter than this is taken
    /// as the last one.
    /// </summary>
    private const int CampaignPageSize = 100;
    private const int ProductPageSize = 500;
    /// <summary>
    /// Upper limit on distinct SKUs that ValidateCreationRequest accepts for a new campaign.
    /// </summary>
    private const int MaximumCampaignProducts = 500;

    /// <summary>
    /// Walks campaign pages from 1, stopping at the first short page or after 10,000 pages. It
    /// returns campaigns with a non-blank id, one per id, with running campaigns first and then
    /// sorted by title.
    /// </summary>
    private async Task<IReadOnlyList<OzonAdCampaign>> GetCampaignsWithTokenAsync(
        string accountKey,
        string token,
        CancellationToken cancellationToken)
    {
        List<OzonAdCampaign> result = new();
        for (int page = 1; page <= 10_000; page++)
        {
            using HttpRequestMessage request = Authorized(
                HttpMethod.Get,
                new Uri(BaseUri, $"api/client/campaign?page={page}&pageSize={CampaignPageSize}"),
                token);
            using HttpResponseMessage response = await _requestLimiter.SendAsync(
                _httpClient, accountKey, request, cancellationToken);
            await EnsureSuccessAsync(response, "загрузки рекламных кампаний Ozon", cancellationToken);
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // The "list" value may be an array or a single object; ReadCampaignElements handles
            // both. A missing "list" yields no rows, so that page counts as short and ends the
            // loop.
            JsonElement[] rows = ReadCampaignElements(document.RootElement).ToArray();
            result.AddRange(rows.Select(MapCampaign));
            // If the last page holds exactly 100 rows, one more request is made, and it must come
            // back shorter before the loop stops.
            if (rows.Length < CampaignPageSize)
            {
                break;
            }
        }

        // Ids are compared ignoring case, and Last keeps the most recently read copy; an id that
        // appears on pages 1 and 2 keeps its page-2 fields. The descending sort on a boolean puts
        // the CAMPAIGN_STATE_RUNNING rows first.
        return result
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Last())
            .OrderByDescending(x => x.State == "CAMPAIGN_STATE_RUNNING")
            .ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Pages through a campaign's products, 500 per page. With requireCompleteResponse set, a
    /// missing products array, a row without sku, or a full page at the 10,000-page cap throws
    /// instead of returning a partial list; without it, those rows are dropped and reading stops
    /// quietly.
    /// </summary>
    private async Task<IReadOnlyList<OzonCampaignProduct>> GetCampaignProductsWithTokenAsync(
        string accountKey,
        string token,
        string campaignId,
        CancellationToken cancellationToken,
        bool requireCompleteResponse)
    {
        List<OzonCampaignProduct> result = new();
        for (int page = 1; page <= 10_000; page++)
        {
            using HttpRequestMessage request = Authorized(
                HttpMethod.Get,
                new Uri(BaseUri, $"api/client/campaign/{Uri.EscapeDataString(campaignId)}/v2/products?page={page}&pageSize={ProductPageSize}"),
                token);
            using HttpResponseMessage response = await _requestLimiter.SendAsync(
                _httpClient, accountKey, request, cancellationToken);
            await EnsureSuccessAsync(
                response, "загрузки товаров кампании Ozon " + campaignId, cancellationToken);
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // In lenient mode, a body without a "products" array ends paging and keeps the rows
            // already collected from earlier pages.
            if (!TryProperty(document.RootElement, "products", out JsonElement products)
                || products.ValueKind != JsonValueKind.Array)
            {
                if (requireCompleteResponse)
                {
                    throw new InvalidOperationException("Ozon не вернул состав кампании для проверки остатков.");
                }
                break;
            }

            JsonElement[] rows = products.EnumerateArray().ToArray();
            if (requireCompleteResponse && rows.Any(row => string.IsNullOrWhiteSpace(PropertyText(row, "sku"))))
            {
                throw new InvalidOperationException("Ozon вернул неполный состав кампании.");
            }

            result.AddRange(rows.Select(row =>
                new OzonCampaignProduct
                {
                    Sku = PropertyText(row, "sku"),
                    Title = PropertyText(row, "title"),
                    BidRubles = MicroRubles(row, "bid"),
                    TargetCir = TryProperty(row, "targetCir", out JsonElement cir)
                        ? ParseNumber(cir.ToString()) : 0,
                    TopPosition = PropertyText(row, "topPosition")
                }));
            if (rows.Length < ProductPageSize)
            {
                break;
            }

            // Only reached when page 10,000 was full; the loop would end here, so strict mode
            // throws rather than return a list that may be cut short.
            if (requireCompleteResponse && page == 10_000)
            {
                throw new InvalidOperationException("Не удалось получить все товары кампании Ozon.");
            }
        }

        // SKUs are matched with an ordinal, case-sensitive comparison, unlike campaign ids above.
        // The last row for a SKU wins.
        return result
            .Where(product => !string.IsNullOrWhiteSpace(product.Sku))
            .GroupBy(product => product.Sku, StringComparer.Ordinal)
            .Select(group => group.Last())
            .ToArray();
    }

    /// <summary>
    /// Posts a body of the form {"products":[{"sku":"..."}]} with the SKUs as given. No trimming or
    /// checking happens here, so callers pass values that have already been validated.
    /// </summary>
    private async Task AddProductsAsync(
        string accountKey,
        string token,
        string campaignId,
        IReadOnlyCollection<string> skus,
        CancellationToken cancellationToken)
    {
        string payload = JsonSerializer.Serialize(new
        {
            products = skus.Select(sku => new { sku }).ToArray()
        });
        using HttpRequestMessage request = Authorized(
            HttpMethod.Post,
            new Uri(BaseUri, "api/client/campaign/" + Uri.EscapeDataString(campaignId) + "/products"),
            token);
        request.Content = Json(payload);
        using HttpResponseMessage response = await _requestLimiter.SendAsync(
            _httpClient, accountKey, request, cancellationToken);
        await EnsureSuccessAsync(response, "добавления товаров в кампанию Ozon " + campaignId, cancellationToken);
    }

    /// <summary>
    /// Picks the activate or deactivate endpoint from the flag and sends an empty JSON object as
    /// the body. The error text passed to EnsureSuccessAsync names the action and the campaign.
    /// </summary>
    private async Task SetCampaignActiveWithTokenAsync(
        string accountKey,
        string token,
        string campaignId,
        bool active,
        CancellationToken cancellationToken)
    {
        string operation = active ? "activate" : "deactivate";
        using HttpRequestMessage request = Authorized(
            HttpMethod.Post,
            new Uri(BaseUri, "api/client/campaign/" + Uri.EscapeDataString(campaignId) + "/" + operation),
            token);
        request.Content = Json("{}");
        using HttpResponseMessage response = await _requestLimiter.SendAsync(
            _httpClient, accountKey, request, cancellationToken);
        await EnsureSuccessAsync(
            response,
            active ? "запуска кампании Ozon " + campaignId : "остановки кампании Ozon " + campaignId,
            cancellationToken);
    }

    /// <summary>
    /// Lazy iterator. Array items that are not objects are skipped, so nulls or scalars in "list"
    /// never reach MapCampaign.
    /// </summary>
    private static IEnumerable<JsonElement> ReadCampaignElements(JsonElement root)
    {
        if (!TryProperty(root, "list", out JsonElement list))
        {
            yield break;
        }
        if (list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in list.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    yield return item;
                }
            }
        }
        else if (list.ValueKind == JsonValueKind.Object)
        {
            yield return list;
        }
    }

    /// <summary>
    /// Missing or null fields become empty strings or zero through PropertyText and MicroRubles.
    /// fromDate is parsed with the invariant culture and read as UTC, and text that fails to parse
    /// leaves StartedAt null.
    /// </summary>
    private static OzonAdCampaign MapCampaign(JsonElement row)
        => new()
        {
            Id = PropertyText(row, "id"),
            Title = PropertyText(row, "title"),
            State = PropertyText(row, "state"),
            PaymentType = PropertyText(row, "paymentType"),
            AdvObjectType = PropertyText(row, "advObjectType"),
            Placement = PropertyText(row, "placement"),
            ProductAutopilotStrategy = PropertyText(row, "productAutopilotStrategy"),
            Budget = MicroRubles(row, "budget"),
            DailyBudget = MicroRubles(row, "dailyBudget"),
            WeeklyBudget = MicroRubles(row, "weeklyBudget"),
            StartedAt = DateTimeOffset.TryParse(
                PropertyText(row, "fromDate"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset startedAt)
                ? startedAt : null,
            IsAutocreated = PropertyBoolean(row, "isAutocreated")
        };

    /// <summary>
    /// A raw value of 1500000 becomes 1.5 rubles. A missing property gives 0, and so does text that
    /// ParseNumber cannot read.
    /// </summary>
    private static decimal MicroRubles(JsonElement row, string name)
        => TryProperty(row, name, out JsonElement value)
            ? ParseNumber(value.ToString()) / 1_000_000m
            : 0m;

    private static void ValidateCredentials(string clientId, string clientSecret)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            throw new InvalidOperationException("В настройках магазина заполните Client ID и Client Secret Performance API Ozon.");
        }
    }

    /// <summary>
    /// NumberStyles.None accepts only plain digits within ulong range after trimming. Null, signs,
    /// spaces inside, or decimals all throw.
    /// </summary>
    private static void ValidateCampaignId(string campaignId)
    {
        if (!ulong.TryParse(campaignId?.Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out _))
        {
            throw new InvalidOperationException("Некорректный идентификатор кампании Ozon.");
        }
    }

    /// <summary>
    /// Returns a copy whose Skus are trimmed, non-empty and distinct. For example, [" 123", "123",
    /// "", null] becomes ["123"], which then passes the count and digit checks. The SKU count is
    /// checked before the digit rule, so too many SKUs is reported first.
    /// </summary>
    private static CreateOzonCampaignRequest ValidateCreationRequest(
        CreateOzonCampaignRequest value)
    {
        if (string.IsNullOrWhiteSpace(value.Title))
        {
            throw new InvalidOperationException("Укажите название кампании Ozon.");
        }
        if (value.WeeklyBudgetRubles <= 0)
        {
            throw new InvalidOperationException(
                "Недельный бюджет кампании должен быть больше нуля.");
        }

        string[] skus = value.Skus
            .Select(sku => sku?.Trim() ?? "")
            .Where(sku => sku.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (skus.Length == 0)
        {
            throw new InvalidOperationException(
                "Укажите хотя бы один SKU Ozon для рекламной кампании.");
        }
        if (skus.Length > MaximumCampaignProducts)
        {
            throw new InvalidOperationException(
                $"В одну рекламную кампанию Ozon можно добавить не более {MaximumCampaignProducts} товаров.");
        }
        if (skus.Any(sku => !ulong.TryParse(sku, NumberStyles.None,
            CultureInfo.InvariantCulture, out _)))
        {
            throw new InvalidOperationException("SKU Ozon должны содержать только цифры.");
        }
        // Only these two placement strings are accepted, and the match is exact and
        // case-sensitive. The same applies to the strategy check below.
        if (value.Placement is not ("PLACEMENT_TOP_PROMOTION"
            or "PLACEMENT_SEARCH_AND_CATEGORY"))
        {
            throw new InvalidOperationException(
                "Выбрано неподдерживаемое место размещения Ozon.");
        }
        if (value.ProductAutopilotStrategy is not ("MAX_CLICKS" or "TOP_MAX_CLICKS"))
        {
            throw new InvalidOperationException(
                "Выбрана неподдерживаемая стратегия кампании Ozon.");
        }

        return value with { Skus = skus };
    }

    /// <summary>
    /// Rounds to whole micro-rubles with midpoint away from zero, so 12.3456785 rubles becomes
    /// 12345678.5 and then 12345679. The result is sent as invariant digit text.
    /// </summary>
    private static string ToMicroRubles(decimal rubles)
    {
        decimal microRubles = decimal.Round(
            rubles * 1_000_000m,
            0,
            MidpointRounding.AwayFromZero);
        if (microRubles > ulong.MaxValue)
        {
            throw new InvalidOperationException(
                "Недельный бюджет кампании слишком большой.");
        }
        return ((ulong)microRubles).ToString(CultureInfo.InvariantCulture);
    }

    private static StringContent Json(string payload)
        => new(payload, Encoding.UTF8, "application/json");

    /// <summary>
    /// Every request asks for a JSON response and carries the token in the Authorization header.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, Uri uri, string token)
        => new(method, uri)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", token),
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
            }
        };

    /// <summary>
    /// ZIP archives begin with the bytes 0x50 0x4B, and the length test rejects buffers too short
    /// to hold a local-file signature.
    /// </summary>
    private static bool IsZip(byte[] bytes)
        => bytes.Length >= 4 && bytes[0] == 0x50 && bytes[1] == 0x4B;

    /// <summary>
    /// Cuts an inclusive date range into consecutive chunks of at most maximumDays days. Days 1
    /// through 10 with a maximum of 4 give 1–4, 5–8 and 9–10. If from is after to, the result is
    /// empty.
    /// </summary>
    private static IReadOnlyList<(DateOnly From, DateOnly To)> SplitPeriods(
        DateOnly from,
        DateOnly to,
        int maximumDays)
    {
        List<(DateOnly, DateOnly)> result = new();
        DateOnly cursor = from;
        while (cursor <= to)
        {
            DateOnly end = cursor.AddDays(maximumDays - 1);
            if (end > to)
            {
                end = to;
            }
            result.Add((cursor, end));
            cursor = end.AddDays(1);
        }
        return result;
    }

    /// <summary>
    /// Property names are matched ignoring case, and the first match wins. Non-object elements,
    /// including default elements, always report not found.
    /// </summary>
    private static bool TryProperty(JsonElement row, string name, out JsonElement value)
    {
        if (row.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in row.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Returns the trimmed text of the first listed property that exists and is not null. JSON
    /// strings come back without their quotes, and numbers come back as their raw text. If none is
    /// present, the result is "".
    /// </summary>
    private static string PropertyText(JsonElement row, params string[] names)
    {
        foreach (string name in names)
        {
            if (TryProperty(row, name, out JsonElement value)
                && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                return value.ToString().Trim();
            }
        }
        return "";
    }

    /// <summary>
    /// True for a JSON true, or for a string that bool.TryParse reads as true, such as "True".
    /// Anything else is false.
    /// </summary>
    private static bool PropertyBoolean(JsonElement row, string name)
    {
        return TryProperty(row, name, out JsonElement value)
            && (value.ValueKind == JsonValueKind.True
                || bool.TryParse(value.ToString(), out bool parsed) && parsed);
    }

    /// <summary>
    /// Some report lines arrive with the whole line wrapped in quotes, and a byte-order mark is
    /// also stripped. The outer quotes are removed only if every inner quote is doubled, so
    /// "a;""b""" becomes a;"b". A line like "a";"b" is returned unchanged, leaving its per-field
    /// quotes to SplitSemicolon.
    /// </summary>
    private static string TrimOuterQuotes(string value)
    {
        string result = value.Trim().TrimStart('\uFEFF');
        if (result.Length >= 2 && result[0] == '"' && result[^1] == '"')
        {
            for (int index = 1; index < result.Length - 1; index++)
            {
                if (result[index] == '"')
                {
                    // The loop stops before the closing quote, so index + 1 always points inside
                    // the string.
                    if (result[index + 1] == '"')
                    {
                        index++;
                        continue;
                    }
                    return result;
                }
            }

            result = result[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
        }

        return result;
    }

    /// <summary>
    /// Splits on semicolons outside quotes; quote characters are removed, and a doubled quote
    /// inside a quoted field becomes one literal quote. The result always has at least one element:
    /// "a;;b" gives ["a", "", "b"] and "" gives [""].
    /// </summary>
    private static string[] SplitSemicolon(string line)
    {
        List<string> result = new();
        StringBuilder current = new();
        bool quotes = false;
        for (int index = 0; index < line.Length; index++)
        {
            char symbol = line[index];
            if (symbol == '"')
            {
                if (quotes && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else
                {
                    quotes = !quotes;
                }
            }
            else if (symbol == ';' && !quotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(symbol);
            }
        }
        result.Add(current.ToString());
        return result.ToArray();
    }

    /// <summary>
    /// Headers are lowercased with RussianCulture and ё is replaced by е, so both spellings match
    /// the header tests in ParseReport.
    /// </summary>
    private static string NormalizeHeader(string value)
        => value.Trim().Trim('"').ToLower(RussianCulture).Replace('ё', 'е');

    /// <summary>
    /// Returns the first matching position or -1. Value then turns -1 into "", so a missing column
    /// reads as empty text, and as zero through ParseNumber.
    /// </summary>
    private static int Index(IReadOnlyList<string> values, Func<string, bool> predicate)
    {
        for (int index = 0; index < values.Count; index++)
        {
            if (predicate(values[index]))
            {
                return index;
            }
        }
        return -1;
    }

    private static string Value(IReadOnlyList<string> values, int index)
        => index >= 0 && index < values.Count ? values[index] : "";

    /// <summary>
    /// Math.Round on a decimal rounds midpoints to even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int Integer(IReadOnlyList<string> values, int index)
        => Convert.ToInt32(Math.Round(Decimal(values, index)));

    private static decimal Decimal(IReadOnlyList<string> values, int index)
        => ParseNumber(Value(values, index));

    /// <summary>
    /// Strips the ruble sign, percent, non-breaking and ordinary spaces, then tries RussianCulture,
    /// then the invariant culture with commas turned into dots. For example, "1 234,5 ₽" becomes
    /// "1234,5", which parses as 1234.5. Text that fails both attempts yields 0, so bad cells never
    /// throw.
    /// </summary>
    private static decimal ParseNumber(string value)
    {
        string text = value
            .Replace("₽", "", StringComparison.Ordinal)
            .Replace("%", "", StringComparison.Ordinal)
            .Replace("\u00a0", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .Trim();
        if (decimal.TryParse(text, NumberStyles.Any, RussianCulture, out decimal major)
            || decimal.TryParse(text.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out major))
        {
            return major;
        }
        return 0;
    }

    /// <summary>
    /// Empty or unreadable cells give null rather than throwing.
    /// </summary>
    private static DateOnly? ParseDate(string value)
        => DateOnly.TryParse(
            value.Trim().Trim('"'),
            RussianCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out DateOnly date) ? date : null;

    /// <summary>
    /// Disposes every per-key semaphore. The HTTP client and request limiter are disposed only when
    /// the _ownsClient and _ownsRequestLimiter flags say this instance owns them.
    /// </summary>
    public void Dispose()
    {
        foreach (SemaphoreSlim gate in _tokenGates.Values)
        {
            gate.Dispose();
        }
        foreach (SemaphoreSlim gate in _reportGates.Values)
        {
            gate.Dispose();
        }
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
        if (_ownsRequestLimiter)
        {
            _requestLimiter.Dispose();
        }
    }

    /// <summary>
    /// Returns one record per data row after the header. Blank input, or a report with no "sku"
    /// header, gives an empty list.
    /// </summary>
    public static IReadOnlyList<OzonAdProductStatistics> ParseReport(
        string report,
        string? campaignIdHint = null,
        IReadOnlyCollection<string>? expectedCampaignIds = null)
    {
        if (string.IsNullOrWhiteSpace(report))
        {
            return [];
        }

        // Blank lines are dropped, so headerIndex and the rows after it count only non-empty
        // lines.
        string[] lines = report
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToArray();
        // Campaign id comes from the hint first, then from "№ 123" or "кампания 123" text on the
        // first line, then from expectedCampaignIds when it holds exactly one id. Otherwise it
        // stays "". expectedCampaignIds is used only for this fallback.
        string campaignId = campaignIdHint?.Trim() ?? "";
        if (campaignId.Length == 0)
        {
            Match match = Regex.Match(
                lines.FirstOrDefault() ?? "",
                @"(?:№|кампани[яи])\s*([0-9]+)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success)
            {
                campaignId = match.Groups[1].Value;
            }
        }
        if (campaignId.Length == 0 && expectedCampaignIds is { Count: 1 })
        {
            campaignId = expectedCampaignIds.Single();
        }

        // Title lines above the table are skipped; the header is the first line with a column that
        // is exactly "sku" after normalizing.
        int headerIndex = Array.FindIndex(lines, x =>
            SplitSemicolon(TrimOuterQuotes(x)).Any(column => NormalizeHeader(column) == "sku"));
        if (headerIndex < 0)
        {
            return [];
        }

        string[] header = SplitSemicolon(TrimOuterQuotes(lines[headerIndex]))
            .Select(NormalizeHeader)
            .ToArray();
        int sku = Index(header, x => x == "sku");
        int name = Index(header, x => x.Contains("название товара"));
        int productPrice = Index(header, x => x.StartsWith("цена товара"));
        int impressions = Index(header, x => x.StartsWith("показы"));
        int clicks = Index(header, x => x.StartsWith("клики"));
        int baskets = Index(header, x => x.StartsWith("в корзину") || x.StartsWith("добавления в корзину"));
        int spend = Index(header, x => x.StartsWith("расход"));
        // Exact matches here keep "заказы модели" from being taken as the direct-orders column.
        // For each field, Index picks the first matching column.
        int directOrders = Index(header, x => x == "заказы" || x == "продано товаров");
        int associatedOrders = Index(header, x => x.Contains("заказы модели") || x == "продано товаров модели");
        // Direct and model-level revenue share the same prefixes and are told apart only by
        // whether "модел" appears in the header.
        int directRevenue = Index(header, x => (x.StartsWith("продажи") || x.StartsWith("выручка")) && !x.Contains("модел"));
        int associatedRevenue = Index(header, x => (x.StartsWith("продажи") || x.StartsWith("выручка")) && x.Contains("модел"));
        int orderedAmount = Index(header, x => x.StartsWith("заказано на сумму"));
        // When IsDailyDateHeader matches no column, Value returns "" and each row's Date is null.
        int date = Index(header, IsDailyDateHeader);

        List<OzonAdProductStatistics> result = new();
        foreach (string line in lines.Skip(headerIndex + 1))
        {
            string[] row = SplitSemicolon(TrimOuterQuotes(line));
            string skuText = Value(row, sku).Trim();
            // Rows with an empty SKU cell, and the "Всего"/"Итого" total rows, are not products
            // and are skipped.
            if (skuText.Length == 0
                || skuText.Equals("Всего", StringComparison.OrdinalIgnoreCase)
                || skuText.Equals("Итого", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            result.Add(new OzonAdProductStatistics
            {
                CampaignId = campaignId,
                Sku = skuText,
                Name = Value(row, name).Trim(),
                Date = ParseDate(Value(row, date)),
                ProductPrice = Decimal(row, productPrice),
                Impressions = Integer(row, impressions),
                Clicks = Integer(row, clicks),
                Baskets = Integer(row, baskets),
                DirectOrders = Integer(row, directOrders),
                AssociatedOrders = Integer(row, associatedOrders),
                DirectRevenue = Decimal(row, directRevenue),
                AssociatedRevenue = Decimal(row, associatedRevenue),
                Spend = Decimal(row, spend),
                OrderedAmount = Decimal(row, orderedAmount)
            });
        }
        return result;
    }
}
