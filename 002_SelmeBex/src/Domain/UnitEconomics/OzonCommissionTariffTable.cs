using System.Globalization;

namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Справочник тарифов категорий Ozon.
/// Комиссия по категории; для некоторых категорий уточнена по типу товара через строку `T`.
///
/// В строке категории ключ стоит в третьей колонке, за ним семь ставок:
/// ₽1–100 FBO; ₽101–300 FBO; ₽301 и выше FBO;
/// ₽1–100 FBS; ₽101–300 FBS; ₽301 и выше FBS; ₽301 и выше RFBS.
/// В строке `T` ключом служит тип в четвёртой колонке, за ним те же семь ставок.
/// </summary>
public sealed class OzonCommissionTariffTable
{
    private readonly Dictionary<string, OzonCommissionTariff> _byCategory;
    private readonly Dictionary<string, OzonCommissionTariff> _byType;

    /// <summary>
    /// Instances come only from Parse.
    /// </summary>
    private OzonCommissionTariffTable(
        Dictionary<string, OzonCommissionTariff> byCategory,
        Dictionary<string, OzonCommissionTariff> byType)
    {
        _byCategory = byCategory;
        _byType     = byType;
    }

    public int CategoryCount => _byCategory.Count;
    public int TypeCount     => _byType.Count;

    /// <summary>Парсинг строк файла. Строки неверного формата пропускаются: они не должны
    /// обрывать загрузку справочника.</summary>
    public static OzonCommissionTariffTable Parse(IEnumerable<string> lines)
    {
        // Keys compare case-insensitively, so Find ignores letter case too.
        var byCategory = new Dictionary<string, OzonCommissionTariff>(StringComparer.OrdinalIgnoreCase);
        var byType     = new Dictionary<string, OzonCommissionTariff>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            // Only a '#' in the very first character marks a comment; a line with leading spaces
            // before '#' is read as data.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
                continue;

            var fields = line.Split(';');
            // Ten fields is the minimum for a category row: the key at index 2 plus seven rates. A
            // T row needs eleven, which is checked below.
            if (fields.Length < 10)
                continue;

            // У строки `T` на одну колонку больше; семь ставок идут подряд после ключа.
            var isType     = string.Equals(fields[0], "T", StringComparison.Ordinal);
            var firstNumber = isType ? 4 : 3;
            if (fields.Length < firstNumber + 7)
                continue;

            var tariff = new OzonCommissionTariff
            {
                FboUnder100 = Rate(fields[firstNumber]),
                FboUnder300 = Rate(fields[firstNumber + 1]),
                FboOver300  = Rate(fields[firstNumber + 2]),
                FbsUnder100 = Rate(fields[firstNumber + 3]),
                FbsUnder300 = Rate(fields[firstNumber + 4]),
                FbsOver300  = Rate(fields[firstNumber + 5]),
                RfbsOver300 = Rate(fields[firstNumber + 6]),
            };

            var key = isType ? fields[3] : fields[2];
            // A blank key drops the row. A repeated key keeps the rates from the last row.
            if (string.IsNullOrWhiteSpace(key))
                continue;

            (isType ? byType : byCategory)[key.Trim()] = tariff;
        }

        return new OzonCommissionTariffTable(byCategory, byType);
    }

    /// <summary>
    /// Ставка для категории товара. Путь `Моя категория → Вложенная категория` разбирается
    /// с конца: приоритет у более узкой категории. У тарифа по типу приоритет выше категории,
    /// потому что именно им уточняется комиссия.
    /// </summary>
    public OzonCommissionTariff? Find(string categoryPath, string typeName)
    {
        if (!string.IsNullOrWhiteSpace(typeName) && _byType.TryGetValue(typeName.Trim(), out var byType))
            return byType;

        // The last segment is tried first, so "A → B/C" checks C, then B, then A.
        foreach (var segment in Segments(categoryPath).Reverse())
        {
            if (_byCategory.TryGetValue(segment, out var byCategory))
                return byCategory;
        }

        return null;
    }

    private static IEnumerable<string> Segments(string path) =>
        string.IsNullOrWhiteSpace(path)
            ? []
            : path.Split(['→', '/', '>'], StringSplitOptions.RemoveEmptyEntries)
                  .Select(segment => segment.Trim())
                  .Where(segment => segment.Length > 0);

    /// <summary>
    /// An unreadable rate becomes 0 without dropping the row. The invariant culture expects '.' as
    /// the decimal point.
    /// </summary>
    private static decimal Rate(string value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)
            ? rate
            : 0m;
}
