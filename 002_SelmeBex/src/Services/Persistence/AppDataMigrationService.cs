using Windows.Storage;

namespace SelmeBex.Services.Persistence;

/// <summary>
/// Carries the files of the packaged app's local folder over to the durable data folder, once,
/// before any store opens them. A file already present in the durable folder is kept.
/// </summary>
public sealed class AppDataMigrationService
{
    private const string LocalFolderMigratedKey = "migration.local-folder";
    private readonly DurableAppDataStore _store;
    private readonly string? _legacyDirectory;

    public AppDataMigrationService(DurableAppDataStore store, string? legacyDirectory = null)
    {
        _store = store;
        _legacyDirectory = legacyDirectory;
    }

    public void MigrateAll()
    {
        if (_store.GetSetting(LocalFolderMigratedKey) is not null)
            return;
        var legacy = _legacyDirectory ?? LegacyLocalFolder();
        if (legacy is not null && Directory.Exists(legacy) &&
            !string.Equals(Path.GetFullPath(legacy), _store.RootDirectory, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var file in Directory.EnumerateFiles(legacy))
            {
                var target = Path.Combine(_store.RootDirectory, Path.GetFileName(file));
                if (!File.Exists(target) && !file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    File.Copy(file, target);
            }
        }
        _store.SetSetting(LocalFolderMigratedKey, DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Null when the process has no package identity, so there is no packaged folder to read.
    /// </summary>
    private static string? LegacyLocalFolder()
    {
        try { return ApplicationData.Current.LocalFolder.Path; }
        catch { return null; }
    }
}
