/*
 * Persists one LicenseSession in license-session.dat, encrypted with Windows DPAPI for the current
 * user plus fixed extra entropy. Load returns null for a missing, undecryptable or malformed file.
 * Save replaces the file through a temporary copy, and Clear deletes it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace SelmeBex.Services.Licensing;

public sealed class LicenseSessionStore : ILicenseSessionStore
{
    /// <summary>
    /// Unprotect needs the same entropy bytes, so changing them makes existing session files
    /// unreadable and Load then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SytaBex.Licensing.v1");
    private readonly string _path;

    public LicenseSessionStore(string directory) =>
        _path = Path.Combine(directory, "license-session.dat");

    public LicenseSession? Load()
    {
        if (!File.Exists(_path))
            return null;
        try
        {
            var decrypted = ProtectedData.Unprotect(
                File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            // A file holding JSON null also yields null.
            return JsonSerializer.Deserialize<LicenseSession>(decrypted, LicenseApiClient.Json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(LicenseSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var protectedData = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(session, LicenseApiClient.Json),
            Entropy, DataProtectionScope.CurrentUser);
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous session file intact.
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, protectedData);
        File.Move(temporary, _path, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }
}
