namespace SelmeBex.Domain.Licensing;

/// <summary>
/// IsReturn ignores query and fragment, and compares the host in IDN form without case.
/// </summary>
public static class LicenseCheckoutPolicy
{
    /// <summary>
    /// Подтверждение оплаты должно вести на HTTPS-страницу без встроенных учётных данных.
    /// </summary>
    public static Uri ConfirmationUri(string? value)
    {
        // Rejects null, relative and non-HTTPS links, and any link with user info before the host.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("Сервер вернул некорректную ссылку оплаты.");
        }
        return uri;
    }

    /// <summary>
    /// The return address must match the expected scheme, host, port and path and carry no user info.
    /// </summary>
    public static bool IsReturn(string? value, Uri expected) =>
        Uri.TryCreate(value, UriKind.Absolute, out var actual)
        && actual.Scheme == expected.Scheme
        && actual.IdnHost.Equals(expected.IdnHost, StringComparison.OrdinalIgnoreCase)
        && actual.Port == expected.Port
        && actual.AbsolutePath == expected.AbsolutePath
        && string.IsNullOrEmpty(actual.UserInfo);
}
