/*
 * Maps free-form currency strings from the user or the API onto a fixed set of ISO-style codes.
 * Normalize does the mapping, and IsSupported and NormalizeOrDefault build on it. ResolveEffective
 * picks between the API-detected currency and the manual one. DetectSingle reduces the currencies
 * reported for one account to a single code and refuses mixed or unknown currencies instead of
 * guessing.
 */
using System.Linq;

namespace SelmeBex.Domain.Marketplaces;

/// <summary>Поддерживаемые валюты кабинетов маркетплейсов.</summary>
public static class StoreCurrencyPolicy
{
    public static IReadOnlyList<string> SelectableCodes { get; } = [
        "RUB","BYN","KGS","KZT","UZS","CNY","AMD","USD","EUR"];
    /// <summary>
    /// The lookup is built from SelectableCodes, so adding a code there makes it supported. It
    /// ignores case, although Normalize already uppercases its input.
    /// </summary>
    private static readonly HashSet<string> SupportedCodes = new(SelectableCodes, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Input is trimmed and uppercased before matching, so "руб." matches. Null becomes "".
    /// Unrecognised text comes back uppercased but is not checked, so the result may be
    /// unsupported.
    /// </summary>
    public static string Normalize(string? currencyCode) => currencyCode?.Trim().ToUpperInvariant() switch
    {
        "RUR" or "РУБ" or "РУБ." or "₽" => "RUB",
        "БЕЛОРУССКИЙ РУБЛЬ" => "BYN",
        "КИРГИЗСКИЙ СОМ" => "KGS",
        "КАЗАХСТАНСКИЙ ТЕНГЕ" or "ТЕНГЕ" => "KZT",
        "УЗБЕКСКИЙ СУМ" => "UZS",
        "ЮАНЬ" or "КИТАЙСКИЙ ЮАНЬ" => "CNY",
        "АРМЯНСКИЙ ДРАМ" => "AMD",
        "ДОЛЛАР США" or "$" => "USD",
        "ЕВРО" or "€" => "EUR",
        var code => code ?? ""
    };

    public static string NormalizeOrDefault(string? currencyCode, string fallback = "RUB")
    {
        var normalized = Normalize(currencyCode);
        if (IsSupported(normalized)) return normalized;
        var safeFallback = Normalize(fallback);
        // An empty or unsupported fallback is replaced by RUB, so the result is always a supported
        // code.
        return !string.IsNullOrEmpty(safeFallback) && IsSupported(safeFallback) ? safeFallback : "RUB";
    }

    public static bool IsSupported(string? currencyCode) => SupportedCodes.Contains(Normalize(currencyCode));

    /// <summary>
    /// Automatic mode uses the detected code only when it is supported. An empty or unknown
    /// detected code falls back to the manual currency, and then to RUB.
    /// </summary>
    public static string ResolveEffective(StoreProfile store) => store.UseAutomaticCurrency && IsSupported(store.DetectedCurrencyCode)
        ? Normalize(store.DetectedCurrencyCode)
        : NormalizeOrDefault(store.CurrencyCode);

    /// <summary>Одна валюта API-кабинета. Если API не вернул ни одной валюты, возвращается null.</summary>
    public static string? DetectSingle(IEnumerable<string?> currencyCodes)
    {
        // Aliases collapse before deduplication, so ["RUR", "RUB", null] reduces to the single
        // code RUB.
        var codes = currencyCodes.Select(Normalize).Where(code => code.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (codes.Length == 0) return null;
        var unsupported = codes.Where(code => !IsSupported(code)).ToArray();
        // Unsupported codes are reported before the multiple-currency check, so ["USD", "XYZ"]
        // throws NotSupportedException rather than InvalidOperationException.
        if (unsupported.Length != 0) throw new NotSupportedException("API вернул неподдерживаемую валюту: " + string.Join(", ", unsupported) + ".");
        if (codes.Length > 1)
            throw new InvalidOperationException(
                "API вернул несколько валют для одного кабинета: " + string.Join(", ", codes) + ". Расчёт остановлен, чтобы не смешивать суммы.");
        return codes[0];
    }
}
