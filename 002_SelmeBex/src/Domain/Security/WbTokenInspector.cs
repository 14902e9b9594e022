/*
 * Decodes the middle segment of a three-part, dot-separated WB token as base64url JSON. It reads
 * "exp" as Unix seconds and "s" as a permission bitmask. Inspect builds a full report from both
 * values. TryGetExpiration, GetExpiration and ThrowIfExpired look only at "exp", and
 * GetExpirationWarning sorts the remaining time into warning levels. The class keeps no state, and
 * an optional now argument replaces the current local time.
 */
using System.Text;
using System.Text.Json;

namespace SelmeBex.Domain.Security;

public sealed record WbTokenPermissionInspection(int Bit, string Name, bool IsGranted);

public sealed record WbTokenInspection
{
    public bool IsReadable { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public long? PermissionsMask { get; init; }
    public bool IsExpired { get; init; }
    public bool IsReadOnly { get; init; }
    public IReadOnlyList<WbTokenPermissionInspection> RequiredPermissions { get; init; } = Array.Empty<WbTokenPermissionInspection>();
    /// <summary>
    /// Over an empty list this is true, but Inspect always fills one entry per definition, even for
    /// unreadable tokens.
    /// </summary>
    public bool HasAllRequiredPermissions => RequiredPermissions.All(permission => permission.IsGranted);
    /// <summary>
    /// Only bits listed in RequiredPermissionDefinitions can match. For example, bit 8 returns
    /// false even when the mask has it set.
    /// </summary>
    public bool HasPermission(int bit) => RequiredPermissions.Any(permission => permission.Bit == bit && permission.IsGranted);
    /// <summary>
    /// A token that is readable but lacks "exp" or "s" is still unusable, because both values must
    /// be present.
    /// </summary>
    public bool IsUsable => IsReadable && ExpiresAt.HasValue && PermissionsMask.HasValue && !IsExpired && !IsReadOnly && HasAllRequiredPermissions;
}

public static class WbTokenInspector
{
    public const int SuppliesPermissionBit = 10;
    /// <summary>
    /// When this bit is set in the mask, the token is read-only and IsUsable becomes false.
    /// </summary>
    private const int ReadOnlyBit = 30;

    /// <summary>
    /// Bits 8 and 12 are not listed, so they are neither reported nor required.
    /// </summary>
    private static readonly (int Bit, string Name)[] RequiredPermissionDefinitions =
    {
        (1, "Контент"), (2, "Аналитика"), (3, "Цены и скидки"), (4, "Маркетплейс"),
        (5, "Статистика"), (6, "Продвижение"), (7, "Вопросы и отзывы"), (9, "Чат с покупателем"),
        (SuppliesPermissionBit, "Поставки"), (11, "Возвраты"), (13, "Финансы")
    };

    public static WbTokenInspection Inspect(string token, DateTimeOffset? now = null)
    {
        // For an unreadable token, every flag stays false and both nullable values stay null. Each
        // definition is still reported as not granted, so callers always get the full list.
        if (!TryReadPayload(token, out var payload))
        {
            return new WbTokenInspection
            {
                RequiredPermissions = RequiredPermissionDefinitions
                    .Select(permission => new WbTokenPermissionInspection(permission.Bit, permission.Name, false))
                    .ToArray()
            };
        }

        DateTimeOffset? expiresAt = null;
        // Zero or negative values, and values that are neither numbers nor numeric strings, leave
        // expiresAt null.
        if (payload.TryGetProperty("exp", out var expiration)
            && TryGetInt64(expiration, out var expirationSeconds)
            && expirationSeconds > 0)
        {
            // FromUnixTimeSeconds throws when the seconds fall outside the DateTimeOffset range,
            // and then expiresAt stays null.
            try { expiresAt = DateTimeOffset.FromUnixTimeSeconds(expirationSeconds); }
            catch (ArgumentOutOfRangeException) { }
        }

        long? permissionsMask = null;
        if (payload.TryGetProperty("s", out var scope) && TryGetInt64(scope, out var scopeValue))
            permissionsMask = scopeValue;

        var requiredPermissions = RequiredPermissionDefinitions
            .Select(permission => new WbTokenPermissionInspection(
                permission.Bit,
                permission.Name,
                permissionsMask is long mask && (mask & (1L << permission.Bit)) != 0))
            .ToArray();

        return new WbTokenInspection
        {
            IsReadable = true,
            ExpiresAt = expiresAt,
            PermissionsMask = permissionsMask,
            IsExpired = expiresAt is DateTimeOffset value && IsExpired(value, now),
            IsReadOnly = permissionsMask is long permissionValue && (permissionValue & (1L << ReadOnlyBit)) != 0,
            RequiredPermissions = requiredPermissions
        };
    }

