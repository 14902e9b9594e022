/*
 * Builds .xlsx files with ClosedXML in two ways. Write and the SaveCustom methods turn caller-made
 * WorkbookSheet lists into sheets through AddSheet, then attach dropdown validations once every
 * sheet exists. SaveToFileAsync instead picks sheet keys from SupplyWorkbookOptions, filters and
 * orders the column settings for each key, and fills each sheet through WriteSupplySheet,
 * SupplyValue and WritePhoto. Both paths share SafeSheetName with a numbered suffix for clashing
 * names, SetValue for typed cells and FormatSheet for the bold frozen header, the autofilter and
 * column widths. File saving runs inside Task.Run.
 */
using System.Globalization;
using ClosedXML.Excel;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Services;

/// <summary>
/// Writes Excel workbooks: the supply workbook and the plain table exports of the other pages.
/// </summary>
public sealed class SupplyWorkbookService
{
    /// <summary>Dropdown on a one-based column, fed by ListCount cells of a column of another sheet below its header.</summary>
    public sealed record WorkbookListValidation(int Column, string ListSheetName, int ListColumn, int ListCount);

    /// <summary>One sheet: a header row, then the rows. LockedColumns (one-based) are shaded as not for editing.</summary>
    public sealed record WorkbookSheet(
        string Name,
        IReadOnlyList<string> Headers,
        IReadOnlyList<object?[]> Rows,
        IReadOnlyList<WorkbookListValidation>? ListValidations = null,
        IReadOnlyList<double>? ColumnWidths = null,
        bool Hidden = false,
        IReadOnlyList<int>? LockedColumns = null);

    /// <summary>
    /// Dropdowns cover rows 2 through 1000 of their column however many data rows there are, which
    /// includes empty rows below the data up to that row.
    /// </summary>
    private const int ValidationRows = 1000;
    /// <summary>
    /// Row height in points given to any row that receives a picture; the picture itself is sized
    /// 72 by 76.
    /// </summary>
    private const double PhotoRowHeight = 60;

