namespace SelmeBex.Domain.Marketplaces;

/// <summary>
/// Размер карточки: «M (XL)» когда оба поля заполнены и различаются;
/// один размер при одинаковых; иначе непустое. Нули и пустые скрываются.
/// </summary>
public static class MarketplaceSizeLabel
{
    /// <summary>
    /// Blank and "0" on either side count as absent, so Compose("", "XL") gives "XL" and
    /// Compose("0", "0") gives "".
    /// </summary>
    public static string Compose(string primary, string secondary)
    {
        var a = Normalize(primary);
        var b = Normalize(secondary);
        if (a.Length == 0) return b;
        // Case is ignored under the current culture, so Compose("m", "M") gives "m" alone, keeping
        // the primary's spelling.
        if (b.Length == 0 || string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase)) return a;
        return $"{a} ({b})";
    }

    /// <summary>Только второстепенный размер, когда он отличается и есть основной.</summary>
    public static string Secondary(string primary, string secondary)
    {
        var a = Normalize(primary);
        var b = Normalize(secondary);
        // Empty when there is no primary, since Compose then shows the secondary on its own.
        return a.Length > 0 && !string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase)
            ? b
            : "";
    }

    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) || value.Trim() == "0" ? "" : value.Trim();
    }
}
