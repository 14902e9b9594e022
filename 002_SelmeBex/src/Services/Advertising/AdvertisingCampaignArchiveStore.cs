using Microsoft.Data.Sqlite;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Campaigns the user moved to the archive, kept in the analytics SQLite database.
/// </summary>
public sealed class AdvertisingCampaignArchiveStore(string databasePath)
{
    private readonly string _connectionString = new SqliteConnectionStringBuilder
    {
        DataSource = databasePath,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Private,
        DefaultTimeout = 30
    }.ToString();

    /// <summary>
    /// Rows whose key is not valid are skipped.
    /// </summary>
    public async Task<IReadOnlyList<AdvertisingCampaignKey>> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Path.GetFullPath gives a bare file name a real parent directory. The directory must
        // exist before opening, because ReadWriteCreate creates the database file but not missing
        // folders.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The table is created on every read, so a fresh database yields an empty list instead of
        // an error. The reader returns the rows of the SELECT that follows the CREATE in this
        // batch.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS advertising_campaign_archive(
                store_id TEXT NOT NULL,marketplace TEXT NOT NULL,campaign_id TEXT NOT NULL,archived_at TEXT NOT NULL,
                PRIMARY KEY(store_id,marketplace,campaign_id));
            SELECT store_id,marketplace,campaign_id FROM advertising_campaign_archive;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<AdvertisingCampaignKey>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var key = new AdvertisingCampaignKey(reader.GetString(0), reader.GetString(1), reader.GetString(2));
            // A row is dropped here rather than failing the whole read.
            if (key.IsValid) result.Add(key);
        }
        return result;
    }
}
