using System.Collections.Concurrent;
using System.Text.Json;

namespace SelmeBex.Services.Persistence;

/// <summary>
/// The app's durable data folder (%LOCALAPPDATA%\SytaBex\Data): JSON files, the SQLite databases
/// beside them and small string settings. Caches go to a separate folder that may be wiped.
/// Writes replace files atomically; calls on the same file are serialized across instances.
/// </summary>
public sealed class DurableAppDataStore
{
    private const string SettingsFileName = "settings.json";
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public DurableAppDataStore(string rootDirectory, string? cacheDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        RootDirectory = Path.GetFullPath(rootDirectory);
        CacheDirectory = Path.GetFullPath(cacheDirectory ?? Path.Combine(RootDirectory, "Cache"));
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(CacheDirectory);
    }

    public string RootDirectory { get; }
    public string CacheDirectory { get; }

    public static DurableAppDataStore CreateDefault()
    {
        var baseDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytaBex");
        return new DurableAppDataStore(Path.Combine(baseDirectory, "Data"), Path.Combine(baseDirectory, "Cache"));
    }

    /// <summary>
    /// A stored value wins. Without one, a non-null legacy value is saved and returned, so it is
    /// carried over from the old settings once.
    /// </summary>
    public string? GetSetting(string key, string? legacyValue = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return WithSettings(settings =>
        {
            if (settings.TryGetValue(key, out var value))
                return (value, false);
            if (legacyValue is null)
                return (null, false);
            settings[key] = legacyValue;
            return (legacyValue, true);
        });
    }

    /// <summary>
    /// A null value removes the setting.
    /// </summary>
    public void SetSetting(string key, string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        WithSettings(settings =>
        {
            if (value is null)
                return ((string?)null, settings.Remove(key));
            settings[key] = value;
            return (value, true);
        });
    }

    public void RemoveSetting(string key) => SetSetting(key, null);

    /// <summary>
    /// A missing file, or one holding JSON null, gives the default from createDefault.
    /// </summary>
    public async Task<T> ReadJsonAsync<T>(
        string fileName,
        Func<T> createDefault,
        JsonSerializerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var path = PathOf(fileName);
        var gate = GateOf(path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadCoreAsync(path, createDefault, options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task WriteJsonAsync<T>(
        string fileName,
        T value,
        JsonSerializerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var path = PathOf(fileName);
        var gate = GateOf(path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteCoreAsync(path, value, options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads, applies update and writes back while holding the file's gate, so concurrent updates
    /// of one file never lose each other's changes.
    /// </summary>
    public async Task UpdateJsonAsync<T>(
        string fileName,
        Func<T> createDefault,
        Func<T, T> update,
        JsonSerializerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        var path = PathOf(fileName);
        var gate = GateOf(path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await ReadCoreAsync(path, createDefault, options, cancellationToken).ConfigureAwait(false);
            await WriteCoreAsync(path, update(current), options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task<T> ReadCoreAsync<T>(string path, Func<T> createDefault, JsonSerializerOptions? options, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            return createDefault();
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        var value = await JsonSerializer.DeserializeAsync<T>(stream, options, cancellationToken).ConfigureAwait(false);
        return value ?? createDefault();
    }

    private static async Task WriteCoreAsync<T>(string path, T value, JsonSerializerOptions? options, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            await JsonSerializer.SerializeAsync(stream, value, options, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    private string? WithSettings(Func<Dictionary<string, string>, (string? Result, bool Changed)> action)
    {
        var path = PathOf(SettingsFileName);
        var gate = GateOf(path);
        gate.Wait();
        try
        {
            var settings = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
                : [];
            var (result, changed) = action(settings);
            if (changed)
            {
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
                File.Move(temporary, path, overwrite: true);
            }
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    private string PathOf(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        return Path.GetFullPath(Path.Combine(RootDirectory, fileName));
    }

    private static SemaphoreSlim GateOf(string path) => Gates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
}
