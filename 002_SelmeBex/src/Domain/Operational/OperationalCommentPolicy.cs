/*
 * Keeps at most one operational comment per product key and period start, stored as a ProductEvent
 * with a fixed event type among other events. Apply replaces, adds or removes that comment,
 * EditorText reads it back, and both find it through IsOwned.
 */
using SelmeBex.Domain.Insights;

namespace SelmeBex.Domain.Operational;

public static class OperationalCommentPolicy
{
    public const string EventType = "Комментарий";

    /// <summary>
    /// Comment events show their bare text; other events get a star if favorite, otherwise a
    /// speech-bubble prefix.
    /// </summary>
    public static string DisplayText(ProductEvent item)
        => string.Equals(item.EventType, EventType, StringComparison.Ordinal)
            ? item.Text
            : (item.IsFavorite ? "★ " : "💬 ") + item.Text;

    public static string EditorText(IEnumerable<ProductEvent> events, string productKey, DateOnly periodFrom)
        => events.FirstOrDefault(item => IsOwned(item, productKey, periodFrom))?.Text ?? "";

    public static IReadOnlyList<ProductEvent> Apply(IReadOnlyList<ProductEvent> events,
        string productKey, string productName, DateOnly periodFrom, string? text)
    {
        if (string.IsNullOrWhiteSpace(productKey)) return events;
        var existing = events.FirstOrDefault(item => IsOwned(item, productKey, periodFrom));
        // Removal is by reference, so only the matched event is dropped.
        var others = events.Where(item => !ReferenceEquals(item, existing)).ToArray();
        var value = text?.Trim() ?? "";
        // Null or blank text deletes the existing comment instead of storing an empty one.
        if (value.Length == 0) return others;

        var key = productKey.Trim();
        // A non-numeric or non-positive key gives id 0 and empty ProductIds, e.g. "42" gives 42,
        // "abc" gives 0.
        var productId = int.TryParse(key, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0 ? id : 0;
        // Local noon on periodFrom, so IsOwned's local-date check matches this event again.
        var occurred = periodFrom.ToDateTime(new TimeOnly(12, 0));
        return others.Concat(new[]
        {
            new ProductEvent
            {
                // Reusing the old Id makes an edit keep the event's identity; the comment moves to
                // the list's end.
                Id = existing?.Id ?? Guid.NewGuid(),
                NmId = productId,
                ProductIds = productId > 0 ? new[] { productId } : Array.Empty<int>(),
                ProductKeys = new[] { key },
                OccurredAt = new DateTimeOffset(occurred, TimeZoneInfo.Local.GetUtcOffset(occurred)),
                EventType = EventType,
                Text = value,
                ProductName = productName
            }
        }).ToArray();
    }

    private static bool IsOwned(ProductEvent item, string productKey, DateOnly periodFrom)
    {
        if (!string.Equals(item.EventType, EventType, StringComparison.Ordinal)) return false;
        var key = productKey.Trim();
        // Matches only single-key comments, case-insensitively.
        return item.AffectedProductKeys.Count == 1
               && string.Equals(item.AffectedProductKeys[0], key, StringComparison.OrdinalIgnoreCase)
               && DateOnly.FromDateTime(item.OccurredAt.ToLocalTime().DateTime) == periodFrom;
    }
}
