/*
 * Turns a store's saved API credentials into a status kind and a user-facing message. Ozon keys
 * need only a token and a Client-Id. For other marketplaces, WbTokenInspector reads the token and
 * supplies the expiry that decides between Expired, ExpiringSoon and Valid.
 */
using SelmeBex.Domain.Security;

namespace SelmeBex.Domain.Marketplaces;

public sealed record StoreApiKeyStatus(StoreApiKeyStatusKind Kind, string Text)
{
    /// <summary>
    /// Uses the Missing kind with an empty message, so it reports IsCritical.
    /// </summary>
    public static StoreApiKeyStatus Empty { get; } = new(StoreApiKeyStatusKind.Missing, "");

    public bool IsSuccess => Kind == StoreApiKeyStatusKind.Valid;
    public bool IsWarning => Kind == StoreApiKeyStatusKind.ExpiringSoon;
    /// <summary>
    /// Each kind sets at most one of the three flags.
    /// </summary>
    public bool IsCritical => Kind is StoreApiKeyStatusKind.Missing or StoreApiKeyStatusKind.Invalid
        or StoreApiKeyStatusKind.Expired;
}

public static class StoreApiKeyStatusPolicy
{
    public static StoreApiKeyStatus Evaluate(MarketplaceKind marketplace, string? token, string? clientId,
        DateTimeOffset? now = null)
    {
        // A blank or whitespace token is checked before anything else, for any marketplace.
        if (string.IsNullOrWhiteSpace(token))
            return new(StoreApiKeyStatusKind.Missing, "Ключ API не сохранён.");
        if (marketplace == MarketplaceKind.Ozon)
            return string.IsNullOrWhiteSpace(clientId)
                       ? new(StoreApiKeyStatusKind.Invalid, "Ключ сохранён, но не указан Client-Id.")
                       : new StoreApiKeyStatus(StoreApiKeyStatusKind.Valid, "Ключ API сохранён.");
        var wb = WbTokenInspector.Inspect(token, now);
        // A token whose expiry cannot be read is Invalid, not Expired.
        if (!wb.IsReadable || wb.ExpiresAt is null)
            return new(StoreApiKeyStatusKind.Invalid, "Токен не удалось прочитать. Вставьте ключ целиком.");
        // The expiry is shown in the machine's local time zone.
        string date = wb.ExpiresAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        if (wb.IsExpired)
            return new(StoreApiKeyStatusKind.Expired, $"Токен просрочен {date}. Данные не собираются.");
        // Any warning value other than the enum's default means expiry is near.
        return WbTokenInspector.GetExpirationWarning(wb.ExpiresAt.Value, now) !=
               default(WbTokenExpirationWarning)
                   ? new(StoreApiKeyStatusKind.ExpiringSoon, $"Токен истекает {date}. Обновите ключ заранее.")
                   : new(StoreApiKeyStatusKind.Valid, $"Ключ действителен до {date}.");
    }
}

public enum StoreApiKeyStatusKind
{
    Missing,
    Valid,
    ExpiringSoon,
    Expired,
    Invalid
}
