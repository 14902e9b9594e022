/*
 * Stores one licence session; Load may return null when none is saved.
 */
namespace SelmeBex.Services.Licensing;

public interface ILicenseSessionStore
{
    LicenseSession? Load();

    void Save(LicenseSession session);

    void Clear();
}
