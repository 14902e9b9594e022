/*
 * Classifies synchronization error messages by a case-insensitive substring search against two
 * marker lists, one for subscription or plan limits and one for credential or authorization
 * failures. A subscription match wins, so a message that matches both lists counts as a limit and
 * not as needing user action.
 */
namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Различает ошибку подписки/тарифа и ошибку доступа API, требующую действий пользователя.
/// Политика работает по текстам ошибок и HTTP-кодам.
/// </summary>
public static class ApiSynchronizationFailurePolicy
{
    private static readonly string[] SubscriptionMarkers = ["подписк", "Premium", "Управление отзывами", "тариф"];
    private static readonly string[] CredentialMarkers =
    [
        "HTTP 401", "HTTP 403", "Unauthorized", "Forbidden",
        "API-токен", "API-ключ", "Api-Key", "Client-Id",
        "токен ист", "токен просроч", "token expired", "expired token",
        "срок действия токена закончился", "недействующий токен", "WB отклонил токен"
    ];

    public static bool IsSubscriptionLimit(string? message) => Contains(message, SubscriptionMarkers);
    public static bool RequiresUserAction(string? message) => Contains(message, CredentialMarkers) && !IsSubscriptionLimit(message);

    /// <summary>
    /// Null, empty or whitespace-only messages match nothing, so both public checks return false
    /// for them.
    /// </summary>
    private static bool Contains(string? message, IEnumerable<string> markers)
        => !string.IsNullOrWhiteSpace(message)
        && markers.Any(marker => message.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
