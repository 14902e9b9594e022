using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Security;

/// <summary>
/// Keeps marketplace API keys and Ozon Performance secrets per store in one file encrypted with
/// Windows DPAPI for the current user, like LicenseSessionStore. The entry without a store id is
/// the single key of versions before stores existed.
/// </summary>
public sealed class TokenVaultService
{
    private const string LegacyName = "api-key";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SytaBex.TokenVault.v1");
    private static readonly object Gate = new();
    private readonly string _path;

    public TokenVaultService(string? directory = null) =>
        _path = Path.Combine(directory ?? DurableAppDataStore.CreateDefault().RootDirectory, "token-vault.dat");

    /// <summary>
    /// Null when nothing is stored. Without a store id the legacy entry is read.
    /// </summary>
    public string? Load(string? storeId = null) => Read(ApiKeyName(storeId));

    public void Save(string token) => Write(LegacyName, token);

    public void Save(string storeId, string token) => Write(ApiKeyName(Require(storeId)), token);

    /// <summary>
    /// Without a store id the legacy entry is removed. A missing entry is not an error.
    /// </summary>
    public void Delete(string? storeId = null) => Write(ApiKeyName(storeId), null);

    public void DeleteLegacy() => Write(LegacyName, null);

    public string? LoadOzonPerformanceSecret(string storeId) => Read(SecretName(storeId));

    public void SaveOzonPerformanceSecret(string storeId, string secret) => Write(SecretName(storeId), secret);

    public void DeleteOzonPerformanceSecret(string storeId) => Write(SecretName(storeId), null);

    private static string ApiKeyName(string? storeId) =>
        string.IsNullOrWhiteSpace(storeId) ? LegacyName : $"{LegacyName}:{storeId}";

    private static string SecretName(string storeId) => $"ozon-performance-secret:{Require(storeId)}";

    private static string Require(string storeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        return storeId;
    }

    private string? Read(string name)
    {
        lock (Gate)
            return ReadAll().GetValueOrDefault(name);
    }

    /// <summary>
    /// A null secret removes the entry.
    /// </summary>
    private void Write(string name, string? secret)
    {
        if (secret is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        lock (Gate)
        {
            var entries = ReadAll();
            if (secret is null ? !entries.Remove(name) : entries.TryGetValue(name, out var current) && current == secret)
                return;
            if (secret is not null)
                entries[name] = secret;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var plain = JsonSerializer.SerializeToUtf8Bytes(entries);
            // DPAPI exists only on Windows; elsewhere (tests) the bytes are kept as they are.
            var protectedData = OperatingSystem.IsWindows() ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser) : plain;
            // Written to a temp file and then moved, so an interrupted write keeps the previous keys.
            var temporary = _path + ".tmp";
            File.WriteAllBytes(temporary, protectedData);
            File.Move(temporary, _path, overwrite: true);
        }
    }

    private Dictionary<string, string> ReadAll()
    {
        if (!File.Exists(_path))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var stored = File.ReadAllBytes(_path);
            var decrypted = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser) : stored;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(decrypted) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            // A corrupt file or one of another user counts as empty, so new keys can be saved.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
