/*
 * Turns semicolon-separated text into unit-cost and external-expense entries. Both parsers take
 * trimmed lines from Lines, skipping blank ones and those starting with #, along with their
 * 1-based numbers. They split each line with Split and choose the layout by column count. Numbers
 * and dates go through ParseDecimal and ParseDate, and any bad value throws a FormatException from
 * FormatError that names the line. A row whose key cell is not a number is skipped only when
 * IsHeader accepts it. Unit costs collapse to one entry per supply, nmID and barcode; expenses
 * come back in file order, one per data line.
 */
using System.Globalization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services;

/// <summary>
/// Парсер пользовательских данных CSV. Некорректная строка приводит к исключению
/// с номером строки; строки-заголовки пропускаются.
/// </summary>
public static class CsvDataParser
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    /// <param name="text">
    /// Текст CSV. Форматы строк:
    /// <list type="bullet">
    /// <item><description>nmID;себестоимость — общая себестоимость;</description></item>
    /// <item><description>поставка;nmID;себестоимость — себестоимость конкретной поставки;</description></item>
    /// <item><description>поставка;nmID;баркод;себестоимость — переопределение для баркода поставки;</description></item>
    /// <item><description>nmID;дата;себестоимость;фулфилмент;резерв — себестоимость с даты начала действия;</description></item>
    /// <item><description>поставка;nmID;баркод;дата;себестоимость;фулфилмент;резерв — то же для баркода поставки.</description></item>
    /// </list>
    /// </param>
    public static IReadOnlyList<UnitCostEntry> ParseUnitCosts(string text)
    {
        // Each entry keeps its optional start date and its position among accepted rows for the
        // final grouping by supply, nmID and barcode. In that grouping an undated row ranks below
        // any dated one, so a row dated 01.03.2024 replaces an undated row for the same key even
        // if it comes first in the file.
        var entries = new List<(UnitCostEntry Entry, DateOnly? EffectiveFromDate, int Index)>();
        foreach (var (lineRaw, number) in Lines(text))
        {
            var cols = Split(lineRaw);
            // Accepted column counts are 2, 3, 4, 5 and 7.
            if (cols.Length is not (>= 2 and <= 5 or 7)) throw FormatError(number, "ожидается nmID;себестоимость, поставка;nmID;себестоимость, поставка;nmID;баркод;себестоимость, nmID;дата;себестоимость;фулфилмент;резерв или поставка;nmID;баркод;дата;себестоимость;фулфилмент;резерв");

            var has5Columns = cols.Length == 5;
            var has7Columns = cols.Length == 7;
            // Layouts with 3, 4 or 7 columns begin with a supply number, so nmID is column 1; with
            // 2 or 5 columns it is column 0.
            var nmColumn = !has5Columns && cols.Length >= 3 ? 1 : 0;
            // A header row is skipped before the supply cell is checked.
            if (!long.TryParse(cols[nmColumn], out var nmId) || nmId <= 0)
            {
                // Допустим заголовок из любого внешнего шаблона.
                if (!IsHeader(cols[nmColumn])) throw FormatError(number, "nmID должен быть положительным целым числом");
                continue;
            }

            long? supplyId = null;
            // An empty supply cell leaves SupplyId null, so the row ;123;450 is a general cost for
            // nmID 123.
            if (!has5Columns && cols.Length >= 3 && cols[0].Length > 0)
            {
                if (!long.TryParse(cols[0], out var parsedSupply))
                    throw FormatError(number, "номер поставки должен быть целым числом");
                supplyId = parsedSupply;
            }

            // Only the 4-column layout requires a barcode; the 7-column one accepts it empty.
            var barcode = cols.Length is 4 or 7 ? cols[2].Trim() : "";
            if (cols.Length == 4 && barcode.Length == 0)
                throw FormatError(number, "баркод не может быть пустым в формате себестоимости по баркоду");
            DateOnly? effectiveFromDate = null;
            var costColumn = cols.Length - 1;
            var fulfillmentCost = 0m;
            // For 5 columns the date, cost and fulfillment are columns 1, 2 and 3; for 7 columns
            // they are columns 3, 4 and 5. An empty date leaves no start date and a blank
            // fulfillment becomes 0. Other layouts take the cost from the last column.
            if (has5Columns || has7Columns)
            {
                var datePosition = has5Columns ? 1 : 3;
                if (cols[datePosition].Length > 0)
                    effectiveFromDate = ParseDate(cols[datePosition], number, "дата начала действия");
                costColumn = has5Columns ? 2 : 4;
                fulfillmentCost = ParseOptionalDecimal(cols[costColumn + 1], number, "фулфилмент");
            }
            entries.Add((new UnitCostEntry
            {
                SupplyId = supplyId,
                NmId = nmId,
                Barcode = barcode,
                UnitCost = ParseDecimal(cols[costColumn], number, "себестоимость"),
                FulfillmentCost = fulfillmentCost
            }, effectiveFromDate, entries.Count));
        }

        // Из строк с одним ключом остаётся строка с самой поздней датой, при равенстве — последняя.
        return entries
            .GroupBy(item => (item.Entry.SupplyId, item.Entry.NmId, item.Entry.Barcode))
            .Select(group => group.OrderBy(item => item.EffectiveFromDate ?? DateOnly.MinValue)
                .ThenBy(item => item.Index)
                .Last().Entry)
            .ToArray();
    }

    /// <summary>
    /// CSV-формат: год;месяц;сумма, год;месяц;артикул;сумма или
    /// год;месяц;артикул;категория;сумма[;магазин[;самовыкупы[;SRID]]].
    /// Строки-заголовки пропускаются.
    /// </summary>
    public static IReadOnlyList<ExternalExpenseEntry> ParseExternalExpenses(string text)
    {
        var entries = new List<ExternalExpenseEntry>();
        foreach (var (lineRaw, number) in Lines(text))
        {
            var cols = Split(lineRaw);
            if (cols.Length is < 3 or > 8)
                throw FormatError(number, "ожидается год;месяц;сумма, год;месяц;артикул;сумма, год;месяц;артикул;категория;сумма или год;месяц;артикул;категория;сумма;магазин;самовыкупы_шт;SRID_WB");

            // Only the year cell is tested for a header, so header text in any other column does
            // not let a non-numeric row through.
            if (!int.TryParse(cols[0], out var year) || !int.TryParse(cols[1], out var month))
            {
                if (IsHeader(cols[0])) continue;
                throw FormatError(number, "год и месяц должны быть целыми числами");
            }
            if (year < 2020 || month is < 1 or > 12)
                throw FormatError(number, "некорректный год или месяц");

            // Amount is the last column for 3 to 5 columns and column 4 for 6 to 8 columns, which
            // add store, self-buyouts and SRID; in 2024;5;A1;ads;1500;S1 the amount is 1500.
            var amountColumn = cols.Length >= 6 ? 4 : cols.Length - 1;
            var selfBuyout = 0;
            // An empty self-buyout cell leaves 0; a non-integer or negative value throws.
            if (cols.Length >= 7 && cols[6].Length > 0 && !int.TryParse(cols[6], out selfBuyout) || selfBuyout < 0 && cols.Length >= 7)
                throw FormatError(number, "количество самовыкупов должно быть неотрицательным целым числом");
            // Missing trailing parts default to empty arrays, an empty category or a null SRID;
            // the SRID is read only when there are exactly eight columns.
            entries.Add(new ExternalExpenseEntry
            {
                Year = year,
                Month = month,
                VendorCodes = cols.Length < 4 ? Array.Empty<string>() : ExternalExpenseArticles.Split(cols[2]),
                Category = cols.Length >= 5 ? cols[3] : "",
                Amount = ParseDecimal(cols[amountColumn], number, "сумма внешних расходов"),
                SelfBuyoutUnits = selfBuyout,
                WbSelfBuyoutSrid = cols.Length == 8 && cols[7].Length > 0 ? cols[7] : null,
                StoreIds = cols.Length < 6 ? Array.Empty<string>() : ExternalExpenseArticles.Split(cols[5])
            });
        }
        return entries;
    }

    /// <summary>
    /// Numbering also counts the skipped blank and # lines, so errors point at the line the user
    /// sees; null text yields nothing.
    /// </summary>
    private static IEnumerable<(string Line, int Number)> Lines(string text)
    {
        using var reader = new StringReader(text ?? "");
        string? raw;
        var number = 0;
        while ((raw = reader.ReadLine()) != null)
        {
            number++;
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith('#')) continue;
            yield return (line, number);
        }
    }

    private static string[] Split(string line)
        => line.Split(';').Select(x => x.Trim().Trim('"')).ToArray();

    /// <summary>
    /// Spaces and non-breaking spaces are dropped first, so 1 234,50 parses in ru-RU as 1234.50.
    /// Text that ru-RU rejects, such as 1234.50, is retried with the invariant culture.
    /// </summary>
    private static decimal ParseDecimal(string value, int line, string field)
    {
        var normalized = value.Replace("\u00A0", "").Replace(" ", "");
        if (decimal.TryParse(normalized, NumberStyles.Number, RussianCulture, out var result) ||
            decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
            return result;
        throw FormatError(line, $"{field}: не удалось прочитать число «{value}»");
    }

    private static decimal ParseOptionalDecimal(string value, int line, string field)
        => string.IsNullOrWhiteSpace(value) ? 0m : ParseDecimal(value, line, field);

    /// <summary>
    /// After the fixed patterns, any date that ru-RU or the invariant culture can parse is accepted
    /// too.
    /// </summary>
    private static DateOnly ParseDate(string value, int line, string field)
    {
        var formats = new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" };
        if (!DateOnly.TryParseExact(value, formats, RussianCulture, DateTimeStyles.None, out var result))
            if (!DateOnly.TryParse(value, RussianCulture, DateTimeStyles.None, out result) &&
                !DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                throw FormatError(line, $"{field}: ожидается дата в формате ДД.ММ.ГГГГ");
        return result;
    }

    /// <summary>
    /// Matches nm, srid or год anywhere in the cell, in any letter case.
    /// </summary>
    private static bool IsHeader(string value)
        => value.Contains("nm", StringComparison.OrdinalIgnoreCase)
        || value.Contains("srid", StringComparison.OrdinalIgnoreCase)
        || value.Contains("год", StringComparison.OrdinalIgnoreCase);

    private static FormatException FormatError(int line, string message)
        => new($"Строка {line}: {message}.");
}
