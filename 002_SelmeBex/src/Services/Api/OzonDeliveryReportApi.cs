/*
 * Requests and reads Ozon postings reports for one delivery scheme. CreateAsync asks for postings
 * processed from the fixed HistoryFrom date up to the given time and returns the report code.
 * ReadAsync downloads that code, reads the file as XLSX or CSV, finds columns by their header
 * names and keeps only delivered rows. The HTTP client is passed in and only used here.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using static SelmeBex.Services.Api.OzonSellerApiCalls;

namespace SelmeBex.Services.Api;

/// <summary>
/// The Ozon postings report of one scheme (FBO or FBS) from HistoryFrom to the request time, read
/// back as delivered sales. Creating and reading are separate so a caller can resume polling.
/// </summary>
public sealed class OzonDeliveryReportApi
{
    /// <summary>
    /// Computed once from the history policy; CreateAsync sends it as midnight with a Z suffix, so
    /// the date is read as UTC.
    /// </summary>
    public static DateOnly HistoryFrom { get; } = MarketplaceHistoryPolicy.GetApiEarliestDate(MarketplaceKind.Ozon);
    private readonly HttpClient _httpClient;

    public OzonDeliveryReportApi(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>Requests the report and returns its code.</summary>
    public Task<string> CreateAsync(string clientId, string apiKey, string scheme, DateTimeOffset now, CancellationToken cancellationToken)
        => CreateReportAsync(_httpClient, clientId, apiKey, "v1/report/postings/create", new
        {
            filter = new
            {
                processed_at_from = HistoryFrom.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                processed_at_to = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                delivery_schema = new[] { scheme }
            },
            language = "DEFAULT"
        }, cancellationToken);

    /// <summary>
    /// Returns null while the report is not ready. Rows with the status «Доставлен» and a delivery
    /// date become sales; everything else is left out.
    /// </summary>
    public async Task<IReadOnlyList<OzonDeliveredSale>?> ReadAsync(string clientId, string apiKey, string? code, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        var content = await TryDownloadReportAsync(_httpClient, clientId, apiKey, code, cancellationToken);
        // Null from the download means the report is not ready yet, and the caller polls again
        // with the same code; an empty file means a ready report with no rows.
        if (content is null) return null;
        if (content.Length == 0) return [];
        // A ZIP signature marks an XLSX file; anything else is decoded as CSV text.
        var table = OzonPlacementReportParser.IsZip(content)
            ? OzonPlacementReportParser.ReadXlsx(content)
            : OzonPlacementReportParser.ReadCsv(OzonPlacementReportParser.DecodeText(content));
        // Each column is looked up under alternative header names, such as «SKU», «OZON id» or
        // «Ozon ID» for the product id.
        string Column(params string[] names) => OzonPlacementReportParser.FindColumn(table.Headers, names);
        var posting = Column("Номер отправления");
        var status = Column("Статус");
        var delivered = Column("Дата доставки");
        var sku = Column("SKU", "OZON id", "Ozon ID");
        var name = Column("Наименование товара", "Название товара");
        var quantity = Column("Количество");
        var amount = Column("Итоговая стоимость товара", "Сумма отправления");
        var sales = new List<OzonDeliveredSale>();
        foreach (var row in table.Rows)
        {
            var deliveredOn = OzonPlacementReportParser.ParseDate(OzonPlacementReportParser.Cell(row, delivered));
            var productSku = OzonPlacementReportParser.NormalizeSku(OzonPlacementReportParser.Cell(row, sku));
            // A row needs a parseable delivery date, a non-empty normalized SKU and a status that
            // begins with «Доставлен», ignoring case; for example, a row with status «Доставлен»
            // but an empty delivery date is skipped.
            if (deliveredOn is null || productSku.Length == 0
                || !OzonPlacementReportParser.Cell(row, status).StartsWith("Доставлен", StringComparison.OrdinalIgnoreCase))
                continue;
            var amountText = OzonPlacementReportParser.Cell(row, amount);
            // Quantity is parsed as a number and rounded to the nearest whole value (Math.Round
            // rounds 2.5 to 2); an empty amount cell gives null rather than zero.
            sales.Add(new OzonDeliveredSale
            {
                PostingNumber = OzonPlacementReportParser.Cell(row, posting),
                Sku = productSku,
                Name = OzonPlacementReportParser.Cell(row, name),
                DeliveredOn = deliveredOn.Value,
                Quantity = (int)Math.Round(OzonPlacementReportParser.ParseNumber(OzonPlacementReportParser.Cell(row, quantity))),
                Amount = amountText.Length == 0 ? null : OzonPlacementReportParser.ParseNumber(amountText)
            });
        }
        return sales;
    }
}
