/*
 * Builds the costs workbook's sheets and parses an uploaded workbook back into typed cost and
 * expense rows. The builders turn row records into header-plus-cells sheets; the expense builder
 * also adds a hidden list sheet that feeds the expense dropdowns. Parse ignores sheet names and
 * classifies each sheet by its normalized headers. It then runs every row through ParseRows with
 * that sheet's row parser, which returns a row, an error message, or nothing for a row still
 * lacking a cost. Cells are looked up by normalized header, so column order in the uploaded file
 * does not matter.
 */
namespace SelmeBex.Services.Profitability;

/// <summary>Parse outcome with the rows found, row errors and barcodes still lacking costs.</summary>
public sealed record CostsWorkbookParseResult(
    CostsWorkbookData Data,
    IReadOnlyList<CostsWorkbookRowError> Errors,
    IReadOnlyList<CostsWorkbookBarcodeRow>? SkippedBarcodes = null)
{
    /// <summary>
    /// Never null: when SkippedBarcodes is omitted this returns an empty list.
    /// </summary>
    public IReadOnlyList<CostsWorkbookBarcodeRow> Skipped => SkippedBarcodes ?? [];
    /// <summary>
    /// Counts only accepted rows in the four data lists; errors and skipped barcodes are not
    /// included.
    /// </summary>
    public int RowCount => Data.AverageCosts.Count + Data.BarcodeCosts.Count + Data.SupplyCosts.Count + Data.ExternalExpenses.Count;
}

/// <summary>
/// Builds and parses the costs workbook.
///
/// Expense year, month and category are dropdowns over a hidden helper sheet.
/// </summary>
public static class CostsWorkbookService
{
    /// <summary>
    /// These names are used only when building; Parse identifies sheets by their headers, so a
    /// renamed sheet still parses.
    /// </summary>
    public const string AverageSheetName = "Себестоимость";
    public const string BarcodeSheetName = "Себестоимость по баркодам";
    public const string SupplySheetName = "Себестоимость по поставкам";
    public const string ExpenseSheetName = "Внешние расходы";
    public const string ExpenseListsSheetName = "Списки";

    /// <summary>
    /// These are the 1-based positions of Год, Месяц and Категория in ExpenseHeaders, so reordering
    /// those headers means updating these numbers.
    /// </summary>
    private const int ExpenseYearColumn = 1;
    private const int ExpenseMonthColumn = 2;
    private const int ExpenseCategoryColumn = 4;

    /// <summary>
    /// The order must match the cell order built in BuildProductSheets.
    /// </summary>
    private static readonly string[] BarcodeHeaders =
        ["Артикул WB", "Название", "Размер", "Баркод", "Маркетплейс", "Магазин", "Себестоимость", "Фулфилмент"];

    /// <summary>
    /// The order must match the cell order in BuildSupplySheets. Parse recognizes this sheet by
    /// Поставка plus Себестоимость.
    /// </summary>
    private static readonly string[] SupplyTemplateHeaders =
        ["Поставка", "Артикул WB", "Название", "Размер", "Баркод", "Принято, шт", "Маркетплейс", "Магазин", "Себестоимость", "Фулфилмент"];

    private static readonly string[] ExpenseHeaders =
        ["Год", "Месяц", "Артикул продавца", "Категория", "Сумма", "Магазины", "Самовыкупы, шт.", "SRID WB"];

    /// <summary>
    /// Column 1 holds years, 2 holds months and 3 holds categories; the ListValidations in
    /// BuildExpenseSheets refer to these columns by number.
    /// </summary>
    private static readonly string[] ExpenseListsHeaders = ["Год", "Месяц", "Статья расходов"];

    /// <summary>
    /// Produces a single barcode sheet. Decimal costs are written as double, and a missing cost
    /// stays null rather than becoming zero.
    /// </summary>
    public static IReadOnlyList<SupplyWorkbookService.WorkbookSheet> BuildProductSheets(IReadOnlyList<CostsWorkbookBarcodeRow> barcodes)
        => new SupplyWorkbookService.WorkbookSheet[]
        {
            new(BarcodeSheetName, BarcodeHeaders, barcodes.Select(row => new object[]
            {
                row.NmId, row.Title, row.TechSize, row.Barcode, row.Marketplace, row.Store,
                row.UnitCost is { } unitCost ? (double)unitCost : null,
                row.FulfillmentCost is { } fulfillmentCost ? (double)fulfillmentCost : null
            }).ToArray())
        };

