/*
 * Parses and formats template prices, tolerating spaces, non-breaking spaces and comma decimals.
 * Stored values use invariant culture and displayed values the current culture; zero, negative and
 * unparseable prices all turn into an empty string.
 */
using System.Globalization;

namespace SelmeBex.Domain.SupplyExcel;

public static class SupplyTemplateValues
{
    public static bool TryParsePrice(string? text, out decimal price)
    {
        // For example "1 234,5" becomes "1234.5" before parsing.
        var raw = (text ?? "")
            .Replace(" ", "", StringComparison.Ordinal)
            .Replace("\u00A0", "", StringComparison.Ordinal)
            .Replace(',', '.')
            .Trim();
        // Blank input counts as a successful zero rather than a failure.
        if (raw.Length == 0)
        {
            price = 0;
            return true;
        }

        return decimal.TryParse(
            raw, NumberStyles.Number, CultureInfo.InvariantCulture, out price);
    }

    public static decimal ParsePrice(string? text)
        => TryParsePrice(text, out var price) ? Math.Max(0m, price) : 0m;

    public static string NormalizePrice(string? text)
    {
        var price = ParsePrice(text);
        return price > 0
            ? price.ToString("0.##", CultureInfo.InvariantCulture)
            : "";
    }

    public static string DisplayPrice(string? stored)
    {
        var price = ParsePrice(stored);
        return price > 0 ? price.ToString("0.##", CultureInfo.CurrentCulture) : "";
    }
}