    /// <summary>The folder when it exists, else the user's Downloads folder.</summary>
    public static string ResolveExistingDirectory(string? folder)
        => !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder) ? folder : DownloadsDirectory();

    /// <summary>
    /// Trims the name, replaces each character that is invalid in a file name with '_', falls back
    /// to a fixed name when nothing remains, and appends a timestamp to the second; for example
    /// "a/b" becomes "a_b_yyyy-MM-dd_HH-mm-ss.xlsx" with the digits filled in.
    /// </summary>
    public static string CreateXlsxFileName(string name, DateTime timestamp)
    {
        var safe = string.Concat(name.Trim().Select(symbol => Path.GetInvalidFileNameChars().Contains(symbol) ? '_' : symbol));
        // The time part uses hyphens rather than colons because ':' is not allowed in Windows file
        // names.
        return $"{(safe.Length > 0 ? safe : "SytaBex")}_{timestamp:yyyy-MM-dd_HH-mm-ss}.xlsx";
    }

    /// <summary>
    /// Prefixes the marketplace with the Russian word for supply, then goes through the same
    /// sanitizing and timestamping as any other export.
    /// </summary>
    public static string CreateSupplyFileName(string marketplace, DateTime timestamp)
        => CreateXlsxFileName($"Поставка {marketplace}", timestamp);

    /// <summary>Excel sheet names: at most 31 characters, none of : \ / ? * [ ].</summary>
    public static string SafeSheetName(string name)
    {
        // Apostrophes are trimmed from both ends after the spaces, since Excel rejects sheet names
        // that begin or end with one.
        var safe = string.Concat(name.Select(symbol => ":\\/?*[]".Contains(symbol) ? '_' : symbol)).Trim().Trim('\'');
        // An empty result becomes a default Russian name, and anything longer than 31 characters
        // is cut to its first 31.
        return safe.Length == 0 ? "Лист" : safe.Length > 31 ? safe[..31] : safe;
    }

    /// <summary>
    /// Throws when there are no sheets; otherwise builds every sheet first, then adds the list
    /// validations, then saves into the given stream.
    /// </summary>
    public void Write(Stream destination, IReadOnlyList<WorkbookSheet> sheets)
    {
        if (sheets.Count == 0)
            throw new InvalidOperationException("Нет данных для выгрузки.");
        using var workbook = new XLWorkbook();
        // ToArray runs AddSheet for every sheet right away, before the validation loop looks up
        // list sheets by name.
        var added = sheets.Select(sheet => (Sheet: sheet, Worksheet: AddSheet(workbook, sheet))).ToArray();
        // Validations go in after every sheet exists, since a list sheet may come later.
        foreach (var (sheet, worksheet) in added)
        {
            foreach (var validation in sheet.ListValidations ?? [])
            {
                // A count of zero or less would give an empty or inverted range, so that
                // validation is skipped.
                if (validation.ListCount <= 0)
                    continue;
                // The list sheet is found by its sanitized name. The list starts below the header,
                // so a ListCount of 5 covers rows 2 to 6 of ListColumn.
                var list = workbook.Worksheet(SafeSheetName(validation.ListSheetName))
                    .Range(2, validation.ListColumn, validation.ListCount + 1, validation.ListColumn);
                // The second argument of List turns on the in-cell dropdown arrow.
                worksheet.Range(2, validation.Column, ValidationRows, validation.Column).CreateDataValidation().List(list, true);
            }
        }
        workbook.SaveAs(destination);
    }

    /// <summary>
    /// Saves into the Downloads folder under the user profile, which is created when absent, and
    /// wraps the returned path in a FileInfo.
    /// </summary>
    public async Task<FileInfo> SaveCustomToDownloadsAsync(string baseName, IReadOnlyList<WorkbookSheet> sheets, CancellationToken cancellationToken = default)
        => new(await SaveCustomToDirectoryAsync(DownloadsDirectory(), baseName, sheets, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The token can only cancel the task before it starts; once it is running, the write goes on
    /// to the end.
    /// </summary>
    public Task<string> SaveCustomToDirectoryAsync(string directory, string baseName, IReadOnlyList<WorkbookSheet> sheets, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, CreateXlsxFileName(baseName, DateTime.Now));
            // The using block closes the file before the path is returned to the caller.
            using (var stream = File.Create(path))
                Write(stream, sheets);
            return path;
        }, cancellationToken);

    /// <summary>
    /// Supply workbook: a sheet for the fulfillment, the supplier and each chosen custom sheet, with the
    /// enabled columns in their order, photos as pictures and a total quantity formula. A bare file
    /// name goes to Downloads and ".xlsx" is added when missing; the path written is returned.
    /// </summary>
    public Task<string> SaveToFileAsync(string filePath, IReadOnlyList<SupplyExportRow> rows, SupplyWorkbookOptions options, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // A bare name has no directory part and goes to Downloads, so "supply" becomes
            // "<Downloads>/supply.xlsx". A name with a different extension keeps it and gains
            // .xlsx, so "plan.csv" becomes "plan.csv.xlsx".
            var path = Path.GetDirectoryName(filePath) is { Length: > 0 } ? filePath : Path.Combine(DownloadsDirectory(), filePath);
            if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
                path += ".xlsx";
            // Sheet order is fulfillment, then the Buyer-key sheet, then the custom sheets in the
            // order of the options. Each entry pairs the key used to select column settings with
            // the title used for the tab.
            var sheets = new List<(string Key, string Title)>();
            if (options.IncludeFulfillment) sheets.Add((SupplyWorkbookSheetKeys.Fulfillment, SupplyWorkbookSheetKeys.Title(SupplyWorkbookSheetKeys.Fulfillment)));
            if (options.IncludeBuyer) sheets.Add((SupplyWorkbookSheetKeys.Buyer, SupplyWorkbookSheetKeys.Title(SupplyWorkbookSheetKeys.Buyer)));
            sheets.AddRange(options.CustomSheets.Select(sheet => (sheet.Key, sheet.Title)));
            if (sheets.Count == 0)
                throw new InvalidOperationException("Выберите хотя бы один лист Excel.");
            // When no column settings are saved, SupplyExcelColumnDefaults.Merge is called with an
            // empty list and the custom sheet keys.
            var settings = options.ColumnSettings.Count > 0
                ? options.ColumnSettings
                : SupplyExcelColumnDefaults.Merge([], options.CustomSheets.Select(sheet => sheet.Key));
            using var workbook = new XLWorkbook();
            foreach (var (key, title) in sheets)
            {
                // Cancellation is checked only between sheets; a sheet that is being filled and
                // the final save are not interrupted.
                cancellationToken.ThrowIfCancellationRequested();
                // Only the enabled columns of this key are written, sorted by Order. A key with
                // none still gets a sheet, with only formatting on it.
                var columns = settings.Where(column => column.Sheet == key && column.IsEnabled).OrderBy(column => column.Order).ToArray();
                var name = SafeSheetName(title);
                // Clashing titles are tried with " 2", " 3" and so on until the name is free.
                for (var index = 2; workbook.Worksheets.Contains(name); index++)
                    name = SafeSheetName($"{title} {index}");
                WriteSupplySheet(workbook.Worksheets.Add(name), key, columns, rows, options.Images);
            }
            // The target folder is created first, because the given path may point into a folder
            // that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            workbook.SaveAs(path);
            return path;
        }, cancellationToken);

    /// <summary>
    /// Row 1 gets the column titles and export row i goes to sheet row i + 2. Photo columns get
    /// pictures; every other column goes through SupplyValue and SetValue. A bold SUM total row
    /// follows the data when a quantity column is present.
    /// </summary>
    private static void WriteSupplySheet(IXLWorksheet worksheet, string sheet, IReadOnlyList<SupplyExcelColumnSetting> columns,
        IReadOnlyList<SupplyExportRow> rows, IReadOnlyDictionary<string, SupplyWorkbookImage> images)
    {
        for (var index = 0; index < columns.Count; index++)
            worksheet.Cell(1, index + 1).Value = columns[index].Title;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            for (var index = 0; index < columns.Count; index++)
            {
                var cell = worksheet.Cell(rowIndex + 2, index + 1);
                if (columns[index].Field == SupplyWorkbookFieldKeys.Photos)
                    WritePhoto(worksheet, cell, row.PhotoUrl, images);
                else
                    SetValue(cell, SupplyValue(row, sheet, columns[index].Field));
            }
        }
        // FindIndex returns -1 when there is no quantity column, so the +1 turns "absent" into 0
        // and a found column into its one-based number.
        var quantityColumn = columns.ToList().FindIndex(column => column.Field == SupplyWorkbookFieldKeys.QuantityToSupply) + 1;
        if (quantityColumn > 0 && rows.Count > 0)
        {
            var totalRow = rows.Count + 2;
            // The "Итого" label goes in column A, or in column B when the quantity itself is in
            // column A, so the label never lands on the total cell.
            worksheet.Cell(totalRow, quantityColumn == 1 ? 2 : 1).Value = "Итого";
            // With 3 rows the total is in row 5 and sums rows 2 to 4, for example SUM(C2:C4) for
            // column C.
            worksheet.Cell(totalRow, quantityColumn).FormulaA1 =
                $"SUM({worksheet.Cell(2, quantityColumn).Address}:{worksheet.Cell(totalRow - 1, quantityColumn).Address})";
            worksheet.Row(totalRow).Style.Font.Bold = true;
        }
        // lastRow leaves out the total row, so the autofilter spans the header and the data only.
        // At least one column is formatted even when no column is enabled.
        FormatSheet(worksheet, Math.Max(1, columns.Count), rows.Count + 1, null);
        var photoColumn = columns.ToList().FindIndex(column => column.Field == SupplyWorkbookFieldKeys.Photos) + 1;
        // A fixed width of 12 overrides the width FormatSheet gave the photo column.
        if (photoColumn > 0)
            worksheet.Column(photoColumn).Width = 12;
    }

    /// <summary>
    /// For template-value fields, a value stored under the sheet-specific key wins, then one stored
    /// under the bare field name; the row's own property is used only when neither exists.
    /// </summary>
    private static object? SupplyValue(SupplyExportRow row, string sheet, string field)
    {
        // Per-sheet values and custom fields come from the stored template values first.
        if (SupplyTemplateValueKeys.IsTemplateValueField(field)
            && (row.CustomValues.TryGetValue(SupplyTemplateValueKeys.For(sheet, field), out var stored)
                || row.CustomValues.TryGetValue(field, out stored)))
        {
            // Stored flags become yes/no text. Stored prices are parsed, and a parsed price of
            // zero or less becomes an empty cell.
            if (SupplyWorkbookFieldKeys.IsFlag(field)) return SupplyTemplateFields.YesNoText(stored);
            if (field == SupplyWorkbookFieldKeys.SupplierPrice) return SupplyTemplateValues.ParsePrice(stored) is var price && price > 0 ? price : "";
            return stored;
        }
        // Prices and unit costs of zero or less and a null marking are written as empty cells.
        // Flag fields with no stored value get YesNoText(null), and any unknown field is empty.
        return field switch
        {
            SupplyWorkbookFieldKeys.WarehouseName => row.WarehouseName,
            SupplyWorkbookFieldKeys.RecommendationMode => row.RecommendationMode,
            SupplyWorkbookFieldKeys.LabelText => row.LabelText,
            SupplyWorkbookFieldKeys.Title => row.Title,
            SupplyWorkbookFieldKeys.FulfillmentTask => row.FulfillmentTask,
            SupplyWorkbookFieldKeys.Size => row.TechSize,
            SupplyWorkbookFieldKeys.WbSize => row.WbSize,
            SupplyWorkbookFieldKeys.Color => row.Color,
            SupplyWorkbookFieldKeys.MarketplaceProductId => row.MarketplaceProductId,
            SupplyWorkbookFieldKeys.SellerArticle => row.VendorCode,
            SupplyWorkbookFieldKeys.Barcode => row.Barcode,
            SupplyWorkbookFieldKeys.QuantityToSupply => row.QuantityToSupply,
            SupplyWorkbookFieldKeys.SupplierName => row.SupplierName,
            SupplyWorkbookFieldKeys.ProductModel => row.ProductModel,
            SupplyWorkbookFieldKeys.SupplierPrice => row.SupplierPrice > 0 ? row.SupplierPrice : "",
            SupplyWorkbookFieldKeys.SupplierUrl => row.SupplierUrl,
            SupplyWorkbookFieldKeys.Tnved => row.Tnved,
            SupplyWorkbookFieldKeys.Note => row.Note,
            SupplyWorkbookFieldKeys.Gtin => row.Gtin,
            SupplyWorkbookFieldKeys.Brand => row.Brand,
            SupplyWorkbookFieldKeys.Category => row.Category,
            SupplyWorkbookFieldKeys.Region => row.RegionName,
            SupplyWorkbookFieldKeys.Marketplace => row.Marketplace,
            SupplyWorkbookFieldKeys.PhotoUrl => row.PhotoUrl,
            SupplyWorkbookFieldKeys.Marking => row.NeedsMarking is { } marking ? (marking ? "Да" : "Нет") : "",
            SupplyWorkbookFieldKeys.UnitCost => row.UnitCost > 0 ? row.UnitCost : "",
            _ when SupplyWorkbookFieldKeys.IsFlag(field) => SupplyTemplateFields.YesNoText(null),
            _ => ""
        };
    }

    /// <summary>A picture from the prepared images or a local file; otherwise the photo link as text.</summary>
    private static void WritePhoto(IXLWorksheet worksheet, IXLCell cell, string photo, IReadOnlyDictionary<string, SupplyWorkbookImage> images)
    {
        // The photo string is first looked up among the prepared images by key. Failing that, it
        // is read as a local file path when such a file exists.
        byte[]? data = images.TryGetValue(photo, out var image) ? image.Data
            : photo.Length > 0 && File.Exists(photo) ? File.ReadAllBytes(photo) : null;
        if (data is null)
        {
            // With no image bytes, the link or path text is written into the cell instead.
            cell.Value = photo;
            return;
        }
        try
        {
            using var stream = new MemoryStream(data);
            // The picture is moved 2 pixels in from the cell's corner and given a fixed size.
            worksheet.AddPicture(stream).MoveTo(cell, 2, 2).WithSize(72, 76);
            worksheet.Row(cell.Address.RowNumber).Height = PhotoRowHeight;
        }
        catch (Exception)
        {
            // A format ClosedXML cannot place stays a link.
            cell.Value = File.Exists(photo) ? "" : photo;
        }
    }

    /// <summary>
    /// Writes one caller-defined sheet: a unique sanitized name, headers in row 1 and values from
    /// row 2, then formatting, shading of locked columns and hiding.
    /// </summary>
    private static IXLWorksheet AddSheet(XLWorkbook workbook, WorkbookSheet sheet)
    {
        var name = SafeSheetName(sheet.Name);
        // Uses the same clash numbering as the supply sheets.
        for (var index = 2; workbook.Worksheets.Contains(name); index++)
            name = SafeSheetName($"{sheet.Name} {index}");
        var worksheet = workbook.Worksheets.Add(name);
        for (var index = 0; index < sheet.Headers.Count; index++)
            worksheet.Cell(1, index + 1).Value = sheet.Headers[index];
        for (var rowIndex = 0; rowIndex < sheet.Rows.Count; rowIndex++)
        {
            var values = sheet.Rows[rowIndex];
            for (var index = 0; index < values.Length; index++)
                SetValue(worksheet.Cell(rowIndex + 2, index + 1), values[index]);
        }
        // Rows may be longer than the header, and the widest row counts; with 3 headers and one
        // row of 5 values, formatting spans 5 columns.
        var columnCount = Math.Max(1, Math.Max(sheet.Headers.Count, sheet.Rows.Count == 0 ? 0 : sheet.Rows.Max(row => row.Length)));
        FormatSheet(worksheet, columnCount, sheet.Rows.Count + 1, sheet.ColumnWidths);
        // Locked columns are shaded from the header down to the last data row, and at least
        // through row 2 when there are no rows. Only the fill colour is set; the sheet is not
        // protected.
        foreach (var column in sheet.LockedColumns ?? [])
            worksheet.Range(1, column, Math.Max(2, sheet.Rows.Count + 1), column).Style.Fill.BackgroundColor = XLColor.FromHtml("#EDEDED");
        // A hidden sheet still exists in the workbook, so Write can still point dropdown lists at
        // it.
        if (sheet.Hidden)
            worksheet.Hide();
        return worksheet;
    }

    /// <summary>
    /// lastRow counts the header row, so a value of 1 means there is no data and no autofilter is
    /// added.
    /// </summary>
    private static void FormatSheet(IXLWorksheet worksheet, int columnCount, int lastRow, IReadOnlyList<double>? widths)
    {
        var header = worksheet.Range(1, 1, 1, columnCount);
        header.Style.Font.Bold = true;
        header.Style.Alignment.WrapText = true;
        worksheet.SheetView.FreezeRows(1);
        if (lastRow > 1)
            worksheet.Range(1, 1, lastRow, columnCount).SetAutoFilter();
        if (widths is not null)
        {
            // Given widths replace autofit entirely and cover only as many columns as are listed;
            // any other columns keep the default width.
            for (var index = 0; index < widths.Count; index++)
                worksheet.Column(index + 1).Width = widths[index];
            return;
        }
        // Autofit reads at most the first 200 rows, so longer sheets are sized by those rows; each
        // width is then clamped between 8 and 60.
        worksheet.Columns(1, columnCount).AdjustToContents(1, Math.Min(lastRow, 200));
        foreach (var column in worksheet.Columns(1, columnCount))
            column.Width = Math.Clamp(column.Width, 8, 60);
    }

    /// <summary>
    /// A null value leaves the cell blank. A DateTimeOffset keeps its clock time and drops the
    /// offset, and a DateOnly becomes midnight. Every numeric type is stored as double, so long
    /// values above 2^53 lose precision. Any other type is written as text in the current culture.
    /// </summary>
    private static void SetValue(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null:
                break;
            case string text:
                cell.Value = text;
                break;
            case bool flag:
                cell.Value = flag;
                break;
            case DateTime date:
                cell.Value = date;
                // A midnight value shows only the date; any other time of day adds hours and
                // minutes.
                cell.Style.DateFormat.Format = date.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm";
                break;
            case DateTimeOffset offset:
                SetValue(cell, offset.DateTime);
                break;
            case DateOnly day:
                SetValue(cell, day.ToDateTime(TimeOnly.MinValue));
                break;
            case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                break;
            default:
                cell.Value = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
                break;
        }
    }

    /// <summary>
    /// Builds the path from the user profile and creates the folder, so callers can write into it
    /// directly.
    /// </summary>
    private static string DownloadsDirectory()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(path);
        return path;
    }
}