    /// <summary>One row per accepted supply good.</summary>
    public static IReadOnlyList<SupplyWorkbookService.WorkbookSheet> BuildSupplySheets(IReadOnlyList<CostsWorkbookSupplyGoodRow> goods)
        => new SupplyWorkbookService.WorkbookSheet[]
        {
            new(SupplySheetName, SupplyTemplateHeaders, goods.Select(row => new object[]
            {
                row.SupplyId, row.NmId, row.Title, row.TechSize, row.Barcode, row.AcceptedQuantity, row.Marketplace, row.Store,
                row.UnitCost is { } unitCost ? (double)unitCost : null,
                row.FulfillmentCost is { } fulfillmentCost ? (double)fulfillmentCost : null
            }).ToArray())
        };

    /// <summary>
    /// Returns the visible expense sheet with dropdown validations, followed by the hidden list
    /// sheet that supplies the dropdown values.
    /// </summary>
    public static IReadOnlyList<SupplyWorkbookService.WorkbookSheet> BuildExpenseSheets(
        IReadOnlyList<CostsWorkbookExpenseRow> expenses,
        IReadOnlyList<int> years,
        IReadOnlyList<string> categories)
    {
        var lists = new List<object[]>();
        // The list sheet needs as many rows as its longest column. With 5 years and 8 categories
        // that is max(5, max(12, 8)) = 12 rows.
        for (var row = 0; row < Math.Max(years.Count, Math.Max(12, categories.Count)); row++)
        {
            // Each list row holds a year, a month number 1–12 and a category. A cell past the end
            // of its own list is null, so shorter columns end in blanks.
            lists.Add([
                row < years.Count ? years[row] : null,
                row < 12 ? row + 1 : null,
                row < categories.Count ? categories[row] : null
            ]);
        }

        return
        [
            new(ExpenseSheetName, ExpenseHeaders, expenses.Select(row => new object[]
            {
                row.Year, row.Month, row.VendorCode, row.Category, (double)row.Amount, row.Stores,
                row.SelfBuyoutUnits > 0 ? row.SelfBuyoutUnits : null, row.WbSelfBuyoutSrid
            }).ToArray())
            {
                // Each validation ties an expense column to a list-sheet column (1 years, 2
                // months, 3 categories) and to that column's count of filled entries.
                ListValidations =
                [
                    new(ExpenseYearColumn, ExpenseListsSheetName, 1, years.Count),
                    new(ExpenseMonthColumn, ExpenseListsSheetName, 2, 12),
                    new(ExpenseCategoryColumn, ExpenseListsSheetName, 3, categories.Count)
                ]
            },
            new(ExpenseListsSheetName, ExpenseListsHeaders, lists, Hidden: true)
        ];
    }

