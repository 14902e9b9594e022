/*
 * Persists supply-export spreadsheet settings for each store and marketplace in a local SQLite
 * file: per-product supplier details, per-product custom cell values, sheet definitions and column
 * layouts. Every public operation takes the single-slot _gate, creates the schema and runs
 * one-time data migrations on first use, then opens its own short-lived connection. Every write
 * wraps all of its rows in one transaction, so a failure leaves nothing half-saved. Reads join
 * stored rows in memory: product settings are matched to their custom values by a trimmed
 * product-and-barcode key, and column settings are merged with defaults for the stored sheets.
 * Export rows are enriched through the same key, and deleting custom sheets or columns removes the
 * related rows from the other tables by explicit statements.
 */
using System.Data.Common;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services.Persistence;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.SupplyExcel;

/// <summary>
/// _initialized and _gate are per instance, so the schema step runs once per instance, and separate
/// instances on one file are coordinated only by SQLite's own locking.
/// </summary>
public sealed class SupplyExcelConfigurationStore
{
    /// <summary>
    /// Built once in the constructor; every connection this class opens uses it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the schema and both migrations succeed, and read and written only while _gate
    /// is held, so a failed initialization is retried by the next call.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Lists every (store, marketplace, sheet) scope a migration copies values into: the built-in
    /// 'fulfillment' and 'buyer' sheets for each scope that has product rows, plus every sheet
    /// saved in supply_excel_sheets. UNION removes duplicates, so a scope that also saved 'buyer'
    /// gets it once. Example: one scope with product rows and one saved custom sheet yields three
    /// rows.
    /// </summary>
    private const string MigrationSheetsQuery =
        "SELECT DISTINCT store_id, marketplace, 'fulfillment' AS sheet " +
        "FROM supply_excel_product_settings " +
        "UNION " +
        "SELECT DISTINCT store_id, marketplace, 'buyer' AS sheet " +
        "FROM supply_excel_product_settings " +
        "UNION " +
        "SELECT store_id, marketplace, sheet " +
        "FROM supply_excel_sheets";

    /// <summary>
    /// Single-permit gate around every public database operation. SemaphoreSlim is not reentrant,
    /// so private helpers such as EnsureInitializedCoreAsync never take it, and public methods that
    /// call other public methods (LoadColumnsAsync, EnrichExportRowsAsync) do not hold it
    /// themselves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SupplyExcelConfigurationStore(string databasePath)
    {
        // Rejects null, empty and whitespace-only paths before GetFullPath sees them.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // Resolved against the current directory once, so later changes of that directory do not
        // move the database.
        DatabasePath = Path.GetFullPath(databasePath);
        // ReadWriteCreate makes SQLite create the file when it is missing, ForeignKeys turns on
        // constraint checking for each connection, and DefaultTimeout sets the command timeout in
        // seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            DefaultTimeout = 30
        }.ToString();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Places the database under the durable app-data root; the directory itself is created on
    /// first use by EnsureInitializedCoreAsync.
    /// </summary>
    public static SupplyExcelConfigurationStore CreateDefault(
        DurableAppDataStore dataStore) =>
        new(Path.Combine(dataStore.RootDirectory,
            "sytabex-analytics.db"));

