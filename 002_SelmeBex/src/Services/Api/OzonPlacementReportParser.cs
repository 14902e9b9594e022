/*
 * Turns an Ozon placement report, given as raw bytes, into a list of OzonPlacementRecord values.
 * Parse chooses the reader from the content. Bytes that start with the ZIP signature go to the
 * XLSX reader. Anything else is decoded as text and split as CSV. Both paths yield the same
 * XlsxTable of headers and header-keyed rows. Columns are then found by header name, and each kept
 * row's cells go through NormalizeSku, ParseDate and ParseNumber.
 */
using System.Globalization;
using System.IO;
using System.Text;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Api;

/// <summary>
/// Парсер отчёта Ozon о размещении (хранении) товаров.
/// Из отчёта берутся столбцы: дата, склад, SKU, артикул, кол-во экземпляров,
/// кол-во платных экземпляров, объём в мл, платный объём в мл и начисленная
/// стоимость размещения. Кроме XLSX, принимается тот же отчёт в виде CSV.
/// Строки без SKU или без распознаваемой даты пропускаются.
/// </summary>
public static class OzonPlacementReportParser
{
    /// <summary>
    /// Each array lists the accepted spellings of one header in priority order. FindColumn tries
    /// them first to last, so the first spelling found in the report wins.
    /// </summary>
    private static readonly string[] DateHeaders = ["Дата"];
    private static readonly string[] SkuHeaders = ["SKU"];
    private static readonly string[] OfferIdHeaders = ["Артикул"];
    private static readonly string[] WarehouseHeaders = ["Склад"];
    private static readonly string[] QuantityHeaders = ["Кол-во экземпляров"];
    private static readonly string[] PaidQuantityHeaders = ["Кол-во платных экземпляров"];
    private static readonly string[] VolumeHeaders = ["Суммарный объем в миллилитрах", "Суммарный объем в мл"];
    private static readonly string[] PaidVolumeHeaders = ["Платный объем в миллилитрах", "Платный объем в мл"];
    private static readonly string[] AmountHeaders = ["Начисленная стоимость размещения"];

    public static IReadOnlyList<OzonPlacementRecord> Parse(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);

        if (content.Length == 0)
        {
            return [];
        }

        // An XLSX file is a ZIP package, so the first bytes decide the reader without relying on a
        // file extension.
        XlsxTable table = IsZip(content) ? ReadXlsx(content) : ReadCsv(DecodeText(content));
        if (table.Rows.Count == 0)
        {
            return [];
        }

        // If any of these four headers is missing, RequireColumn throws and the whole parse stops
        // instead of returning partial data.
        string dateCol = RequireColumn(table.Headers, DateHeaders);
        string skuCol = RequireColumn(table.Headers, SkuHeaders);
        string amountCol = RequireColumn(table.Headers, AmountHeaders);
        string quantityCol = RequireColumn(table.Headers, QuantityHeaders);

        // Необязательные столбцы: их отсутствие не ломает разбор, а лишь обнуляет значения.
        string offerIdCol = FindColumn(table.Headers, OfferIdHeaders);
        string warehouseCol = FindColumn(table.Headers, WarehouseHeaders);
        string paidQuantityCol = FindColumn(table.Headers, PaidQuantityHeaders);
        string volumeCol = FindColumn(table.Headers, VolumeHeaders);
        string paidVolumeCol = FindColumn(table.Headers, PaidVolumeHeaders);

        List<OzonPlacementRecord> records = new(table.Rows.Count);
        foreach (IReadOnlyDictionary<string, string> row in table.Rows)
        {
            // Rows are tested in this order: an empty SKU first, then a date that does not parse.
            // Either case drops the row silently.
            string sku = NormalizeSku(Cell(row, skuCol));
            if (sku.Length == 0)
            {
                continue;
            }

            DateOnly? date = ParseDate(Cell(row, dateCol));
            if (date is null)
            {
                continue;
            }

            // Counts use Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5 becomes 4. A
            // missing optional column gives an empty header, Cell returns "", and the value
            // becomes zero.
            records.Add(new OzonPlacementRecord
            {
                Date = date.Value,
                Sku = sku,
                OfferId = Cell(row, offerIdCol),
                Warehouse = Cell(row, warehouseCol),
                Quantity = (int)Math.Round(ParseNumber(Cell(row, quantityCol))),
                PaidQuantity = (int)Math.Round(ParseNumber(Cell(row, paidQuantityCol))),
                VolumeMl = ParseNumber(Cell(row, volumeCol)),
                PaidVolumeMl = ParseNumber(Cell(row, paidVolumeCol)),
                Amount = ParseNumber(Cell(row, amountCol)),
            });
        }

