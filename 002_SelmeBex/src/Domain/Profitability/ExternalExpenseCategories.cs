/*
 * Defines the default external expense categories and a trimmed, case-insensitive test for the
 * self-buyout category. It also encodes lists of article codes as one pipe-separated string, and
 * describes per-store, per-product monthly revenue rows used as an allocation basis.
 */
namespace SelmeBex.Domain.Profitability;

public static class ExternalExpenseCategories
{
    public const string SelfBuyouts = "Самовыкупы";

    /// <summary>
    /// Trims the input and compares it with the constant using current-culture, case-insensitive
    /// rules. A null category gives null after the conditional access, so it never matches and
    /// returns false.
    /// </summary>
    public static bool IsSelfBuyout(string? category)
        => string.Equals(category?.Trim(), SelfBuyouts, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// The self-buyout entry comes from the constant, so this list always agrees with IsSelfBuyout.
    /// </summary>
    public static IReadOnlyList<string> Defaults { get; } =
    [
        "Аренда",
        "Зарплата и взносы",
        "Бухгалтерия и юристы",
        "Банковское обслуживание",
        "Сервисы и подписки",
        "Реклама вне маркетплейса",
        SelfBuyouts,
        "Фото и контент",
        "Сертификация и маркировка",
        "Упаковка и расходники",
        "Доставка до склада МП",
        "Прочее"
    ];
}

public sealed record ExternalExpenseCategoryTotal(string Category, decimal Amount);

public static class ExternalExpenseArticles
{
    public const char Separator = '|';

    /// <summary>
    /// Each piece is trimmed and empty pieces are dropped, so "A| |B|" gives ["A","B"]. A null
    /// value gives an empty list instead of throwing.
    /// </summary>
    public static IReadOnlyList<string> Split(string? value)
        => value?.Split(
            Separator,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

    public static string Join(IEnumerable<string> codes)
        => string.Join(Separator, codes);
}

public sealed record ExternalExpenseAllocationBasisRow
{
    public int Year { get; init; }

    public int Month { get; init; }

    public string StoreId { get; init; } = "";

    public string VendorCode { get; init; } = "";

    /// <summary>WB article, or WB NmID when no article is known.</summary>
    public string ProductId { get; init; } = "";

    /// <summary>Merchant-friendly article/vendor-code/product label.</summary>
    public string ProductName { get; init; } = "";

    public bool MatchProductAliases { get; init; }

    public decimal Revenue { get; init; }
}