    public async Task<IReadOnlyList<SupplyProductExcelMetadata>>
        LoadProductMetadataAsync(
            string storeId,
            string marketplace,
            CancellationToken cancellationToken = default)
    {
        // Validation runs before waiting on the gate, so a blank store or marketplace throws
        // without touching the database.
        ValidateScope(storeId, marketplace);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Must run under the gate: it creates the schema and migrates only on the first
            // successful call.
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            // Custom values are read completely first, and their reader is disposed inside the
            // helper before the product query opens a second reader on the same connection.
            var customValues = await LoadCustomValuesAsync(connection, storeId,
                    marketplace, cancellationToken)
                .ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            // Ordered by product id then barcode for a stable order; a product with several
            // barcodes yields one row per barcode.
            command.CommandText = """
                SELECT marketplace_product_id, barcode, label_text,
                       supplier_name, product_model, supplier_price,
                       supplier_url, note, fulfillment_task, gtin, updated_at
                FROM supply_excel_product_settings
                WHERE store_id = $store_id AND marketplace = $marketplace
                ORDER BY marketplace_product_id, barcode;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$marketplace", marketplace);

            var result = new List<SupplyProductExcelMetadata>();
            await using var reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken)
                       .ConfigureAwait(false))
            {
                var productId = reader.GetString(0);
                var barcode = reader.GetString(1);
                // Every column is NOT NULL with a default, so GetString never meets a null.
                // supplier_price is NUMERIC and read as a double before becoming decimal;
                // updated_at is parsed from the round-trip text written by
                // SaveProductMetadataAsync. A variant with no custom values gets
                // SupplyCustomValues.Empty.
                result.Add(new SupplyProductExcelMetadata
                {
                    StoreId = storeId,
                    Marketplace = marketplace,
                    MarketplaceProductId = productId,
                    Barcode = barcode,
                    LabelText = reader.GetString(2),
                    SupplierName = reader.GetString(3),
                    ProductModel = reader.GetString(4),
                    SupplierPrice =
                        Convert.ToDecimal(reader.GetDouble(5)),
                    SupplierUrl = reader.GetString(6),
                    Note = reader.GetString(7),
                    FulfillmentTask = reader.GetString(8),
                    Gtin = reader.GetString(9),
                    CustomValues = customValues.GetValueOrDefault(
                        VariantKey(productId, barcode),
                        SupplyCustomValues.Empty),
                    UpdatedAt = DateTimeOffset.Parse(
                        reader.GetString(10))
                });
            }

            return result;
        }
        finally
        {
            // Released in finally so an exception or cancellation never leaves the gate held and
            // blocking every later call.
            _gate.Release();
        }
    }

    /// <summary>
    /// Groups custom values by variant key for LoadProductMetadataAsync; runs on the caller's
    /// connection and relies on the caller holding the gate.
    /// </summary>
    private static async Task<Dictionary<string,
        IReadOnlyDictionary<string, string>>> LoadCustomValuesAsync(
            SqliteConnection connection,
            string storeId,
            string marketplace,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT marketplace_product_id, barcode, field, value
            FROM supply_excel_custom_values
            WHERE store_id = $store_id AND marketplace = $marketplace;
            """;
        command.Parameters.AddWithValue("$store_id", storeId);
        command.Parameters.AddWithValue("$marketplace", marketplace);

        // Variant keys compare case-insensitively and are built from trimmed ids, so rows for "A1
        // " and "a1" with the same barcode fall into one entry, where a later row overwrites an
        // earlier one for the same field.
        var byVariant =
            new Dictionary<string, Dictionary<string, string>>(
                StringComparer.OrdinalIgnoreCase);
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken)
                   .ConfigureAwait(false))
        {
            var key = VariantKey(reader.GetString(0),
                reader.GetString(1));
            if (!byVariant.TryGetValue(key, out var values))
            {
                // Field names stay case-sensitive, matching the exact-text comparisons SQLite's
                // default collation uses in the delete statements.
                values = new Dictionary<string, string>(
                    StringComparer.Ordinal);
                byVariant[key] = values;
            }

            values[reader.GetString(2)] = reader.GetString(3);
        }

        // Copies into a dictionary typed with read-only values; the comparer is passed again so
        // lookups in LoadProductMetadataAsync stay case-insensitive.
        return byVariant.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyDictionary<string, string>)pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overlays saved product settings onto export rows in their original order;
    /// LoadProductMetadataAsync takes and releases the gate itself, so this method must not hold
    /// it.
    /// </summary>
    public async Task<IReadOnlyList<SupplyExportRow>>
        EnrichExportRowsAsync(
            string storeId,
            string marketplace,
            IReadOnlyCollection<SupplyExportRow> rows,
            CancellationToken cancellationToken = default)
    {
        var metadata = await LoadProductMetadataAsync(
                storeId, marketplace, cancellationToken)
            .ConfigureAwait(false);
        // Keyed the same way as LoadCustomValuesAsync, so an export row matches whatever its ids
        // trim and case-fold to.
        var byVariant = metadata.ToDictionary(
            item => VariantKey(item.MarketplaceProductId, item.Barcode),
            StringComparer.OrdinalIgnoreCase);

        // A matching row is copied with every supplier field and the whole CustomValues map
        // replaced; rows with no saved settings are returned as they were. ToArray evaluates at
        // once, so enumerating the result does not repeat the lookups.
        return rows.Select(row =>
            byVariant.TryGetValue(
                VariantKey(row.MarketplaceProductId, row.Barcode),
                out var item)
                ? row with
                {
                    LabelText = item.LabelText,
                    SupplierName = item.SupplierName,
                    ProductModel = item.ProductModel,
                    SupplierPrice = item.SupplierPrice,
                    SupplierUrl = item.SupplierUrl,
                    Note = item.Note,
                    FulfillmentTask = item.FulfillmentTask,
                    Gtin = item.Gtin,
                    CustomValues = item.CustomValues
                }
                : row).ToArray();
    }

    public async Task SaveProductMetadataAsync(
        IReadOnlyCollection<SupplyProductExcelMetadata> items,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns before the gate and initialization, so it neither creates the
        // database nor waits on other calls.
        if (items.Count == 0)
            return;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            // One transaction covers every item and its custom values: a validation error, SQL
            // failure or cancellation part-way disposes it uncommitted and rolls back the items
            // already written.
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var item in items)
            {
                // Identity is checked per item inside the transaction, so one bad item late in the
                // list undoes the whole batch.
                ValidateIdentity(item);
                await using var command = connection.CreateCommand();
                // Microsoft.Data.Sqlite requires each command on a connection with an open
                // transaction to be enlisted in it explicitly.
                command.Transaction = (SqliteTransaction)transaction;
                // Upsert on the four-column primary key: a new variant is inserted, and an
                // existing one has every non-key column replaced, blanks included.
                command.CommandText = """
                    INSERT INTO supply_excel_product_settings (
                        store_id, marketplace, marketplace_product_id, barcode,
                        label_text, supplier_name, product_model, supplier_price,
                        supplier_url, note, fulfillment_task, gtin, updated_at)
                    VALUES (
                        $store_id, $marketplace, $product_id, $barcode,
                        $label_text, $supplier_name, $product_model, $supplier_price,
                        $supplier_url, $note, $fulfillment_task, $gtin, $updated_at)
                    ON CONFLICT(store_id, marketplace, marketplace_product_id, barcode)
                    DO UPDATE SET
                        label_text = excluded.label_text,
                        supplier_name = excluded.supplier_name,
                        product_model = excluded.product_model,
                        supplier_price = excluded.supplier_price,
                        supplier_url = excluded.supplier_url,
                        note = excluded.note,
                        fulfillment_task = excluded.fulfillment_task,
                        gtin = excluded.gtin,
                        updated_at = excluded.updated_at;
                    """;
                // Key parts are bound as given, while the text fields below are trimmed.
                AddIdentity(command, item);
                command.Parameters.AddWithValue("$label_text",
                    item.LabelText.Trim());
                command.Parameters.AddWithValue("$supplier_name",
                    item.SupplierName.Trim());
                command.Parameters.AddWithValue("$product_model",
                    item.ProductModel.Trim());
                // Negative prices are clamped to zero before conversion, e.g. -3.5m is stored as
                // 0, while 12.40m is stored as the double 12.4.
                command.Parameters.AddWithValue("$supplier_price",
                    Convert.ToDouble(Math.Max(0m, item.SupplierPrice)));
                command.Parameters.AddWithValue("$supplier_url",
                    item.SupplierUrl.Trim());
                command.Parameters.AddWithValue("$note", item.Note.Trim());
                command.Parameters.AddWithValue("$fulfillment_task",
                    item.FulfillmentTask.Trim());
                command.Parameters.AddWithValue("$gtin",
                    item.Gtin.Trim());
                // Stored as UTC in the round-trip "O" format, so DateTimeOffset.Parse in
                // LoadProductMetadataAsync restores the same instant with a +00:00 offset.
                command.Parameters.AddWithValue("$updated_at",
                    item.UpdatedAt.ToUniversalTime().ToString("O"));
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Custom values are written after their product row, on the same connection and
                // transaction.
                await SaveCustomValuesAsync(connection,
                    (SqliteTransaction)transaction, item,
                    cancellationToken).ConfigureAwait(false);
            }

            // Nothing becomes visible to other connections until this commit.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes one item's custom values: keys that SupplyTemplateValueKeys.IsStoredKey rejects are
    /// skipped, blank values delete the stored row, and the rest are upserted.
    /// </summary>
    private static async Task SaveCustomValuesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SupplyProductExcelMetadata item,
        CancellationToken cancellationToken)
    {
        foreach (var (field, value) in item.CustomValues)
        {
            // Skipped keys are neither written nor cleared, so any rows they already have stay.
            if (!SupplyTemplateValueKeys.IsStoredKey(field))
                continue;

            // Null and whitespace-only values both normalize to empty, which selects the delete
            // branch; a field absent from the map is left untouched.
            var normalized = (value ?? string.Empty).Trim();
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = normalized.Length == 0
                ? """
                    DELETE FROM supply_excel_custom_values
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND marketplace_product_id = $product_id
                      AND barcode = $barcode
                      AND field = $field;
                    """
                : """
                    INSERT INTO supply_excel_custom_values (
                        store_id, marketplace, marketplace_product_id, barcode,
                        field, value, updated_at)
                    VALUES (
                        $store_id, $marketplace, $product_id, $barcode,
                        $field, $value, $updated_at)
                    ON CONFLICT(store_id, marketplace, marketplace_product_id, barcode, field)
                    DO UPDATE SET
                        value = excluded.value,
                        updated_at = excluded.updated_at;
                    """;
            AddIdentity(command, item);
            command.Parameters.AddWithValue("$field", field);
            // $value and $updated_at appear only in the insert text, so they are bound only for
            // it.
            if (normalized.Length > 0)
            {
                command.Parameters.AddWithValue("$value", normalized);
                command.Parameters.AddWithValue("$updated_at",
                    item.UpdatedAt.ToUniversalTime().ToString("O"));
            }

            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the template for one scope: saved sheets in display order, plus column settings
    /// merged with defaults for those sheet keys.
    /// </summary>
    public async Task<SupplyExcelTemplateSettings> LoadTemplateAsync(
        string storeId,
        string marketplace,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(storeId, marketplace);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            // Sheets are loaded first because their keys feed the merge below.
            var sheets = await LoadSheetsAsync(
                    connection, storeId, marketplace, cancellationToken)
                .ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Ordered by sheet then ordinal so each sheet's saved columns arrive in display order.
            command.CommandText = """
                SELECT sheet, field, title, ordinal, enabled
                FROM supply_excel_column_settings
                WHERE store_id = $store_id AND marketplace = $marketplace
                ORDER BY sheet, ordinal;
                """;
            command.Parameters.AddWithValue("$store_id", storeId);
            command.Parameters.AddWithValue("$marketplace", marketplace);

            var saved =
                new List<SupplyExcelColumnSetting>();
            await using var reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken)
                       .ConfigureAwait(false))
            {
                // enabled is stored as 0 or 1 by SaveColumnsAsync; any non-zero value reads as
                // enabled.
                saved.Add(new SupplyExcelColumnSetting
                {
                    Sheet = reader.GetString(0),
                    Field = reader.GetString(1),
                    Title = reader.GetString(2),
                    Order = reader.GetInt32(3),
                    IsEnabled = reader.GetInt32(4) != 0
                });
            }

            // SupplyExcelColumnDefaults.Merge receives the saved columns and the keys of the
            // stored sheets; the sheet list itself is passed on unchanged.
            return new SupplyExcelTemplateSettings(
                sheets,
                SupplyExcelColumnDefaults.Merge(saved,
                    sheets.Select(sheet => sheet.Key)));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes the gate through LoadTemplateAsync and keeps only the merged columns, so its result
    /// includes what the merge adds, not just the stored rows.
    /// </summary>
    public async Task<IReadOnlyList<SupplyExcelColumnSetting>>
        LoadColumnsAsync(string storeId, string marketplace,
            CancellationToken cancellationToken = default) =>
        (await LoadTemplateAsync(storeId, marketplace, cancellationToken)
            .ConfigureAwait(false)).Columns;

    /// <summary>
    /// Runs on the caller's connection under the caller's gate. Ordered by ordinal with the sheet
    /// key breaking ties, e.g. rows (b, 2), (z, 1), (a, 1) come back as a, z, b.
    /// </summary>
    private static async Task<IReadOnlyList<SupplyExcelSheetSetting>>
        LoadSheetsAsync(
            SqliteConnection connection,
            string storeId,
            string marketplace,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT sheet, title, ordinal
            FROM supply_excel_sheets
            WHERE store_id = $store_id AND marketplace = $marketplace
            ORDER BY ordinal, sheet;
            """;
        command.Parameters.AddWithValue("$store_id", storeId);
        command.Parameters.AddWithValue("$marketplace", marketplace);
        var result = new List<SupplyExcelSheetSetting>();
        await using var reader = await command
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken)
                   .ConfigureAwait(false))
        {
            result.Add(new SupplyExcelSheetSetting
            {
                Key = reader.GetString(0),
                Title = reader.GetString(1),
                Order = reader.GetInt32(2)
            });
        }

        return result;
    }

    /// <summary>
    /// Upserts column settings for one scope; stored settings absent from the collection keep their
    /// rows, so nothing is removed here. An empty collection still initializes the database and
    /// commits an empty transaction.
    /// </summary>
    public async Task SaveColumnsAsync(
        string storeId,
        string marketplace,
        IReadOnlyCollection<SupplyExcelColumnSetting> settings,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(storeId, marketplace);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var setting in settings)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = (SqliteTransaction)transaction;
                // The conflict key includes sheet, so one field can carry its own title, position
                // and state on each sheet.
                command.CommandText = """
                    INSERT INTO supply_excel_column_settings (
                        store_id, marketplace, sheet, field, title, ordinal, enabled)
                    VALUES (
                        $store_id, $marketplace, $sheet, $field, $title, $ordinal, $enabled)
                    ON CONFLICT(store_id, marketplace, sheet, field)
                    DO UPDATE SET
                        title = excluded.title,
                        ordinal = excluded.ordinal,
                        enabled = excluded.enabled;
                    """;
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$marketplace",
                    marketplace);
                // Sheet and field are bound untrimmed; only the title is trimmed.
                command.Parameters.AddWithValue("$sheet", setting.Sheet);
                command.Parameters.AddWithValue("$field", setting.Field);
                command.Parameters.AddWithValue("$title",
                    setting.Title.Trim());
                command.Parameters.AddWithValue("$ordinal",
                    setting.Order);
                // Stores 1 unless IsEnabled is false.
                command.Parameters.AddWithValue("$enabled",
                    setting.IsEnabled != false ? 1 : 0);
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Upserts sheet titles and positions; sheets not listed keep their rows.
    /// </summary>
    public async Task SaveSheetsAsync(
        string storeId,
        string marketplace,
        IReadOnlyCollection<SupplyExcelSheetSetting> sheets,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(storeId, marketplace);
        // An empty collection returns after validation, without the gate or the database.
        if (sheets.Count == 0)
            return;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            foreach (var sheet in sheets)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = (SqliteTransaction)transaction;
                command.CommandText = """
                    INSERT INTO supply_excel_sheets (
                        store_id, marketplace, sheet, title, ordinal)
                    VALUES ($store_id, $marketplace, $sheet, $title, $ordinal)
                    ON CONFLICT(store_id, marketplace, sheet)
                    DO UPDATE SET
                        title = excluded.title,
                        ordinal = excluded.ordinal;
                    """;
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$marketplace",
                    marketplace);
                command.Parameters.AddWithValue("$sheet", sheet.Key);
                command.Parameters.AddWithValue("$title",
                    sheet.Title.Trim());
                command.Parameters.AddWithValue("$ordinal", sheet.Order);
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes custom sheets and everything tied to them. Keys that
    /// SupplyWorkbookSheetKeys.IsCustom rejects are dropped before any work, so built-in sheets
    /// cannot be deleted here, and duplicates are removed by exact ordinal comparison.
    /// </summary>
    public async Task DeleteSheetsAsync(
        string storeId,
        string marketplace,
        IReadOnlyCollection<string> sheets,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(storeId, marketplace);
        var customSheets = sheets.Where(SupplyWorkbookSheetKeys.IsCustom)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Nothing left to delete: returns without taking the gate or creating the database.
        if (customSheets.Length == 0)
            return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            foreach (var sheet in customSheets)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = (SqliteTransaction)transaction;
                // Four statements run in order in one command: values of the sheet's custom: and
                // flag: columns for every product in the scope, values whose key starts with the
                // sheet's prefix, the sheet's column settings, then the sheet row. The first
                // delete must come before the column settings go, because its subquery reads them.
                // The substr comparison is a literal, case-sensitive prefix test, unlike LIKE,
                // which ignores ASCII case and treats % and _ as wildcards.
                command.CommandText = """
                    DELETE FROM supply_excel_custom_values
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND field IN (
                          SELECT field FROM supply_excel_column_settings
                          WHERE store_id = $store_id
                            AND marketplace = $marketplace
                            AND sheet = $sheet
                            AND (field LIKE 'custom:%' OR field LIKE 'flag:%'));
                    DELETE FROM supply_excel_custom_values
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND substr(field, 1, length($prefix)) = $prefix;
                    DELETE FROM supply_excel_column_settings
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND sheet = $sheet;
                    DELETE FROM supply_excel_sheets
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND sheet = $sheet;
                    """;
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$marketplace",
                    marketplace);
                command.Parameters.AddWithValue("$sheet", sheet);
                // The prefix comes from SupplyTemplateValueKeys.Prefix, the same helper
                // DeleteSheetValuesAsync uses.
                command.Parameters.AddWithValue("$prefix",
                    SupplyTemplateValueKeys.Prefix(sheet));
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            // All listed sheets are removed in one commit, or none if any statement fails.
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Clears stored values of custom sheets by key prefix but keeps the sheets and their column
    /// settings; non-custom keys are filtered out first.
    /// </summary>
    public Task DeleteSheetValuesAsync(string storeId, string marketplace,
        IReadOnlyCollection<string> sheets,
        CancellationToken cancellationToken = default) =>
        DeleteValuesAsync(storeId, marketplace,
            sheets.Where(SupplyWorkbookSheetKeys.IsCustom)
                .Select(SupplyTemplateValueKeys.Prefix).ToArray(), true,
            cancellationToken);

    /// <summary>
    /// Clears stored values of custom columns by exact field name while keeping the column settings
    /// themselves.
    /// </summary>
    public Task DeleteCustomColumnValuesAsync(string storeId,
        string marketplace,
        IReadOnlyCollection<string> fields,
        CancellationToken cancellationToken = default) =>
        DeleteValuesAsync(storeId, marketplace,
            fields.Where(SupplyWorkbookFieldKeys.IsCustom).ToArray(), false,
            cancellationToken);

    /// <summary>
    /// Shared delete loop: byPrefix chooses a prefix match on each key, otherwise an exact field
    /// match. A duplicate key just repeats a delete that finds nothing the second time.
    /// </summary>
    private async Task DeleteValuesAsync(
        string storeId, string marketplace, IReadOnlyCollection<string> keys,
        bool byPrefix, CancellationToken cancellationToken)
    {
        ValidateScope(storeId, marketplace);
        // An empty key set returns after validation, before the gate and initialization.
        if (keys.Count == 0) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            // Cast once here so each command can be enlisted without a cast of its own.
            await using var transaction = (SqliteTransaction)await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            foreach (var key in keys)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Prefix mode uses substr rather than LIKE so the key is matched literally and
                // case-sensitively; e.g. a key of six characters is compared with the first six
                // characters of each field.
                command.CommandText = byPrefix ? """
                    DELETE FROM supply_excel_custom_values
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND substr(field, 1, length($key)) = $key;
                    """ : """
                    DELETE FROM supply_excel_custom_values
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND field = $key;
                    """;
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$marketplace", marketplace);
                command.Parameters.AddWithValue("$key", key);
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Deletes custom columns from every sheet in the scope, since the delete has no sheet
    /// condition, together with their stored values for all products.
    /// </summary>
    public async Task DeleteCustomColumnsAsync(
        string storeId,
        string marketplace,
        IReadOnlyCollection<string> fields,
        CancellationToken cancellationToken = default)
    {
        ValidateScope(storeId, marketplace);
        var customFields = fields.Where(SupplyWorkbookFieldKeys.IsCustom)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (customFields.Length == 0)
            return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedCoreAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var connection =
                await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            await using var transaction = await connection
                .BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            foreach (var field in customFields)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = (SqliteTransaction)transaction;
                // Column settings and values go in one command and one transaction, so both are
                // removed together or not at all.
                command.CommandText = """
                    DELETE FROM supply_excel_column_settings
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND field = $field;
                    DELETE FROM supply_excel_custom_values
                    WHERE store_id = $store_id
                      AND marketplace = $marketplace
                      AND field = $field;
                    """;
                command.Parameters.AddWithValue("$store_id", storeId);
                command.Parameters.AddWithValue("$marketplace",
                    marketplace);
                command.Parameters.AddWithValue("$field", field);
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Callers must hold _gate. The flag is set only at the end, so if schema creation or a
    /// migration throws, the next call runs everything again; migrations that did complete then
    /// skip themselves through their marker rows.
    /// </summary>
    private async Task EnsureInitializedCoreAsync(
        CancellationToken cancellationToken)
    {
        if (_initialized)
            return;

        // SQLite creates the file but not missing folders, so the directory is created first;
        // DatabasePath is a full file path, so it has a parent.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        await using var connection =
            await OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Every CREATE uses IF NOT EXISTS, so running this against an existing database changes
        // nothing. WAL journal mode is stored in the database file. supply_excel_migrations must
        // exist before the migrations below query it.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS supply_excel_product_settings (
                store_id TEXT NOT NULL,
                marketplace TEXT NOT NULL,
                marketplace_product_id TEXT NOT NULL,
                barcode TEXT NOT NULL,
                label_text TEXT NOT NULL DEFAULT '',
                supplier_name TEXT NOT NULL DEFAULT '',
                product_model TEXT NOT NULL DEFAULT '',
                supplier_price NUMERIC NOT NULL DEFAULT 0,
                supplier_url TEXT NOT NULL DEFAULT '',
                note TEXT NOT NULL DEFAULT '',
                fulfillment_task TEXT NOT NULL DEFAULT '',
                gtin TEXT NOT NULL DEFAULT '',
                updated_at TEXT NOT NULL,
                PRIMARY KEY (store_id, marketplace, marketplace_product_id, barcode)
            );

            CREATE INDEX IF NOT EXISTS ix_supply_excel_product_settings_store
            ON supply_excel_product_settings (store_id, marketplace);

            CREATE TABLE IF NOT EXISTS supply_excel_column_settings (
                store_id TEXT NOT NULL,
                marketplace TEXT NOT NULL,
                sheet TEXT NOT NULL,
                field TEXT NOT NULL,
                title TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                enabled INTEGER NOT NULL,
                PRIMARY KEY (store_id, marketplace, sheet, field)
            );

            CREATE TABLE IF NOT EXISTS supply_excel_custom_values (
                store_id TEXT NOT NULL,
                marketplace TEXT NOT NULL,
                marketplace_product_id TEXT NOT NULL,
                barcode TEXT NOT NULL,
                field TEXT NOT NULL,
                value TEXT NOT NULL DEFAULT '',
                updated_at TEXT NOT NULL,
                PRIMARY KEY (store_id, marketplace, marketplace_product_id, barcode, field)
            );

            CREATE TABLE IF NOT EXISTS supply_excel_sheets (
                store_id TEXT NOT NULL,
                marketplace TEXT NOT NULL,
                sheet TEXT NOT NULL,
                title TEXT NOT NULL,
                ordinal INTEGER NOT NULL,
                PRIMARY KEY (store_id, marketplace, sheet)
            );

            CREATE TABLE IF NOT EXISTS supply_excel_migrations (
                name TEXT NOT NULL PRIMARY KEY
            );
            """;
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // Sheet-scoped values are migrated before shared template settings, each migration in its
        // own transaction.
        await MigrateSheetScopedValuesAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await MigrateSharedTemplateSettingsAsync(connection,
                cancellationToken)
            .ConfigureAwait(false);
        _initialized = true;
    }

    /// <summary>
    /// Copies template settings into the shared scope whose store and marketplace are both "*",
    /// once per database, recorded by the marker row 'shared_template_settings_v1'.
    /// </summary>
    private static async Task MigrateSharedTemplateSettingsAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var check = connection.CreateCommand();
        check.CommandText = """
            SELECT COUNT(*) FROM supply_excel_migrations WHERE name = $name;
            """;
        check.Parameters.AddWithValue("$name", "shared_template_settings_v1");
        // A marker row means this migration already ran on this file.
        if (Convert.ToInt64(await check.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false)) > 0)
            return;

        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using (var migrate = connection.CreateCommand())
        {
            migrate.Transaction = transaction;
            // Three copies into the shared scope, then the marker: (1) columns of non-'sheet:'
            // sheets from the single store and marketplace with the most such rows, ties going to
            // the store_id that sorts first, e.g. scopes with 12 and 9 rows give the 12; (2) every
            // sheet row from every scope; (3) columns of 'sheet:' sheets from every scope. INSERT
            // OR IGNORE keeps whichever row reaches a key first, never overwrites shared rows, and
            // leaves the source rows in place.
            migrate.CommandText = """
                INSERT OR IGNORE INTO supply_excel_column_settings
                    (store_id, marketplace, sheet, field, title, ordinal, enabled)
                SELECT $shared, $shared, c.sheet, c.field, c.title, c.ordinal, c.enabled
                FROM supply_excel_column_settings c
                JOIN (
                    SELECT store_id, marketplace
                    FROM supply_excel_column_settings
                    WHERE store_id <> $shared AND sheet NOT LIKE 'sheet:%'
                    GROUP BY store_id, marketplace
                    ORDER BY COUNT(*) DESC, store_id LIMIT 1
                ) src ON src.store_id = c.store_id AND src.marketplace = c.marketplace
                WHERE c.sheet NOT LIKE 'sheet:%';
                INSERT OR IGNORE INTO supply_excel_sheets
                    (store_id, marketplace, sheet, title, ordinal)
                SELECT $shared, $shared, sheet, title, ordinal
                FROM supply_excel_sheets WHERE store_id <> $shared;
                INSERT OR IGNORE INTO supply_excel_column_settings
                    (store_id, marketplace, sheet, field, title, ordinal, enabled)
                SELECT $shared, $shared, sheet, field, title, ordinal, enabled
                FROM supply_excel_column_settings
                WHERE store_id <> $shared AND sheet LIKE 'sheet:%';
                INSERT INTO supply_excel_migrations (name) VALUES ($name);
                """;
            // "*" is used for both the store_id and the marketplace of the shared scope.
            migrate.Parameters.AddWithValue("$shared", "*");
            migrate.Parameters.AddWithValue("$name",
                "shared_template_settings_v1");
            await migrate.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        // The marker is inserted in the same transaction, so a failure before commit leaves it
        // absent and the migration reruns.
        await transaction.CommitAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    // One-time migration: per-product values and 'marking' values are
    // copied into sheet-scoped keys for every known sheet, then the old
    // per-product columns are cleared.
    private static async Task MigrateSheetScopedValuesAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Skips entirely when the marker 'sheet_scoped_values_v1' is present.
        await using var check = connection.CreateCommand();
        check.CommandText = """
            SELECT COUNT(*) FROM supply_excel_migrations WHERE name = $name;
            """;
        check.Parameters.AddWithValue("$name", "sheet_scoped_values_v1");
        if (Convert.ToInt64(await check.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false)) > 0)
            return;

        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Each entry maps a legacy product column to the field name used in the new key, with the
        // SQL expression to copy and the condition selecting rows worth copying; blank text and
        // prices of zero or below are not copied. These fixed literals are spliced into the SQL
        // text, and only the field name is a parameter.
        var migrations = new (string Field, string Value, string Condition)[]
        {
            ("label_text", "TRIM(p.label_text)",
                "TRIM(p.label_text) <> ''"),
            ("fulfillment_tz", "TRIM(p.fulfillment_task)",
                "TRIM(p.fulfillment_task) <> ''"),
            ("name", "TRIM(p.supplier_name)",
                "TRIM(p.supplier_name) <> ''"),
            ("product_model", "TRIM(p.product_model)",
                "TRIM(p.product_model) <> ''"),
            ("opt_price", "CAST(p.supplier_price AS TEXT)",
                "p.supplier_price > 0"),
            ("website_link", "TRIM(p.supplier_url)",
                "TRIM(p.supplier_url) <> ''"),
            ("note", "TRIM(p.note)",
                "TRIM(p.note) <> ''"),
            ("gtin", "TRIM(p.gtin)",
                "TRIM(p.gtin) <> ''")
        };
        foreach (var item in migrations)
        {
            await using var copy = connection.CreateCommand();
            copy.Transaction = transaction;
            // For every product row and every sheet of its scope, writes one value under the key
            // sheet|field. Example: a product whose note is " fragile " in a scope with the sheets
            // 'fulfillment' and 'buyer' gains 'fulfillment|note' and 'buyer|note', both valued
            // "fragile". INSERT OR IGNORE keeps any value already stored under that key, and the
            // product's updated_at is reused.
            copy.CommandText = $$"""
                INSERT OR IGNORE INTO supply_excel_custom_values (
                    store_id, marketplace, marketplace_product_id, barcode,
                    field, value, updated_at)
                SELECT p.store_id, p.marketplace, p.marketplace_product_id,
                       p.barcode, s.sheet || '|' || $field, {{item.Value}},
                       p.updated_at
                FROM supply_excel_product_settings p
                JOIN ({{MigrationSheetsQuery}}) s
                  ON s.store_id = p.store_id AND s.marketplace = p.marketplace
                WHERE {{item.Condition}};
                """;
            copy.Parameters.AddWithValue("$field", item.Field);
            await copy.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs after the eight copies because it blanks the legacy columns they read from.
        await using (var marking = connection.CreateCommand())
        {
            marking.Transaction = transaction;
            // Copies each scope-wide 'marking' value into a sheet|marking key for every sheet of
            // its scope, deletes the originals, resets the legacy product columns on all rows to
            // blanks and zero, and records the marker, all within the open transaction.
            marking.CommandText = $"""
                INSERT OR IGNORE INTO supply_excel_custom_values (
                    store_id, marketplace, marketplace_product_id, barcode,
                    field, value, updated_at)
                SELECT v.store_id, v.marketplace, v.marketplace_product_id,
                       v.barcode, s.sheet || '|marking', v.value, v.updated_at
                FROM supply_excel_custom_values v
                JOIN ({MigrationSheetsQuery}) s
                  ON s.store_id = v.store_id AND s.marketplace = v.marketplace
                WHERE v.field = 'marking';
                DELETE FROM supply_excel_custom_values WHERE field = 'marking';
                UPDATE supply_excel_product_settings
                SET label_text = '',
                    supplier_name = '',
                    product_model = '',
                    supplier_price = 0,
                    supplier_url = '',
                    note = '',
                    fulfillment_task = '',
                    gtin = '';
                INSERT INTO supply_excel_migrations (name) VALUES ($name);
                """;
            marking.Parameters.AddWithValue("$name",
                "sheet_scoped_values_v1");
            await marking.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // Only here do the copies, deletions and marker become permanent together; a failure
        // before this rolls all of them back.
        await transaction.CommitAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a newly opened connection that the caller owns and must dispose; each public call
    /// opens its own.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(
        CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Binds the four key parameters shared by the product upsert and the custom-value statements.
    /// Values are bound untrimmed, unlike VariantKey, which trims them for in-memory matching.
    /// </summary>
    private static void AddIdentity(
        SqliteCommand command,
        SupplyProductExcelMetadata item)
    {
        command.Parameters.AddWithValue("$store_id", item.StoreId);
        command.Parameters.AddWithValue("$marketplace", item.Marketplace);
        command.Parameters.AddWithValue("$product_id",
            item.MarketplaceProductId);
        command.Parameters.AddWithValue("$barcode", item.Barcode);
    }

    /// <summary>
    /// Beyond the scope, the product id and barcode must be non-blank because they are part of the
    /// primary key of every row written for an item.
    /// </summary>
    private static void ValidateIdentity(
        SupplyProductExcelMetadata item)
    {
        ValidateScope(item.StoreId, item.Marketplace);
        ArgumentException.ThrowIfNullOrWhiteSpace(
            item.MarketplaceProductId);
        ArgumentException.ThrowIfNullOrWhiteSpace(item.Barcode);
    }

    /// <summary>
    /// ArgumentException.ThrowIfNullOrWhiteSpace throws ArgumentNullException for null and
    /// ArgumentException for empty or whitespace text.
    /// </summary>
    private static void ValidateScope(
        string storeId,
        string marketplace)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(marketplace);
    }

    private static string VariantKey(
        string productId,
        string barcode) =>
        productId.Trim() + "\u001F" + barcode.Trim();
}
