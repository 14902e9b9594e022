/*
 * Reads WB stock reports that arrive either as zip archives of CSV files or as bare CSV text.
 * WbDailyStockCsvParser sums per-day quantities by NmID across offices and archive entries and
 * rejects any malformed row. WbInventoryMetricsCsvParser maps each warehouse row to a
 * SupplyStockRecord and quietly substitutes defaults for unreadable values. Both use the shared
 * ParseRows tokenizer, and both find columns by header names reduced to lower-case letters and
 * digits, so spacing, punctuation and a leading byte-order mark do not matter.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Warehouse;

namespace SelmeBex.Services.Api;

internal static class WbDailyStockCsvParser
{
    /// <summary>
    /// Tries the content as a zip and sums every .csv entry. If zip reading fails with
    /// InvalidDataException and the bytes do not start with the zip signature "PK", it reparses
    /// them as UTF-8 CSV text. Errors from content that does start with "PK" propagate, including
    /// an archive with no CSV entries and a bad row.
    /// </summary>
    public static WbDailyStockCsvReport ParseArchive(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (content.Length == 0) throw new InvalidDataException("CSV истории остатков WB пуст.");
        try
        {
            using var stream = new MemoryStream(content, false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var entries = archive.Entries.Where(entry => entry.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (entries.Length == 0) throw new InvalidDataException("В архиве истории остатков WB нет CSV.");
            var reports = new List<WbDailyStockCsvReport>();
            foreach (var entry in entries)
            {
                using var entryStream = entry.Open();
                using var reader = new StreamReader(entryStream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                reports.Add(ParseCsv(reader.ReadToEnd()));
            }
            return Combine(reports);
        }
        catch (InvalidDataException) when (content.Length < 2
            || content[0] != (byte)'P' || content[1] != (byte)'K')
        {
            return ParseCsv(System.Text.Encoding.UTF8.GetString(content));
        }
    }

    public static WbDailyStockCsvReport ParseCsv(string csv)
    {
        var rows = WbInventoryMetricsCsvParser.ParseRows(csv);
        if (rows.Count == 0) throw new InvalidDataException("CSV истории остатков WB пуст.");
        // Normalized headers locate the NmID and OfficeName columns. OfficeName must exist but its
        // values are never read, so rows for different offices simply add up.
        var headers = rows[0].Select(Normalize).ToArray();
        var nmIndex = Array.IndexOf(headers, "nmid");
        var officeIndex = Array.IndexOf(headers, "officename");
        // A day column is any raw header that parses as dd.MM.yyyy or yyyy-MM-dd, and every other
        // column is ignored.
        var dayColumns = rows[0].Select((header, index) => (
                Date: ParseHeaderDate(header.Trim().TrimStart('\uFEFF')),
                Index: index
            ))
            .Where(value => value.Date is not null)
            .Select(value => (Date: value.Date!.Value, value.Index))
            .ToArray();
        if (nmIndex < 0 || officeIndex < 0 || dayColumns.Length == 0)
        {
            throw new InvalidDataException("CSV истории остатков WB не содержит NmID, OfficeName или дневные столбцы.");
        }
        var totals = new Dictionary<(DateOnly Date, string ProductId), int>();
        foreach (var row in rows.Skip(1))
        {
            // Rows made only of whitespace are skipped here, since ParseRows already drops only
            // rows whose fields are all empty.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            // One bad row fails the whole report. NmID must be an integer from 1 to int.MaxValue,
            // and each day cell must be a non-negative integer.
            if (row.Length <= Math.Max(nmIndex, officeIndex)
                || !long.TryParse(row[nmIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out var nm)
                || nm <= 0
                || nm > int.MaxValue)
            {
                throw new InvalidDataException("CSV истории остатков WB содержит строку без NmID.");
            }
            foreach (var (date, columnIndex) in dayColumns)
            {
                if (row.Length <= columnIndex || !int.TryParse(
                        row[columnIndex].Trim(),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var quantity)
                    || quantity < 0)
                {
                    throw new InvalidDataException($"Некорректный остаток WB за {date:dd.MM.yyyy}.");
                }
                // Quantities are keyed by day and NmID text. Two office rows for NmID 123 with 5
                // and 3 in the same day column therefore yield one entry of 8, and the checked sum
                // throws OverflowException rather than wrapping.
                var key = (date, nm.ToString(CultureInfo.InvariantCulture));
                totals[key] = checked(totals.GetValueOrDefault(key) + quantity);
            }
        }
        // The date set holds every day column found, even when no data rows followed.
        return new WbDailyStockCsvReport(
            dayColumns.Select(value => value.Date).ToHashSet(),
            totals.Select(value => new WbDailyStockQuantity(
                    value.Key.Date,
                    value.Key.ProductId,
                    value.Value))
                .ToArray());
    }

    /// <summary>
    /// Merges the per-entry reports by uniting their date sets and summing quantities that share a
    /// day and NmID, with the same overflow check.
    /// </summary>
    private static WbDailyStockCsvReport Combine(IEnumerable<WbDailyStockCsvReport> reports)
    {
        var dates = new HashSet<DateOnly>();
        var totals = new Dictionary<(DateOnly Date, string ProductId), int>();
        foreach (var report in reports)
        {
            dates.UnionWith(report.Dates);
            foreach (var quantity in report.Quantities)
            {
                var key = (quantity.Date, quantity.ProductId);
                totals[key] = checked(totals.GetValueOrDefault(key) + quantity.Quantity);
            }
        }
        return new WbDailyStockCsvReport(
            dates,
            totals.Select(value => new WbDailyStockQuantity(
                    value.Key.Date,
                    value.Key.ProductId,
                    value.Value))
                .ToArray());
    }

    /// <summary>
    /// Trims, strips a leading byte-order mark, lower-cases and keeps only letters and digits, so
    /// "Office Name" becomes "officename".
    /// </summary>
    private static string Normalize(string value)
        => new string(value.Trim().TrimStart('\uFEFF').ToLowerInvariant()
            .Where(char.IsLetterOrDigit).ToArray());

    private static DateOnly? ParseHeaderDate(string value)
        => DateOnly.TryParseExact(
                value,
                ["dd.MM.yyyy", "yyyy-MM-dd"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date)
            ? date
            : null;
}

internal static class WbInventoryMetricsCsvParser
{
    /// <summary>
    /// Empty input yields no records, and so does an archive with no .csv entries. Content that is
    /// not a readable zip is parsed as UTF-8 CSV instead. Records from several entries are
    /// concatenated without merging.
    /// </summary>
    public static IReadOnlyList<SupplyStockRecord> ParseArchive(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (content.Length == 0) return Array.Empty<SupplyStockRecord>();

        using var memory = new MemoryStream(content, writable: false);
        try
        {
            using var archive = new ZipArchive(
                memory,
                ZipArchiveMode.Read,
                leaveOpen: false);
            var records = new List<SupplyStockRecord>();
            foreach (var entry in archive.Entries.Where(e =>
                         e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)))
            {
                using var rawStream = entry.Open();
                using var reader = new StreamReader(
                    rawStream,
                    System.Text.Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true);
                records.AddRange(ParseCsv(reader.ReadToEnd()));
            }
            return records;
        }
        catch (InvalidDataException)
        {
            return ParseCsv(System.Text.Encoding.UTF8.GetString(content));
        }
    }

    public static IReadOnlyList<SupplyStockRecord> ParseCsv(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<SupplyStockRecord>();

        var rows = ParseRows(csv);
        if (rows.Count < 2) return Array.Empty<SupplyStockRecord>();

        // Maps each normalized header to its column index. Headers that reduce to nothing are
        // dropped, and for duplicates the first column wins.
        var headers = rows[0]
            .Select(NormalizeHeader)
            .Select(static (header, index) => new { Name = header, Index = index })
            .Where(static value => value.Name.Length > 0)
            .GroupBy(static value => value.Name, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.First().Index, StringComparer.Ordinal);

        var records = new List<SupplyStockRecord>();
        foreach (var row in rows.Skip(1))
        {
            // Each field is looked up through one or more header aliases tried in order. Missing
            // columns read as empty text and as zero numbers.
            var nmId = ReadCount(row, headers, "nmid", "артикулwb");
            var chrtId = ReadCount(row, headers, "chrtid", "идразмера");
            var warehouseName = ReadText(row, headers, "officename", "warehousename", "склад").Trim();
            // A row is kept only when it has a positive NmID or ChrtID and a non-blank warehouse
            // name; any other row is skipped without error.
            if (nmId <= 0 && chrtId <= 0) continue;
            if (string.IsNullOrWhiteSpace(warehouseName)) continue;

            records.Add(new SupplyStockRecord
            {
                NmId = nmId,
                ChrtId = chrtId,
                WarehouseExternalId = CreateWarehouseKey(warehouseName),
                WarehouseName = warehouseName,
                RegionName = ReadText(row, headers, "regionname", "регион").Trim(),
                VendorCode = ReadText(row, headers, "vendorcode", "артикулпродавца").Trim(),
                Title = ReadText(row, headers, "name", "title", "название").Trim(),
                TechSize = ReadText(row, headers, "sizename", "размер").Trim(),
                Quantity = ReadCount(row, headers, "stockcount", "остаток"),
                InWayToClient = ReadCount(row, headers, "toclientcount", "впутикклиенту"),
                InWayFromClient = ReadCount(row, headers, "fromclientcount", "впутиотклиента"),
                OrdersCount = ReadCount(row, headers, "orderscount", "заказы"),
                BuyoutCount = ReadCount(row, headers, "buyoutcount", "выкупы", "продано"),
                BuyoutPercent = ReadDecimal(row, headers, "buyoutpercent", "выкуп"),
                LostOrdersCount = ReadCount(row, headers, "lostorderscount", "упущенныезаказы"),
                LostOrdersSum = ReadDecimal(row, headers, "lostorderssum", "упущенныесумма"),
                AvgStockTurnoverDays = ReadDecimal(row, headers, "avgstockturnover", "оборачиваемость"),
                SaleRateDays = ReadDecimal(row, headers, "salerate", "скоростьпродаж"),
            });
        }

        return records;
    }

    /// <summary>
    /// Splits CSV text into rows of fields in one pass. A double quote toggles quoted mode and is
    /// not kept, a doubled quote inside quotes becomes one literal quote, and commas and CR, LF or
    /// CRLF split only outside quotes. For example a,"b,""c""" gives the fields a and b,"c".
    /// </summary>
    internal static List<string[]> ParseRows(string csv)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            if (c == '"')
            {
                if (quoted && i + 1 < csv.Length && csv[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                    continue;
                }

                quoted = !quoted;
                continue;
            }

            if (!quoted && c == ',')
            {
                row.Add(field.ToString());
                field.Clear();
                continue;
            }

            if (!quoted && c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                AddRow(rows, row);
                continue;
            }

            field.Append(c);
        }

        // The last field and row are flushed after the loop because the text need not end with a
        // line break.
        row.Add(field.ToString());
        AddRow(rows, row);
        return rows;
    }

    private static void AddRow(ICollection<string[]> rows, List<string> row)
    {
        // Rows whose fields are all empty, such as blank lines, are discarded, and the buffer is
        // cleared either way for the next row.
        if (row.Any(static value => value.Length > 0)) rows.Add(row.ToArray());
        row.Clear();
    }

    /// <summary>
    /// Tries an invariant integer first, then an invariant decimal, then a ru-RU number, and
    /// returns 0 if all three fail. Decimals are clamped to the int range and truncated toward
    /// zero. For example "12.7" gives 12, and "12,5" fails the invariant parse but reads as 12.5
    /// under ru-RU, giving 12.
    /// </summary>
    private static int ReadCount(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<string, int> headers,
        params string[] names)
    {
        var value = ReadText(row, headers, names).Trim();
        if (int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var integer))
        {
            return integer;
        }

        // Group separators are disallowed in the invariant attempt so that a comma-decimal value
        // such as "12,5" is not misread as 125.
        if (!decimal.TryParse(
                    value,
                    NumberStyles.Number & ~NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out var number)
                && !decimal.TryParse(
                    value,
                    NumberStyles.Number,
                    CultureInfo.GetCultureInfo("ru-RU"),
                    out number))
        {
            return 0;
        }

        if (number >= int.MaxValue) return int.MaxValue;
        if (number <= int.MinValue) return int.MinValue;
        return decimal.ToInt32(decimal.Truncate(number));
    }

    /// <summary>
    /// Uses the same order as ReadCount: invariant without group separators first, then ru-RU,
    /// otherwise 0m.
    /// </summary>
    private static decimal ReadDecimal(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<string, int> headers,
        params string[] names)
    {
        var value = ReadText(row, headers, names).Trim();
        if (decimal.TryParse(
                value,
                NumberStyles.Number & ~NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var result))
        {
            return result;
        }

        return decimal.TryParse(
            value,
            NumberStyles.Number,
            CultureInfo.GetCultureInfo("ru-RU"),
            out result)
            ? result
            : 0m;
    }

    private static string ReadText(
        IReadOnlyList<string> row,
        IReadOnlyDictionary<string, int> headers,
        params string[] names)
    {
        // Aliases are normalized like headers and tried in order. The first one present whose
        // index lies inside this row wins, so a short row yields empty text rather than an
        // exception.
        foreach (var name in names)
        {
            if (headers.TryGetValue(NormalizeHeader(name), out var index)
                && index >= 0
                && index < row.Count)
            {
                return row[index];
            }
        }

        return "";
    }

    /// <summary>
    /// Strips a leading byte-order mark and keeps only lower-cased letters and digits, so "Stock
    /// Count" and "stock_count" both become "stockcount".
    /// </summary>
    private static string NormalizeHeader(string value)
        => new(value.TrimStart('\uFEFF')
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());

    /// <summary>
    /// Collapses whitespace runs to single spaces and upper-cases the name behind a fixed prefix,
    /// so " north  hub " becomes "WB-OFFICE:NORTH HUB".
    /// </summary>
    private static string CreateWarehouseKey(string name)
        => "WB-OFFICE:" + string.Join(
                " ",
                name.Trim().Split(
                    Array.Empty<char>(),
                    StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();
}
