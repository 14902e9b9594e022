/*
 * Records a note about products at a point in time and works out which products it covers and how
 * to show that. Scope comes from ProductKeys if any, else ProductIds, else the single NmId; an
 * empty scope means the event applies to every product. AppliesTo checks a product against that
 * scope, ignoring case and surrounding spaces.
 */
using System.Globalization;

namespace SelmeBex.Domain.Insights;

public sealed record ProductEvent
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int NmId { get; init; }  // 0 = event applies to all products
    public IReadOnlyList<int> ProductIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<string> ProductKeys { get; init; } = Array.Empty<string>();
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.Now;
    public string EventType { get; init; } = "";
    public string Text { get; init; } = "";
    public string ProductName { get; init; } = "";
    public bool IsFavorite { get; init; }
    public string AuthorUserId { get; init; } = "";
    public string AuthorName { get; init; } = "";

    /// <summary>
    /// Converts to the machine's local time zone before formatting.
    /// </summary>
    public string DateText => OccurredAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// A positive NmId is used only when ProductIds is empty; zero or negative means no specific
    /// product.
    /// </summary>
    public IReadOnlyList<int> AffectedProductIds =>
        ProductIds.Count > 0
            ? ProductIds
            : NmId <= 0
                ? Array.Empty<int>()
                : new[] { NmId };

    /// <summary>
    /// Keys are trimmed, blanks dropped and duplicates removed ignoring case; without keys, ids
    /// become invariant-culture strings.
    /// </summary>
    public IReadOnlyList<string> AffectedProductKeys =>
        ProductKeys.Count > 0
            ? ProductKeys
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : AffectedProductIds
                .Select(value => value.ToString(CultureInfo.InvariantCulture))
                .ToArray();

    // Show apply scope: specific article or all products.
    public string NmIdText
    {
        get
        {
            var count = AffectedProductKeys.Count;

            // Up to four keys are listed by name; more are counted, e.g. five keys gives "5
            // товаров".
            return count switch
            {
                0 => "Все товары",
                <= 4 => string.Join(", ", AffectedProductKeys),
                _ => $"{AffectedProductKeys.Count:N0} товаров"
            };
        }
    }

    public string FavoriteText => IsFavorite ? "★ Важное" : "☆ Обычное";
    public string AuthorText => string.IsNullOrWhiteSpace(AuthorName)
        ? ""
        : "Автор: " + AuthorName;

    public bool AppliesTo(int nmId)
    {
        return AppliesTo(nmId.ToString(CultureInfo.InvariantCulture));
    }

    public bool AppliesTo(string? productId)
    {
        // No affected keys means the event is global, so every product matches.
        if (AffectedProductKeys.Count == 0)
        {
            return true;
        }

        // The argument is trimmed and null becomes an empty string before the case-insensitive
        // lookup.
        return AffectedProductKeys.Contains(
            productId?.Trim() ?? "",
            StringComparer.OrdinalIgnoreCase);
    }
}
