using System.Globalization;
using ClosedXML.Excel;

namespace SelmeBex.Services;

/// <summary>Sheet read as a header row plus rows keyed by the original header text.</summary>
public sealed record XlsxTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);

public sealed record XlsxNamedTable(string Name, XlsxTable Table);

/// <summary>
/// Reads .xlsx sheets as plain tables: the first used row is the header. Numbers come back in
/// invariant culture, dates as OLE serial numbers, empty rows are skipped.
/// </summary>
public sealed class SimpleXlsxTableReader
{
    public XlsxTable ReadFirstSheet(Stream stream)
    {
        using var workbook = new XLWorkbook(stream);
        return ReadTable(workbook.Worksheet(1));
    }

    public string ReadFirstSheetName(Stream stream)
    {
        using var workbook = new XLWorkbook(stream);
        return workbook.Worksheet(1).Name;
    }

    public IReadOnlyList<XlsxNamedTable> ReadSheets(Stream stream)
    {
        using var workbook = new XLWorkbook(stream);
        return workbook.Worksheets.Select(sheet => new XlsxNamedTable(sheet.Name, ReadTable(sheet))).ToArray();
    }

    /// <summary>Trimmed, lower-case, single spaces, "ё" read as "е".</summary>
    public static string NormalizeHeader(string? header)
        => string.Join(' ', (header ?? "").Replace('ё', 'е').Replace('Ё', 'Е')
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>The first cell whose header matches after normalization; a missing column reads as "".</summary>
    public static string Value(IReadOnlyDictionary<string, string> row, string header)
    {
        var normalized = NormalizeHeader(header);
        foreach (var pair in row)
        {
            if (NormalizeHeader(pair.Key) == normalized)
                return pair.Value?.Trim() ?? "";
        }
        return "";
    }

    private static XlsxTable ReadTable(IXLWorksheet sheet)
    {
        var used = sheet.RangeUsed();
        if (used is null)
            return new XlsxTable([], []);
        int firstRow = used.FirstRow().RowNumber(), lastRow = used.LastRow().RowNumber();
        int firstColumn = used.FirstColumn().ColumnNumber(), lastColumn = used.LastColumn().ColumnNumber();
        var headers = Enumerable.Range(firstColumn, lastColumn - firstColumn + 1)
            .Select(column => Text(sheet.Cell(firstRow, column)).Trim())
            .ToArray();
        var rows = new List<IReadOnlyDictionary<string, string>>();
        for (var rowNumber = firstRow + 1; rowNumber <= lastRow; rowNumber++)
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            var empty = true;
            for (var index = 0; index < headers.Length; index++)
            {
                if (headers[index].Length == 0)
                    continue;
                var text = Text(sheet.Cell(rowNumber, firstColumn + index));
                empty &= text.Trim().Length == 0;
                // Repeated headers keep the first column.
                row.TryAdd(headers[index], text);
            }
            if (!empty)
                rows.Add(row);
        }
        return new XlsxTable(headers, rows);
    }

    private static string Text(IXLCell cell)
    {
        var value = cell.Value;
        return value.Type switch
        {
            XLDataType.Blank or XLDataType.Error => "",
            XLDataType.Number => value.GetNumber().ToString(CultureInfo.InvariantCulture),
            XLDataType.DateTime => value.GetDateTime().ToOADate().ToString(CultureInfo.InvariantCulture),
            _ => value.ToString(CultureInfo.InvariantCulture)
        };
    }
}
