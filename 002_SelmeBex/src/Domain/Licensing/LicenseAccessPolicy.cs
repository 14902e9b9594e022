/*
 * Decides from license status, expiry and device conflict whether the app may work or must ask for
 * payment, splitting the two rules at the expiry instant.
 */
namespace SelmeBex.Domain.Licensing;

public static class LicenseAccessPolicy
{
    /// <summary>
    /// Разрешает работу только после свежей подтверждённой лицензии.
    /// </summary>
    public static bool AllowsWork(
        bool confirmedOnline,
        string status,
        DateTimeOffset? expiresAt,
        bool deviceConflict,
        DateTimeOffset now)
        => confirmedOnline
            && !deviceConflict
            && status is "active" or "trial"
            && expiresAt is { } expiry
            && expiry > now;

    /// <summary>
    /// Needs no online confirmation; when expiry equals now, AllowsWork is false and this is true,
    /// so no license satisfies both. A null expiry or a device conflict makes both false.
    /// </summary>
    public static bool RequiresPayment(
        string status,
        DateTimeOffset? expiresAt,
        bool deviceConflict,
        DateTimeOffset now)
        => !deviceConflict
            && status is "active" or "trial" or "expired"
            && expiresAt is { } expiry
            && expiry <= now;
}
