/*
 * Data shapes exchanged with the license server or kept locally, plus the exception for
 * server-reported errors and a helper that derives a device fingerprint. Most classes have
 * settable properties so the snake_case JSON options in LicenseApiClient can fill them.
 * LicenseDevice is a positional record built by LicenseDeviceIdentity. LicenseSession groups
 * tokens, the selected license and payment-related fields into one object that LicenseSessionStore
 * persists.
 */
namespace SelmeBex.Services.Licensing;

public sealed record LicenseDevice(string Fingerprint, string OS, string AppVersion, string Hostname = "");

public sealed class AccountLicense
{
    public string? LicenseId { get; set; }
    public string? Source { get; set; }
    /// <summary>
    /// Defaults to expired, so an instance whose JSON has no status, or one created with new() as
    /// in LicenseLogin and LicensePromoRedemption, reads as expired rather than blank.
    /// </summary>
    public string Status { get; set; } = "expired";
    public DateTimeOffset? ExpiresAt { get; set; }
    public int DaysLeft { get; set; }
    public string? Token { get; set; }
    public bool TrialAvailable { get; set; }
    public bool DeviceConflict { get; set; }
}

public sealed class LicensePlan
{
    public string Code { get; set; } = "";
    public decimal Price { get; set; }
    public string Currency { get; set; } = "RUB";
    public int DurationDays { get; set; }
}

public sealed class LicensePayment
{
    public string YookassaId { get; set; } = "";
    public string Status { get; set; } = "";
    public decimal Amount { get; set; }
    public string ConfirmationUrl { get; set; } = "";
    public string? LicenseId { get; set; }
    public string? PurchaseKind { get; set; }
}

public sealed class LicenseLogin
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public LicenseUser User { get; set; } = new();
    public AccountLicense License { get; set; } = new();
}

public sealed class LicenseUser
{
    public string Email { get; set; } = "";
}

/// <summary>
/// Holds everything kept between runs about the signed-in account; LicenseSessionStore serializes
/// it with the API's JSON options.
/// </summary>
public sealed class LicenseSession
{
    public string Email { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string? SelectedLicenseId { get; set; }
    public string? PaymentLicenseId { get; set; }
    public string? PaymentKind { get; set; }
    public string? PaymentKey { get; set; }
    public string? PaymentId { get; set; }
    public AccountLicense? License { get; set; }
}

public sealed class LicenseSeat
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "expired";
    public DateTimeOffset? ExpiresAt { get; set; }
    public int DaysLeft { get; set; }
    public LicenseBoundDevice? Device { get; set; }
}

public sealed class LicenseBoundDevice
{
    public string Hostname { get; set; } = "";
    public string OS { get; set; } = "";
}

/// <summary>
/// Carries the HTTP status, a code (server_error when the error body had none) and, when the error
/// body included one, the license object.
/// </summary>
public sealed class LicenseApiException(
    System.Net.HttpStatusCode status,
    string code,
    string message,
    AccountLicense? license = null) : Exception(message)
{
    public System.Net.HttpStatusCode Status { get; } = status;
    public string Code { get; } = code;
    public AccountLicense? License { get; } = license;
}

public static class LicenseDeviceIdentity
{
    /// <summary>
    /// Uses the MachineGuid registry value first. If that value is missing or blank, or reading it
    /// throws a security or access exception, a random GUID kept in license-device-id.txt under
    /// directory is used; other exceptions propagate.
    /// </summary>
    public static LicenseDevice Read(string directory, string appVersion)
    {
        string? machineGuid = null;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        var raw = machineGuid;
        if (string.IsNullOrWhiteSpace(raw))
        {
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "license-device-id.txt");
            // Once the file exists it is never regenerated, so repeated calls on a machine without
            // a registry value return the same fingerprint.
            if (!File.Exists(file))
                File.WriteAllText(file, Guid.NewGuid().ToString("D"));
            raw = File.ReadAllText(file).Trim();
        }

        // Trimming and lowercasing before hashing give one fingerprint for the same identifier
        // whatever its case or whitespace. The result is SHA-256 as 64 uppercase hex characters,
        // so the raw identifier does not appear in the LicenseDevice.
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(raw.Trim().ToLowerInvariant()));
        return new(
            Convert.ToHexString(hash),
            Environment.OSVersion.VersionString,
            appVersion,
            Environment.MachineName);
    }
}

public sealed class LicensePromoRedemption
{
    public bool Ok { get; set; }
    public string School { get; set; } = "";
    public int Months { get; set; }
    public DateTimeOffset Until { get; set; }
    public AccountLicense License { get; set; } = new();
}
