/*
 * Writes a one-sheet Excel template of product identity columns followed by custom columns, and
 * reads a filled template back into per-product metadata. BuildTemplateColumns gives each custom
 * column a header that is unique after normalization, and both WriteTemplate and Import rely on
 * those headers. Import requires the product id and barcode columns. It maps each file header to a
 * field key, either by its exact template header or through a fixed legacy name. It then converts
 * every cell by field type and reports the headers it did not use. The sheet-aware Import overload
 * reads the stream twice, so it needs a seekable stream.
 */
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Services.SupplyExcel;

public sealed class SupplyProductSettingsWorkbookService(
    SupplyWorkbookService writer,
    SimpleXlsxTableReader reader)
{
    /// <summary>
    /// These headers serve both as written titles and, after NormalizeHeader, as the keys matched
    /// on import.
    /// </summary>
    public const string ProductIdHeader = "Артикул маркетплейса", VendorCodeHeader = "Артикул продавца";
    public const string ProductNameHeader = "Название товара", SizeHeader = "Размер", BarcodeHeader = "Баркод";
    public const string LabelHeader = "Этикетка", FulfillmentTaskHeader = "ТЗ фулфилмента";
    public const string SupplierNameHeader = "Поставщик / название", ModelHeader = "Вариация";
    public const string PriceHeader = "Оптовая цена", UrlHeader = "Ссылка поставщика", NoteHeader = "Примечание";
    public const string GtinHeader = "GTIN", MarkingHeader = "КИЗ";

    /// <summary>
    /// Always the first five columns in this order; WriteTemplate passes their 1-based positions as
    /// the writer's last argument.
    /// </summary>
    private static readonly IReadOnlyList<string> IdentityHeaders =
    [
        ProductIdHeader, VendorCodeHeader, ProductNameHeader, SizeHeader, BarcodeHeader
    ];
    /// <summary>
    /// Reserves identity names during header deduplication and keeps identity columns out of the
    /// ignored-header report.
    /// </summary>
    private static readonly HashSet<string> NormalizedIdentityHeaders =
        IdentityHeaders.Select(SimpleXlsxTableReader.NormalizeHeader).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Fixed header names mapped to bare field names, so a file whose column carries one of these
    /// titles still fills every template column of that field.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyFields =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [SimpleXlsxTableReader.NormalizeHeader(LabelHeader)] = "label_text",
            [SimpleXlsxTableReader.NormalizeHeader(FulfillmentTaskHeader)] = "fulfillment_tz",
            [SimpleXlsxTableReader.NormalizeHeader(SupplierNameHeader)] = "name",
            [SimpleXlsxTableReader.NormalizeHeader(ModelHeader)] = "product_model",
            [SimpleXlsxTableReader.NormalizeHeader(PriceHeader)] = "opt_price",
            [SimpleXlsxTableReader.NormalizeHeader(UrlHeader)] = "website_link",
            [SimpleXlsxTableReader.NormalizeHeader(NoteHeader)] = "note",
            [SimpleXlsxTableReader.NormalizeHeader(GtinHeader)] = "gtin",
            [SimpleXlsxTableReader.NormalizeHeader(MarkingHeader)] = "marking"
        };

    /// <summary>
    /// For each column the trimmed title is tried first, with an empty title becoming the fallback
    /// name. On a collision it tries "Title (SheetTitle)", then "Title (SheetTitle 2)", "Title
    /// (SheetTitle 3)" and so on. Example: three columns titled Model on sheet A give Model, Model
    /// (A) and Model (A 2).
    /// </summary>
    public static IReadOnlyList<SupplyTemplateImportColumn> BuildTemplateColumns(
        IEnumerable<SupplyTemplateCustomColumn> columns)
    {
        // Seeded with the identity headers, so a custom column titled like one of them gets a
        // sheet suffix instead of shadowing it.
        var used = new HashSet<string>(NormalizedIdentityHeaders, StringComparer.Ordinal);
        var result = new List<SupplyTemplateImportColumn>();
        foreach (var column in columns)
        {
            var baseHeader = column.Title.Trim();
            if (baseHeader.Length == 0) baseHeader = "Столбец";
            var header = baseHeader;
            var index = 1;
            // Collisions are judged on normalized text, so titles that normalize alike count as
            // duplicates.
            while (!used.Add(SimpleXlsxTableReader.NormalizeHeader(header)))
            {
                index++;
                header = index == 2
                    ? $"{baseHeader} ({column.SheetTitle})"
                    : $"{baseHeader} ({column.SheetTitle} {index - 1})";
            }
            // The key is built from the column's sheet and field; the header is only its display
            // name.
            result.Add(new SupplyTemplateImportColumn(SupplyTemplateValueKeys.For(column.Sheet, column.Field), header));
        }
        return result;
    }

    /// <summary>
    /// Deduplication runs over the filtered subset only, so a column may get a shorter header here
    /// than in the full template.
    /// </summary>
    public static IReadOnlyList<SupplyTemplateImportColumn> BuildSheetTemplateColumns(
        IEnumerable<SupplyTemplateCustomColumn> columns, string sheet)
        => BuildTemplateColumns(columns.Where(column => string.Equals(column.Sheet, sheet, StringComparison.Ordinal)));

    /// <summary>
    /// A null or blank title falls back to the default name; the timestamp uses local time.
    /// </summary>
    public static string TemplateFileName(string? sheetTitle = null)
    {
        var name = sheetTitle?.Trim() ?? "";
        return SupplyWorkbookService.CreateXlsxFileName(name.Length > 0 ? name : "Шаблон данных поставки", DateTime.Now);
    }

    /// <summary>
    /// Each item becomes one row: its five identity values, then one value per template column in
    /// column order. A blank sheet title uses the default sheet name.
    /// </summary>
    public void WriteTemplate(
        Stream destination,
        IReadOnlyCollection<SupplyProductSettingsTemplateItem> items,
        IReadOnlyList<SupplyTemplateImportColumn>? columns = null,
        string? sheetTitle = null)
    {
        // Null columns produce an identity-only template.
        var templateColumns = columns ?? [];
        writer.Write(
            destination,
            [
                new(
                    string.IsNullOrWhiteSpace(sheetTitle) ? "Шаблон данных" : SupplyWorkbookService.SafeSheetName(sheetTitle),
                    [.. IdentityHeaders, .. templateColumns.Select(column => column.Header)],
                    [
                        .. items.Select(item => (object?[])
                            (
                                [
                            item.MarketplaceProductId,
                            item.VendorCode,
                            item.ProductName,
                            item.Size,
                            item.Barcode,
                            .. templateColumns.Select(column => TemplateValue(column.Field, item.CustomValues))
                        ]))
                    ],
                    null,
                    null,
                    false,
                    [.. Enumerable.Range(1, IdentityHeaders.Count)]
                )
            ]
        );
    }

    /// <summary>
    /// Chooses the column set from the first sheet's name. If that name matches a column's sheet
    /// title (in SafeSheetName form, ignoring case), only that sheet's columns are used, so headers
    /// line up with a per-sheet template. Otherwise every editable column is used.
    /// </summary>
    public SupplyProductSettingsImportResult Import(
        Stream stream,
        string storeId,
        string marketplace,
        DateTimeOffset updatedAt,
        IReadOnlyList<SupplyTemplateCustomColumn> editableColumns,
        IEnumerable<string>? computedHeaders = null)
    {
        var sheetName = reader.ReadFirstSheetName(stream);
        // The second Import parses the stream from the start; a non-seekable stream stays where
        // the first read left it.
        if (stream.CanSeek) stream.Position = 0;
        var sheet = editableColumns.FirstOrDefault(column =>
            string.Equals(SupplyWorkbookService.SafeSheetName(column.SheetTitle), sheetName.Trim(),
                StringComparison.OrdinalIgnoreCase))?.Sheet;
        return Import(stream, storeId, marketplace, updatedAt,
            sheet == null ? BuildTemplateColumns(editableColumns) : BuildSheetTemplateColumns(editableColumns, sheet),
            computedHeaders);
    }

    public SupplyProductSettingsImportResult Import(
        Stream stream,
        string storeId,
        string marketplace,
        DateTimeOffset updatedAt,
        IReadOnlyList<SupplyTemplateImportColumn>? columns = null,
        IEnumerable<string>? computedHeaders = null)
    {
        var table = reader.ReadFirstSheet(stream);
        // Throws before any row is read if either key column is absent.
        RequireHeaders(table.Headers, ProductIdHeader, BarcodeHeader);
        var templateColumns = columns ?? [];
        // каждый заголовок файла читается в свой столбец: дубликаты имен
        // ('Вариация' есть в трех страницах) не могут схлопнуться
        var fileHeaders = table.Headers
            .Where(header => header.Trim().Length > 0)
            .Select(header => (Header: header.Trim(), Normalized: SimpleXlsxTableReader.NormalizeHeader(header)))
            .ToArray();
        var fileNormalized = fileHeaders.Select(header => header.Normalized).ToHashSet(StringComparer.Ordinal);
        var columnHeaders = templateColumns
            .Select(column => SimpleXlsxTableReader.NormalizeHeader(column.Header))
            .ToHashSet(StringComparer.Ordinal);
        // Computed headers that are also template headers are dropped here, so they are still read
        // as editable values. The rest are only kept out of the ignored list; their cells are
        // never read.
        var computed = (computedHeaders ?? [])
            .Select(SimpleXlsxTableReader.NormalizeHeader)
            .Where(header => !columnHeaders.Contains(header))
            .ToHashSet(StringComparer.Ordinal);
        // поля столбца берутся по пути (1:N): несколько столбцов одного поля
        // значимы все, а не только первый
        var sources = templateColumns
            .Where(column => fileNormalized.Contains(SimpleXlsxTableReader.NormalizeHeader(column.Header)))
            .Select(column => (column.Field, column.Header)).ToList();
        // Records legacy headers that supplied a value, so they are not reported as ignored.
        var usedLegacy = new HashSet<string>(StringComparer.Ordinal);
        // A header that already matches a template column is skipped. A legacy header fills only
        // those template columns of its field that have no source yet, so a column found by its
        // own header wins over the legacy one.
        foreach (var header in fileHeaders)
        {
            if (columnHeaders.Contains(header.Normalized)
                || !LegacyFields.TryGetValue(header.Normalized, out var field)) continue;
            foreach (var column in templateColumns.Where(column =>
                         string.Equals(SupplyTemplateValueKeys.FieldOf(column.Field), field, StringComparison.Ordinal)
                         && !sources.Any(source => source.Field == column.Field)))
            {
                sources.Add((column.Field, header.Header));
                usedLegacy.Add(header.Normalized);
            }
        }
        // Headers left over are returned as ignored, deduplicated case-insensitively under the
        // current culture and keeping the first spelling.
        var ignoredHeaders = fileHeaders
            .Where(header => !NormalizedIdentityHeaders.Contains(header.Normalized)
                             && !columnHeaders.Contains(header.Normalized)
                             && !computed.Contains(header.Normalized)
                             && !usedLegacy.Contains(header.Normalized))
            .Select(header => header.Header)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var products = new List<SupplyProductExcelMetadata>();
        for (var index = 0; index < table.Rows.Count; index++)
        {
            // Offsets by two so the reported number matches the sheet row when the header occupies
            // row 1; the first data row is reported as row 2.
            var rowNumber = index + 2;
            var row = table.Rows[index];
            var marketplaceProductId = Value(row, ProductIdHeader);
            var barcode = Value(row, BarcodeHeader);
            // The first row lacking either value aborts the whole import with no partial result.
            if (marketplaceProductId.Length == 0 || barcode.Length == 0)
                throw new InvalidOperationException(
                    $"Строка {rowNumber}: артикул маркетплейса и баркод обязательны.");
            // Every row gets a value for every source field, so a blank cell is stored as an empty
            // or converted value rather than omitted.
            products.Add(new()
            {
                StoreId = storeId,
                Marketplace = marketplace,
                MarketplaceProductId = marketplaceProductId,
                Barcode = barcode,
                CustomValues = sources.Count == 0
                    ? SupplyCustomValues.Empty
                    : sources.ToDictionary(source => source.Field, source =>
                        StoredValue(source.Field, Value(row, source.Header), rowNumber), StringComparer.Ordinal),
                UpdatedAt = updatedAt
            });
        }
        return new(products, ignoredHeaders);
    }

    /// <summary>
    /// Missing keys yield empty text. Flags are written as yes/no text, and a price is written as a
    /// number only when it parses above zero, otherwise as an empty cell.
    /// </summary>
    private static object? TemplateValue(string key, IReadOnlyDictionary<string, string> values)
    {
        var field = SupplyTemplateValueKeys.FieldOf(key);
        var text = values.GetValueOrDefault(key, "");
        if (SupplyWorkbookFieldKeys.IsFlag(field)) return SupplyTemplateFields.YesNoText(text);
        if (field == "opt_price")
        {
            var price = SupplyTemplateValues.ParsePrice(text);
            return price > 0 ? price : "";
        }
        return text;
    }

    /// <summary>
    /// Flags store "1" only when the text reads as yes and an empty string otherwise. A price that
    /// fails to parse throws with the row number; a valid one is stored in normalized form. Any
    /// other field is trimmed.
    /// </summary>
    private static string StoredValue(string key, string text, int rowNumber)
    {
        var field = SupplyTemplateValueKeys.FieldOf(key);
        if (SupplyWorkbookFieldKeys.IsFlag(field))
        {
            if (!SupplyTemplateFields.IsYes(text)) return "";
            return "1";
        }
        if (field == "opt_price")
        {
            if (!SupplyTemplateValues.TryParsePrice(text, out _))
                throw new InvalidOperationException($"Строка {rowNumber}: некорректная оптовая цена «{text}».");
            return SupplyTemplateValues.NormalizePrice(text);
        }
        return text.Trim();
    }

    /// <summary>
    /// Compares normalized forms, but the error lists the required names as given.
    /// </summary>
    private static void RequireHeaders(IReadOnlyCollection<string> actual, params string[] required)
    {
        var normalized = actual.Select(SimpleXlsxTableReader.NormalizeHeader).ToHashSet(StringComparer.Ordinal);
        var missing = required.Where(header =>
            !normalized.Contains(SimpleXlsxTableReader.NormalizeHeader(header))).ToArray();
        if (missing.Length > 0)
            throw new InvalidOperationException("В шаблоне не найдены колонки: " + string.Join(", ", missing));
    }

    private static string Value(IReadOnlyDictionary<string, string> row, string header) =>
        SimpleXlsxTableReader.Value(row, header);
}