    /// <summary>Article ids saved in the workbook that the catalog does not know yet (SKU for Ozon, nmID for WB).</summary>
    public static IReadOnlyList<string> UnknownArticles(IReadOnlyList<CostsWorkbookAverageRow> rows, IReadOnlyCollection<long> knownNmIds)
    {
        // An empty known set returns no articles at all, rather than reporting every saved article
        // as unknown.
        if (knownNmIds.Count == 0)
        {
            return [];
        }

        var known = knownNmIds.ToHashSet();
        var unknown = new List<string>();
        // Duplicates of an unknown id are reported once, in the order they first appear.
        var seen = new HashSet<long>();
        foreach (var row in rows)
        {
            if (known.Contains(row.NmId) || !seen.Add(row.NmId))
            {
                continue;
            }

            // The invariant culture keeps the id as plain digits without group separators.
            unknown.Add(row.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        return unknown;
    }

    /// <summary>
    /// Offers three years back through one year ahead, plus any years already used, all limited to
    /// the same 2020–9999 range that ParseExpenseRow accepts. For example, currentYear 2022 gives
    /// 2019..2023; 2019 is dropped, leaving 2020..2023 plus any used years, deduplicated and
    /// sorted.
    /// </summary>
    public static IReadOnlyList<int> ExpenseYearOptions(int currentYear, IEnumerable<int> usedYears)
        => Enumerable.Range(currentYear - 3, 5)
            .Concat(usedYears)
            .Where(year => year is >= 2020 and <= 9999)
            .Distinct()
            .OrderBy(year => year)
            .ToArray();

    public static CostsWorkbookParseResult Parse(IReadOnlyList<XlsxNamedTable> sheets)
    {
        var average = new List<CostsWorkbookAverageRow>();
        var barcodes = new List<CostsWorkbookBarcodeRow>();
        var supplies = new List<CostsWorkbookSupplyRow>();
        var expenses = new List<CostsWorkbookExpenseRow>();
        var errors = new List<CostsWorkbookRowError>();
        var skippedBarcodes = new List<CostsWorkbookBarcodeRow>();
        var recognized = false;

        foreach (var sheet in sheets)
        {
            // Headers are normalized the same way as the Normalized constants, so the Contains
            // checks compare like with like.
            var actual = sheet.Table.Headers.Select(SimpleXlsxTableReader.NormalizeHeader).ToHashSet(StringComparer.Ordinal);
            // The branch order matters. A supply sheet also has Баркод and Артикул WB, and a
            // barcode sheet also has Артикул WB, so the more specific tests must run first. Each
            // sheet matches at most one branch, and a sheet matching none is ignored.
            if (actual.Contains(Normalized.Supply) && actual.Contains(Normalized.UnitCost))
            {
                recognized = true;
                ParseRows(sheet, errors, supplies, ParseSupplyRow);
            }
            else if (actual.Contains(Normalized.Barcode) && actual.Contains(Normalized.UnitCost))
            {
                recognized = true;
                ParseRows(sheet, errors, barcodes, ParseBarcodeRow);
                // A barcode sheet is read twice: once for rows that have costs, and once for rows
                // still waiting for costs.
                CollectSkippedBarcodes(sheet, skippedBarcodes);
            }
            else if (actual.Contains(Normalized.Year) && actual.Contains(Normalized.Month) && actual.Contains(Normalized.Amount))
            {
                recognized = true;
                ParseRows(sheet, errors, expenses, ParseExpenseRow);
            }
            else if (actual.Contains(Normalized.NmId) && actual.Contains(Normalized.UnitCost))
            {
                recognized = true;
                ParseRows(sheet, errors, average, ParseAverageRow);
            }
        }

        // The error has an empty sheet name and row 0 because it concerns the whole workbook, not
        // a single row.
        if (!recognized)
        {
            errors.Add(new CostsWorkbookRowError("", 0, "В книге нет листов затрат. Сначала выгрузите шаблон кнопкой «Скачать шаблон»."));
        }

        return new CostsWorkbookParseResult(new CostsWorkbookData(average, barcodes, supplies, expenses), errors, skippedBarcodes);
    }

    // Rows with a barcode that are still waiting for costs.
    private static void CollectSkippedBarcodes(XlsxNamedTable sheet, List<CostsWorkbookBarcodeRow> skipped)
    {
        // A row is collected only if its cost is blank, its barcode is filled and its article id
        // is valid. Rows with a blank cost and an invalid id vanish silently, because
        // ParseBarcodeRow also skips blank-cost rows before checking the id.
        foreach (var row in sheet.Table.Rows)
        {
            var unitCost = Value(row, Normalized.UnitCost);
            var barcode = Value(row, Normalized.Barcode);
            if (unitCost.Length > 0 || barcode.Length == 0 || !TryParseId(Value(row, Normalized.NmId), out var nmId))
            {
                continue;
            }

            // Costs are left null, and marketplace and store are empty, since the parsed sheet
            // does not read them back.
            skipped.Add(new CostsWorkbookBarcodeRow(nmId, Value(row, Normalized.Title), Value(row, Normalized.TechSize), barcode, null, null, "", ""));
        }
    }

    /// <summary>
    /// A parser either returns a row with a null error, sets an error, or returns null with no
    /// error to skip the row silently.
    /// </summary>
    private delegate T RowParser<T>(IReadOnlyDictionary<string, string> row, out string? error) where T : class;

    private static void ParseRows<T>(XlsxNamedTable sheet, List<CostsWorkbookRowError> errors, List<T> target, RowParser<T> parse)
        where T : class
    {
        for (var index = 0; index < sheet.Table.Rows.Count; index++)
        {
            var parsed = parse(sheet.Table.Rows[index], out var error);
            // A set error wins, even if a value was also returned.
            if (error is not null)
            {
                // Data index 0 is reported as spreadsheet row 2, the row just below the header.
                errors.Add(new CostsWorkbookRowError(sheet.Name, index + 2, error));
            }
            else if (parsed is not null)
            {
                target.Add(parsed);
            }
        }
    }

    /// <summary>
    /// The id is validated before the blank-cost check, so a row with an invalid article id is
    /// reported even when its cost is empty. The barcode parser does the reverse.
    /// </summary>
    private static CostsWorkbookAverageRow? ParseAverageRow(IReadOnlyDictionary<string, string> row, out string? error)
    {
        error = null;
        if (!TryParseId(Value(row, Normalized.NmId), out var nmId))
        {
            error = "Некорректный артикул (nmID WB или SKU Ozon)";
            return null;
        }

        var unitCost = Value(row, Normalized.UnitCost);
        if (unitCost.Length == 0)
        {
            return null;
        }

        // TryParseMoney already rejects negatives, and a blank fulfillment counts as 0.
        if (!TryParseMoney(unitCost, out var cost) || !TryParseOptionalMoney(row, Normalized.Fulfillment, out var fulfillment))
        {
            error = "Некорректная сумма";
            return null;
        }

        return new CostsWorkbookAverageRow(nmId, Value(row, Normalized.Title), cost, fulfillment);
    }

    private static CostsWorkbookBarcodeRow? ParseBarcodeRow(IReadOnlyDictionary<string, string> row, out string? error)
    {
        error = null;
        var unitCost = Value(row, Normalized.UnitCost);
        if (unitCost.Length == 0)
        {
            return null;
        }

        if (!TryParseId(Value(row, Normalized.NmId), out var nmId))
        {
            error = "Некорректный артикул WB";
            return null;
        }

        var barcode = Value(row, Normalized.Barcode);
        if (barcode.Length == 0)
        {
            error = "Баркод не указан";
            return null;
        }

        if (!TryParseMoney(unitCost, out var cost) || cost < 0)
        {
            error = "Некорректная себестоимость";
            return null;
        }

        if (!TryParseOptionalMoney(row, Normalized.Fulfillment, out var fulfillment))
        {
            error = "Некорректный фулфилмент";
            return null;
        }

        // A fulfillment of 0, whether typed or blank, is stored as null.
        return new CostsWorkbookBarcodeRow(nmId, Value(row, Normalized.Title), Value(row, Normalized.TechSize), barcode, cost, fulfillment > 0 ? fulfillment : null, "", "");
    }

    private static CostsWorkbookSupplyRow? ParseSupplyRow(IReadOnlyDictionary<string, string> row, out string? error)
    {
        error = null;
        // Both ids are checked before the blank-cost skip, so a row with no cost but a bad supply
        // number still produces an error.
        if (!TryParseId(Value(row, Normalized.Supply), out var supplyId))
        {
            error = "Некорректный номер поставки";
            return null;
        }

        if (!TryParseId(Value(row, Normalized.NmId), out var nmId))
        {
            error = "Некорректный артикул WB";
            return null;
        }

        var unitCost = Value(row, Normalized.UnitCost);
        if (unitCost.Length == 0)
        {
            return null;
        }

        if (!TryParseMoney(unitCost, out var cost) || !TryParseOptionalMoney(row, Normalized.Fulfillment, out var fulfillment))
        {
            error = "Некорректная сумма";
            return null;
        }

        // The barcode is passed through as read and may be empty; it is not validated here.
        return new CostsWorkbookSupplyRow(supplyId, nmId, Value(row, Normalized.Barcode), cost, fulfillment);
    }

    private static CostsWorkbookExpenseRow? ParseExpenseRow(IReadOnlyDictionary<string, string> row, out string? error)
    {
        error = null;
        // The year is parsed with the current culture, and its range matches ExpenseYearOptions.
        if (!int.TryParse(Value(row, Normalized.Year), out var year) || year is < 2020 or > 9999)
        {
            error = "Год должен быть от 2020 до 9999";
            return null;
        }

        if (!TryParseMonth(Value(row, Normalized.Month), out var month))
        {
            error = "Месяц должен быть числом 1–12 или названием";
            return null;
        }

        if (!TryParseMoney(Value(row, Normalized.Amount), out var amount) || amount < 0)
        {
            error = "Некорректная сумма";
            return null;
        }

        var selfBuyoutText = Value(row, Normalized.SelfBuyoutUnits);
        var selfBuyout = 0;
        // A blank self-buyout count means 0. BuildExpenseSheets writes 0 back as null, so the cell
        // round-trips as blank.
        if (selfBuyoutText.Length > 0 && (!int.TryParse(selfBuyoutText, out selfBuyout) || selfBuyout < 0))
        {
            error = "Количество самовыкупов должно быть неотрицательным целым числом";
            return null;
        }

        // The SRID header is normalized on every call rather than taken from Normalized.
        return new CostsWorkbookExpenseRow(year, month, Value(row, Normalized.VendorCode), Value(row, Normalized.Category), amount, Value(row, Normalized.Stores), selfBuyout, Value(row, SimpleXlsxTableReader.NormalizeHeader("SRID WB")));
    }

    /// <summary>
    /// This is a linear scan that normalizes each key and returns the first match. A missing column
    /// or a null cell yields an empty string, and values are trimmed.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> row, string header)
    {
        foreach (var pair in row)
        {
            if (SimpleXlsxTableReader.NormalizeHeader(pair.Key) == header)
            {
                return pair.Value?.Trim() ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// Only positive integers pass, so "0" and "-5" are both rejected.
    /// </summary>
    private static bool TryParseId(string text, out long value)
        => long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0;

    /// <summary>
    /// Spaces and non-breaking spaces are removed and a comma becomes the decimal point, so "1
    /// 234,50" becomes "1234.50", which parses as 1234.50. A text like "1,234.50" turns into
    /// "1.234.50" and fails. Negative values are rejected.
    /// </summary>
    private static bool TryParseMoney(string text, out decimal value)
        => decimal.TryParse(text.Replace(" ", "", StringComparison.Ordinal).Replace("\u00A0", "", StringComparison.Ordinal).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0;

    /// <summary>
    /// A blank cell counts as success with value 0; only non-empty text that fails to parse returns
    /// false.
    /// </summary>
    private static bool TryParseOptionalMoney(IReadOnlyDictionary<string, string> row, string header, out decimal value)
    {
        var text = Value(row, header);
        if (text.Length == 0)
        {
            value = 0;
            return true;
        }

        return TryParseMoney(text, out value);
    }

    private static bool TryParseMonth(string text, out int month)
    {
        // Any numeric text is judged only as a number, so "13" fails without trying month names.
        if (int.TryParse(text, out month))
        {
            return month is >= 1 and <= 12;
        }

        // The ru-RU MonthNames array has 13 entries with an empty last one, hence the length
        // check. Only these nominative forms match, ignoring case, so "Январь" gives 1.
        var months = System.Globalization.CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.MonthNames;
        for (var index = 0; index < months.Length; index++)
        {
            if (months[index].Length > 0 && string.Equals(months[index], text, StringComparison.CurrentCultureIgnoreCase))
            {
                month = index + 1;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each normalized header is computed once and shared by sheet detection and cell lookups, so
    /// both sides use identical forms.
    /// </summary>
    private static class Normalized
    {
        public static readonly string NmId = SimpleXlsxTableReader.NormalizeHeader("Артикул WB");
        public static readonly string Title = SimpleXlsxTableReader.NormalizeHeader("Название");
        public static readonly string TechSize = SimpleXlsxTableReader.NormalizeHeader("Размер");
        public static readonly string Barcode = SimpleXlsxTableReader.NormalizeHeader("Баркод");
        public static readonly string Supply = SimpleXlsxTableReader.NormalizeHeader("Поставка");
        public static readonly string UnitCost = SimpleXlsxTableReader.NormalizeHeader("Себестоимость");
        public static readonly string Fulfillment = SimpleXlsxTableReader.NormalizeHeader("Фулфилмент");
        public static readonly string Year = SimpleXlsxTableReader.NormalizeHeader("Год");
        public static readonly string Month = SimpleXlsxTableReader.NormalizeHeader("Месяц");
        public static readonly string VendorCode = SimpleXlsxTableReader.NormalizeHeader("Артикул продавца");
        public static readonly string Category = SimpleXlsxTableReader.NormalizeHeader("Категория");
        public static readonly string Amount = SimpleXlsxTableReader.NormalizeHeader("Сумма");
        public static readonly string Stores = SimpleXlsxTableReader.NormalizeHeader("Магазины");
        public static readonly string SelfBuyoutUnits = SimpleXlsxTableReader.NormalizeHeader("Самовыкупы, шт.");
    }
}