        return records;
    }

    internal static XlsxTable ReadXlsx(byte[] content)
    {
        using MemoryStream stream = new(content, writable: false);
        return new SimpleXlsxTableReader().ReadFirstSheet(stream);
    }

    /// <summary>
    /// Читает тот же отчёт в виде CSV с разделителем ';' или ','.
    /// Разделитель выбирается по строке заголовков.
    /// </summary>
    internal static XlsxTable ReadCsv(string text)
    {
        // Empty or whitespace-only lines are dropped before the header line is chosen, so leading
        // blank lines do not become headers.
        string[] lines = text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Trim().Length > 0).ToArray();
        if (lines.Length == 0)
        {
            return new XlsxTable([], []);
        }

        // Ties go to ';'. For example, a header line with eight semicolons and no commas picks
        // ';', and one with no separator at all also picks ';'.
        char separator = lines[0].Count(symbol => symbol == ';') >= lines[0].Count(symbol => symbol == ',') ? ';' : ',';
        // UTF8Encoding.GetString keeps a byte-order mark as U+FEFF, so it is stripped here to let
        // the first header match its candidate name.
        string[] headers = SplitCsvLine(lines[0], separator).Select(header => header.Trim().TrimStart('\uFEFF')).ToArray();
        List<IReadOnlyDictionary<string, string>> rows = [];
        foreach (string line in lines.Skip(1))
        {
            List<string> values = SplitCsvLine(line, separator);
            Dictionary<string, string> row = new(StringComparer.Ordinal);
            for (int index = 0; index < headers.Length; index++)
            {
                if (headers[index].Length == 0)
                {
                    continue;
                }

                // Headers with empty names are skipped. For duplicate headers, TryAdd keeps the
                // first column. Rows shorter than the header line are padded with "".
                row.TryAdd(headers[index], index < values.Count ? values[index].Trim() : "");
            }

            rows.Add(row);
        }

        return new XlsxTable(headers, rows);
    }

    private static List<string> SplitCsvLine(string line, char separator)
    {
        List<string> cells = [];
        StringBuilder current = new();
        bool inQuotes = false;
        for (int index = 0; index < line.Length; index++)
        {
            char symbol = line[index];
            // Inside quotes, a doubled quote yields one literal quote and the index skips its
            // second half. Any other quote toggles quoted mode, so separators inside quotes stay
            // part of the cell.
            if (symbol == '"')
            {
                if (inQuotes && index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (symbol == separator && !inQuotes)
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(symbol);
            }
        }

        cells.Add(current.ToString());
        return cells;
    }

    private static string RequireColumn(IReadOnlyList<string> headers, IReadOnlyList<string> candidates)
    {
        string column = FindColumn(headers, candidates);
        if (column.Length == 0)
        {
            // The message names only the first candidate spelling.
            throw new InvalidOperationException("В отчёте Ozon о размещении нет столбца «" + candidates[0] + "». Похоже, Ozon изменил формат отчёта.");
        }

        return column;
    }

    /// <summary>Находит столбец по одному из возможных заголовков Ozon.</summary>
    internal static string FindColumn(IReadOnlyList<string> headers, IReadOnlyList<string> candidates)
    {
        // Matching compares normalized, upper-cased forms but returns the header exactly as
        // written in the table, because that exact text is the row dictionary key. Returns "" when
        // nothing matches.
        foreach (string candidate in candidates)
        {
            string normalized = Normalize(candidate);
            string? match = headers.FirstOrDefault(header => Normalize(header) == normalized);
            if (match is not null)
            {
                return match;
            }
        }

        return "";
    }

    private static string Normalize(string value) => SimpleXlsxTableReader.NormalizeHeader(value).ToUpperInvariant();

    /// <summary>
    /// An empty header stands for an absent optional column and always yields "".
    /// </summary>
    internal static string Cell(IReadOnlyDictionary<string, string> row, string header) =>
        header.Length > 0 && row.TryGetValue(header, out string? value) ? value.Trim() : "";

    /// <summary>SKU бывает числом (1648191754), но в XLSX читается как "1648191754" или
    /// как Excel-дробь; здесь приводим к каноничному виду, чтобы ключ совпадал со SKU Ozon.</summary>
    internal static string NormalizeSku(string value)
    {
        string text = value.Trim();
        // NumberStyles.Float accepts decimals and exponents, so "1648191754.0" and "1.648191754E9"
        // both become "1648191754". Fractional, zero or negative values, and non-numeric text,
        // fall through to the upper-cased text, so "abc-1" becomes "ABC-1".
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number)
            && number == decimal.Truncate(number)
            && number > 0)
        {
            return number.ToString("0", CultureInfo.InvariantCulture);
        }

        return text.ToUpperInvariant();
    }

    internal static DateOnly? ParseDate(string value)
    {
        if (value.Length == 0)
        {
            return null;
        }

        // Numbers in this open range are read as spreadsheet serial dates through
        // DateTime.FromOADate. Dotted day-month-year text does not parse as a double here, so it
        // reaches the format list below.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) &&
            serial > 20000 && serial < 80000)
        {
            return DateOnly.FromDateTime(DateTime.FromOADate(serial));
        }

        string[] formats =
        [
            "dd.MM.yyyy",
            "dd.MM.yyyy HH:mm:ss",
            "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-ddTHH:mm:ss.fffZ",
        ];
        // The exact formats are tried before the free-form fallback. A time part, if present, is
        // dropped by DateOnly.FromDateTime.
        if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsed))
        {
            return DateOnly.FromDateTime(parsed);
        }

        // Прочие формы записи даты разбираются без фиксированного формата; берём календарный день.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset offset)
            ? DateOnly.FromDateTime(offset.Date)
            : null;
    }

    internal static decimal ParseNumber(string value)
    {
        // Non-breaking and ordinary spaces are removed, and commas become dots. For example, "1
        // 234,56" becomes "1234.56" and gives 1234.56. Text that still fails to parse gives 0
        // instead of an error.
        string normalized = value.Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? number : 0;
    }

    /// <summary>
    /// 0x50 0x4B are the ASCII letters "PK" that open a ZIP local file header.
    /// </summary>
    internal static bool IsZip(byte[] content) => content.Length > 3 && content[0] == 0x50 && content[1] == 0x4B;

    internal static string DecodeText(byte[] content)
    {
        // Отчёты Ozon бывают в UTF-8 (с BOM или без); старые выгрузки — в Windows-1251.
        UTF8Encoding strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        // Strict decoding throws on any invalid UTF-8 sequence. That exception is the only signal
        // that moves decoding to code page 1251.
        try
        {
            return strictUtf8.GetString(content);
        }
        catch (DecoderFallbackException)
        {
            // On .NET, code page 1251 is available only after the code-pages provider is
            // registered, so registration must come before GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251).GetString(content);
        }
    }
}
