/*
 * Reads a JSON barcode manifest and writes each SKU's barcode into the Firebird product variant
 * table in one transaction. Apply first normalizes and checks the manifest, then checks the
 * table's columns. It loads every variant row and indexes the active ones by SKU and by each SKU
 * or barcode they already hold. Updates are planned in memory, skipping missing SKUs, rows already
 * synced and rows with a custom barcode, and any conflict throws before a single write. The
 * planned updates then run in one transaction that rolls back if any row no longer matches what
 * was read.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelmeDex.Retail.InstallerSupport;

public static partial class BarcodeManifestMigrator
{
    /// <summary>
    /// Only the schema check uses this constant; the SELECT and UPDATE text spell the table name
    /// out, so a rename must touch all three.
    /// </summary>
    private const string VariantTable = "WELMEDEX_PRODUCT_VARIANT";
    /// <summary>
    /// Only rows whose STATUS equals this value are indexed or updated; a NULL status is read as 0
    /// and so never counts as active.
    /// </summary>
    private const int ActiveStatus = 30;

    /// <summary>
    /// Property names match case-insensitively, and a JSON literal null becomes an
    /// InvalidOperationException instead of a null result. The stream is left open for the caller
    /// to dispose.
    /// </summary>
    public static BarcodeManifest LoadManifest(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return JsonSerializer.Deserialize<BarcodeManifest>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Manifest barcode không hợp lệ hoặc đang trống.");
    }

    /// <summary>
    /// A relative path resolves against the current directory, and the file stream is disposed once
    /// deserializing ends.
    /// </summary>
    public static BarcodeManifest LoadManifest(string manifestPath)
    {
        using var stream = File.OpenRead(Path.GetFullPath(manifestPath));
        return LoadManifest(stream);
    }

    public static BarcodeMigrationResult Apply(
        string databasePath,
        BarcodeManifest manifest,
        Action<string>? log = null)
    {
        databasePath = Path.GetFullPath(databasePath);
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("Không tìm thấy DB cần đồng bộ barcode.", databasePath);
        }

        // The manifest is checked before any connection is opened, so a bad manifest never touches
        // the database.
        var mappings = ValidateAndNormalizeManifest(manifest);
        using var connection = CreateConnection(databasePath);
        ValidateSchema(connection);

        // The whole table is read once; later checks work on this snapshot, and the UPDATE's WHERE
        // clause catches rows changed since.
        var rows = ReadVariantRows(connection);
        var rowsBySku = BuildUniqueSkuIndex(rows);
        var usedCodes = BuildUsedCodeIndex(rows);
        var planned = new List<(VariantRow Row, NormalizedMapping Mapping)>();
        var matched = 0;
        var alreadySynced = 0;
        var preservedCustom = 0;
        var missing = 0;

        foreach (var mapping in mappings)
        {
            // rowsBySku holds only active rows, so a SKU present solely on an inactive row counts
            // as missing.
            if (!rowsBySku.TryGetValue(mapping.Sku, out var row) || row.Status != ActiveStatus)
            {
                missing++;
                continue;
            }

            matched++;
            if (CodeComparer.Equals(row.Barcode, mapping.Barcode))
            {
                alreadySynced++;
                continue;
            }

            // Barcode hiện có khác SKU có nghĩa là do người dùng chủ động gán.
            // Installer không được ghi đè dữ liệu đó vào release mới.
            if (!string.IsNullOrWhiteSpace(row.Barcode) && !CodeComparer.Equals(row.Barcode, row.Sku))
            {
                preservedCustom++;
                log?.Invoke($"Giữ barcode riêng của SKU {row.Sku}: {row.Barcode}");
                continue;
            }

            // usedCodes holds both SKUs and barcodes of active rows, so a target barcode equal to
            // another variant's SKU is also a conflict; a match owned by this same row is allowed.
            if (usedCodes.TryGetValue(mapping.Barcode, out var owner) &&
                !string.Equals(owner, row.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Barcode {mapping.Barcode} của SKU {mapping.Sku} đang thuộc biến thể khác. DB chưa được thay đổi.");
            }

            planned.Add((row, mapping));
        }

        // Writing starts only after every mapping has passed planning, so any conflict thrown
        // above leaves the database untouched.
        using var transaction = connection.BeginTransaction();
        try
        {
            foreach (var item in planned)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The WHERE clause repeats the planning rule: the barcode must still be blank or
                // equal to the SKU. @sku is already uppercase, so UPPER(TRIM(BARCODE)) compares
                // like the in-memory check.
                command.CommandText = """
UPDATE WELMEDEX_PRODUCT_VARIANT
SET BARCODE = @barcode,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id
  AND (
      BARCODE IS NULL
      OR TRIM(BARCODE) = ''
      OR UPPER(TRIM(BARCODE)) = @sku
  )
""";
                command.Parameters.Add("@barcode", FbDbType.VarChar).Value = item.Mapping.Barcode;
                command.Parameters.Add("@id", FbDbType.VarChar).Value = item.Row.Id;
                command.Parameters.Add("@sku", FbDbType.VarChar).Value = item.Mapping.Sku;
                // Any count other than one, such as zero when the row was changed or deleted after
                // it was read, aborts and rolls back the whole batch.
                if (command.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        $"SKU {item.Mapping.Sku} đã thay đổi trong lúc đồng bộ barcode. Toàn bộ cập nhật đã rollback.");
                }
            }
            transaction.Commit();
        }
        catch
        {
            // A failing rollback is swallowed so that the original exception is the one rethrown.
            try { transaction.Rollback(); } catch { }
            throw;
        }

        // matched plus missing always equals the deduplicated mapping count, and matched splits
        // into updated, alreadySynced and preservedCustom.
        return new BarcodeMigrationResult(
            mappings.Count,
            matched,
            planned.Count,
            alreadySynced,
            preservedCustom,
            missing);
    }

    /// <summary>
    /// Host, port, user and password come from environment variables with fallbacks. Pooling is
    /// off, so disposing the connection closes the physical connection.
    /// </summary>
    private static FbConnection CreateConnection(string databasePath)
    {
        var builder = new FbConnectionStringBuilder
        {
            DataSource = GetEnvironmentSetting("WELMEDEX_FIREBIRD_HOST", "localhost"),
            Port = GetFirebirdPort(),
            Database = databasePath,
            UserID = GetEnvironmentSetting("WELMEDEX_FIREBIRD_USER", "SYSDBA"),
            Password = GetEnvironmentSetting("WELMEDEX_FIREBIRD_PASSWORD", "masterkey"),
            ServerType = FbServerType.Default,
            Charset = "UTF8",
            Pooling = false
        };

        var connection = new FbConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// SKUs are trimmed and uppercased and barcodes only trimmed. First occurrence sets the order.
    /// Example: (" ab1 ", "290000000001") then ("AB1", "290000000001") give a single AB1 mapping,
    /// while a second barcode for AB1 or the same barcode for another SKU throws. Null Mappings
    /// gives an empty list, and Apply then returns all zeros.
    /// </summary>
    private static List<NormalizedMapping> ValidateAndNormalizeManifest(BarcodeManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.Version != 1)
        {
            throw new InvalidOperationException($"Không hỗ trợ manifest barcode phiên bản {manifest.Version}.");
        }

        var normalized = new List<NormalizedMapping>();
        var skus = new Dictionary<string, string>(CodeComparer);
        var barcodes = new Dictionary<string, string>(CodeComparer);
        foreach (var entry in manifest.Mappings ?? [])
        {
            var sku = (entry.Sku ?? string.Empty).Trim().ToUpperInvariant();
            var barcode = (entry.Barcode ?? string.Empty).Trim();
            if (!SkuRegex().IsMatch(sku))
            {
                throw new InvalidOperationException("SKU không hợp lệ trong manifest barcode: " + entry.Sku);
            }
            if (!InternalBarcodeRegex().IsMatch(barcode))
            {
                throw new InvalidOperationException(
                    $"Barcode nội bộ không hợp lệ cho SKU {sku}: {barcode}");
            }
            if (skus.TryGetValue(sku, out var existingBarcode))
            {
                if (!CodeComparer.Equals(existingBarcode, barcode))
                {
                    throw new InvalidOperationException("SKU " + sku + " có nhiều barcode trong manifest.");
                }
                continue;
            }
            if (barcodes.TryGetValue(barcode, out var existingSku) && !CodeComparer.Equals(existingSku, sku))
            {
                throw new InvalidOperationException("Barcode " + barcode + " được gán cho nhiều SKU trong manifest.");
            }
            skus[sku] = barcode;
            barcodes[barcode] = sku;
            normalized.Add(new NormalizedMapping(sku, barcode));
        }
        return normalized;
    }

    /// <summary>
    /// Each required column is looked up in the system table RDB$RELATION_FIELDS; the names there
    /// are fixed-width padded text, hence TRIM. The table name is compared exactly, so it must
    /// match the stored uppercase name.
    /// </summary>
    private static void ValidateSchema(FbConnection connection)
    {
        foreach (var column in new[] { "ID", "SKU", "BARCODE", "STATUS", "UPDATED_AT" })
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT FIRST 1 1
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @table
  AND TRIM(RDB$FIELD_NAME) = @column
""";
            command.Parameters.Add("@table", FbDbType.VarChar).Value = VariantTable;
            command.Parameters.Add("@column", FbDbType.VarChar).Value = column;
            if (command.ExecuteScalar() is null)
            {
                throw new InvalidOperationException(
                    $"DB Retail thiếu {VariantTable}.{column}; không thể đồng bộ barcode và DB chưa được thay đổi.");
            }
        }
    }

    /// <summary>
    /// Text columns are trimmed with NULL read as empty, and SKUs are uppercased so they match the
    /// manifest's normalized keys.
    /// </summary>
    private static List<VariantRow> ReadVariantRows(FbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ID, SKU, BARCODE, STATUS FROM WELMEDEX_PRODUCT_VARIANT";
        using var reader = command.ExecuteReader();
        var rows = new List<VariantRow>();
        while (reader.Read())
        {
            rows.Add(new VariantRow(
                ReadText(reader, 0),
                ReadText(reader, 1).ToUpperInvariant(),
                ReadText(reader, 2),
                reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3))));
        }
        return rows;
    }

    /// <summary>
    /// Only active rows with a non-blank SKU are indexed; two active rows sharing a SKU in any case
    /// throw because the target row would be ambiguous, while inactive duplicates are ignored.
    /// </summary>
    private static Dictionary<string, VariantRow> BuildUniqueSkuIndex(IEnumerable<VariantRow> rows)
    {
        var result = new Dictionary<string, VariantRow>(CodeComparer);
        foreach (var row in rows.Where(row => row.Status == ActiveStatus && !string.IsNullOrWhiteSpace(row.Sku)))
        {
            if (!result.TryAdd(row.Sku, row))
            {
                throw new InvalidOperationException(
                    "DB có nhiều biến thể dùng SKU " + row.Sku +
                    "; không thể đồng bộ barcode và DB chưa được thay đổi.");
            }
        }
        return result;
    }

    /// <summary>
    /// Maps every SKU and barcode of active rows to its row ID; one code on two different active
    /// rows throws, but a row whose barcode equals its own SKU passes.
    /// </summary>
    private static Dictionary<string, string> BuildUsedCodeIndex(IEnumerable<VariantRow> rows)
    {
        var result = new Dictionary<string, string>(CodeComparer);
        foreach (var row in rows.Where(row => row.Status == ActiveStatus))
        {
            AddUsedCode(result, row.Sku, row.Id);
            AddUsedCode(result, row.Barcode, row.Id);
        }
        return result;
    }

    private static void AddUsedCode(Dictionary<string, string> usedCodes, string code, string id)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        if (usedCodes.TryGetValue(code, out var existingId) &&
            !string.Equals(existingId, id, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"DB có mã SKU/barcode bị trùng: {code}; không thể đồng bộ và DB chưa được thay đổi.");
        }
        usedCodes[code] = id;
    }

    /// <summary>
    /// NULL and whitespace-only values both come back as an empty string, which the blank checks
    /// elsewhere rely on.
    /// </summary>
    private static string ReadText(FbDataReader reader, int index)
    {
        return reader.IsDBNull(index)
            ? string.Empty
            : Convert.ToString(reader.GetValue(index))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// An unset or whitespace-only variable falls back; a set value is trimmed.
    /// </summary>
    private static string GetEnvironmentSetting(string key, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// A missing, non-numeric, zero or negative value falls back to 3050.
    /// </summary>
    private static int GetFirebirdPort() =>
        int.TryParse(Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PORT"), out var value) && value > 0
            ? value
            : 3050;

    private static StringComparer CodeComparer =>
        StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Checked after uppercasing: 1 to 50 ASCII uppercase letters or digits, nothing else.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{1,50}$", RegexOptions.CultureInvariant)]
    private static partial Regex SkuRegex();

    /// <summary>
    /// Exactly 12 ASCII digits, the first two being 2 and 9.
    /// </summary>
    [GeneratedRegex("^29[0-9]{10}$", RegexOptions.CultureInvariant)]
    private static partial Regex InternalBarcodeRegex();

    private sealed record VariantRow(
        string Id,
        string Sku,
        string Barcode,
        int Status);

    private sealed record NormalizedMapping(string Sku, string Barcode);
}