    public static bool TryGetExpiration(string token, out DateTimeOffset expiresAt)
    {
        expiresAt = default;
        if (!TryReadPayload(token, out var payload)
            || !payload.TryGetProperty("exp", out var expiration)
            || !TryGetInt64(expiration, out var seconds)
            || seconds <= 0)
        {
            return false;
        }

        try
        {
            expiresAt = DateTimeOffset.FromUnixTimeSeconds(seconds);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    public static DateTimeOffset GetExpiration(string token)
    {
        // Any failure in TryGetExpiration becomes a FormatException: an unreadable token, a
        // missing or non-positive "exp", or an out-of-range value.
        if (!TryGetExpiration(token, out var expiresAt))
            throw new FormatException("Не удалось прочитать срок действия токена WB. Вставьте токен целиком.");

        return expiresAt;
    }

    public static bool IsExpired(DateTimeOffset expiresAt, DateTimeOffset? now = null)
        => (now ?? DateTimeOffset.Now) >= expiresAt;

    public static WbTokenExpirationWarning GetExpirationWarning(DateTimeOffset expiresAt, DateTimeOffset? now = null)
    {
        // Each level is an upper bound checked in order. Three days left gives SevenDays, exactly
        // one day gives OneDay, and 20 days gives None.
        var remaining = expiresAt - (now ?? DateTimeOffset.Now);
        if (remaining <= TimeSpan.Zero) return WbTokenExpirationWarning.Expired;
        if (remaining <= TimeSpan.FromDays(1)) return WbTokenExpirationWarning.OneDay;
        if (remaining <= TimeSpan.FromDays(7)) return WbTokenExpirationWarning.SevenDays;
        return remaining <= TimeSpan.FromDays(14) ? WbTokenExpirationWarning.FourteenDays : WbTokenExpirationWarning.None;
    }

    public static void ThrowIfExpired(string token, DateTimeOffset? now = null)
    {
        // A token whose expiration cannot be read does not throw here.
        if (TryGetExpiration(token, out var expiresAt) && IsExpired(expiresAt, now))
        {
            throw new InvalidOperationException(
                $"Токен WB просрочен {expiresAt.ToLocalTime():dd.MM.yyyy}. " +
                "Данные не собираются. Обновите токен в настройках.");
        }
    }

    private static bool TryReadPayload(string token, out JsonElement payloadElement)
    {
        payloadElement = default;
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var normalized = token.Trim();
        var segments = normalized.Split('.');
        // Exactly three segments are required, and the payload segment must not be blank.
        if (segments.Length != 3 || string.IsNullOrWhiteSpace(segments[1])) return false;

        try
        {
            // Converts the base64url alphabet to standard base64. The padding step rounds the
            // length up to a multiple of four, so length 10 gets two '=' and length 8 gets none.
            var payload = segments[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var payloadDocument = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            // The clone is needed because the document is disposed when the using scope ends.
            payloadElement = payloadDocument.RootElement.Clone();
            // Valid JSON that is not an object, such as an array, is rejected.
            return payloadElement.ValueKind == JsonValueKind.Object;
        }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private static bool TryGetInt64(JsonElement value, out long parsed)
    {
        parsed = 0;
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt64(out parsed);

        // Numeric strings like "123" are accepted the same way as JSON numbers.
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out parsed);
    }
}
