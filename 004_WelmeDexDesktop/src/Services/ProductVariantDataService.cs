/*
 * Stores and looks up product variants in a Firebird table, where each row has a SKU, a barcode,
 * up to two attribute name/value pairs, an optional price override, a default flag and a status.
 * Callers can save one default variant per product (SaveDefaultVariant, EnsureDefaultVariant) or
 * replace a product's whole variant list (SaveVariants). Each save runs in one transaction. It
 * fills in a 12-digit internal barcode when the given one is unusable, checks that codes are
 * unique among active rows, and clears the default flag on the product's other active rows. This
 * class never deletes rows: removed variants get STATUS 0, and the variant lookups return only
 * rows whose status equals ActiveStatus. It also issues sequential automatic product codes and can
 * strip attribute suffixes from a variant code to recover the product code.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

public sealed class ProductVariantDataService
{
    /// <summary>
    /// Interpolated into SQL only by GetDefaultVariantsByProductIds and used by the schema check;
    /// the other queries spell the table name out literally, so a rename must touch both.
    /// </summary>
    private const string VariantTable = "WELMEDEX_PRODUCT_VARIANT";
    /// <summary>
    /// Status value that marks a row as live; DeactivateVariant writes 0 instead, and every variant
    /// lookup filters on this value.
    /// </summary>
    private const int ActiveStatus = 30;
    /// <summary>
    /// Upper bound of the automatic SP code range; GenerateNextProductCode refuses to go past it
    /// rather than emit a sixth digit.
    /// </summary>
    private const int MaximumAutomaticProductNumber = 99999;
    /// <summary>
    /// Inclusive lower bound of the internal barcode range searched by GenerateInternalBarcode;
    /// both bounds are 12 digits, matching the length NeedsInternalBarcode accepts.
    /// </summary>
    private const long FirstInternalBarcodeNumber = 290_000_000_001L;
    private const long LastInternalBarcodeNumber = 299_999_999_999L;
    /// <summary>
    /// Anchored only at the start, so "SP00042-RED" matches with number 42; IgnoreCase lets
    /// "sp00042" count too.
    /// </summary>
    private static readonly Regex AutomaticProductCodeRegex = new(
        @"^SP(?<number>[0-9]{5})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private readonly DbConnectionFactory _factory;

    public ProductVariantDataService(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Every public method that queries the table calls this first (EnsureDefaultVariant through
    /// GetDefaultVariant). The check is handed to RetailSchemaUpdateGuard.RunOnce under this
    /// class's name.
    /// </summary>
    public void EnsureSchema() =>
        RetailSchemaUpdateGuard.RunOnce(_factory, nameof(ProductVariantDataService), EnsureVariantTable);

    /// <summary>
    /// Returns the existing active variant when there is one, even if none is flagged default, and
    /// creates a default row only when the product has no active variant at all.
    /// </summary>
    public ProductVariantRecord EnsureDefaultVariant(string productId)
    {
        productId = RequireText(productId, "Mã sản phẩm");
        var current = GetDefaultVariant(productId);
        if (current is not null) return current;
        return SaveDefaultVariant(productId, sku: null, barcode: null, priceOverride: null);
    }

    public string GenerateNextProductCode()
    {
        // Reads SKU and BARCODE of every row regardless of status, so codes on deactivated
        // variants still advance the sequence and are never reissued.
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT SKU, BARCODE FROM WELMEDEX_PRODUCT_VARIANT";
        var maxNumber = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Both columns count because SaveDefaultVariant can copy a barcode into the SKU.
            // Non-matching or NULL values yield 0 and never raise the maximum.
            maxNumber = Math.Max(maxNumber, ReadAutomaticProductNumber(reader, 0));
            maxNumber = Math.Max(maxNumber, ReadAutomaticProductNumber(reader, 1));
        }

        // Example: the highest code found is SP00041, so "SP00042" is returned; an empty table
        // gives "SP00001". At SP99999 it throws instead.
        return maxNumber >= MaximumAutomaticProductNumber
            ? throw new InvalidOperationException(
                "Hệ thống đã dùng hết dải mã sản phẩm tự động SP00001-SP99999. Vui lòng nhập mã sản phẩm thủ công.")
            : $"SP{maxNumber + 1:00000}";
    }

    /// <summary>
    /// Recovers a product-level code from a variant. Example: Sku "SP00012DO" with Attr1Value "Đỏ"
    /// gives the suffix "DO", which is stripped to return "SP00012". Returns an empty string when
    /// the variant has neither SKU nor barcode.
    /// </summary>
    public static string ResolveProductCode(ProductVariantRecord variant)
    {
        var variantCode = NormalizeOptional(variant.Sku)
            ?? NormalizeOptional(variant.Barcode);
        if (variantCode is null) return string.Empty;

        // Attribute values are folded the way NormalizeCodePart does (accents removed, only ASCII
        // letters and digits, upper case), so "Red" and "L" give "REDL".
        var variantSuffix = NormalizeCodePart(variant.Attr1Value) + NormalizeCodePart(variant.Attr2Value);
        // The length test keeps a code equal to the suffix itself from being reduced to an empty
        // string.
        if (variantSuffix.Length > 0
            && variantCode.Length > variantSuffix.Length
            && variantCode.EndsWith(variantSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return variantCode[..^variantSuffix.Length];
        }

        var automaticCodeMatch = AutomaticProductCodeRegex.Match(variantCode);
        // When no suffix applies, an automatic code prefix wins: "sp00012-x" returns "SP00012".
        // Any other code is returned unchanged.
        return automaticCodeMatch.Success ? automaticCodeMatch.Value.ToUpperInvariant() : variantCode;
    }

    public ProductVariantRecord SaveDefaultVariant(
        string productId,
        string? sku,
        string? barcode,
        decimal? priceOverride)
    {
        productId = RequireText(productId, "Mã sản phẩm");
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();

        // Reads through the open transaction so the default found here is the same row the later
        // update and flag clearing act on.
        var current = GetDefaultVariant(connection, transaction, productId);
        // Reuses the current row's ID; a new row gets an upper-case 36-character GUID, which fits
        // the VARCHAR(36) ID column.
        var variantId = current?.Id ?? Guid.NewGuid().ToString("D").ToUpperInvariant();
        // SKU falls back to the stored SKU and then to the given barcode. If only a barcode is
        // supplied for a new product, it becomes the SKU as well.
        sku = NormalizeOptional(sku) ?? current?.Sku ?? NormalizeOptional(barcode);
        barcode = NormalizeOptional(barcode) ?? current?.Barcode;
        // When the barcode is missing, equal to the SKU, or not exactly 12 ASCII digits, it is
        // replaced by a generated internal one. Example: sku null with barcode "ABC" makes SKU
        // "ABC" and a new barcode.
        if (NeedsInternalBarcode(barcode, sku))
            barcode = GenerateInternalBarcode(connection, transaction);
        // Both codes are checked against all other active variants, including this product's own,
        // before anything is written.
        EnsureUniqueVariantCode(connection, transaction, sku, variantId);
        EnsureUniqueVariantCode(connection, transaction, barcode, variantId);

        if (current is null)
        {
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // A default row created here has no attribute values.
            insert.CommandText = """
INSERT INTO WELMEDEX_PRODUCT_VARIANT
    (ID, PRODUCT_ID, ATTR1_NAME, ATTR1_VALUE, ATTR2_NAME, ATTR2_VALUE,
     SKU, BARCODE, PRICE_OVERRIDE, IS_DEFAULT, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @productId, NULL, NULL, NULL, NULL,
     @sku, @barcode, @priceOverride, 1, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
""";
            AddVariantParameters(insert, variantId, productId, sku, barcode, priceOverride);
            insert.ExecuteNonQuery();
        }
        else
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = """
UPDATE WELMEDEX_PRODUCT_VARIANT
SET PRODUCT_ID = @productId,
    SKU = @sku,
    BARCODE = @barcode,
    PRICE_OVERRIDE = @priceOverride,
    IS_DEFAULT = 1,
    STATUS = @status,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id
""";
            // A null price keeps the stored override, so this method cannot clear an existing
            // PRICE_OVERRIDE back to NULL.
            AddVariantParameters(update, variantId, productId, sku, barcode, priceOverride ?? current.PriceOverride);
            update.ExecuteNonQuery();
        }

        using var clearOthers = connection.CreateCommand();
        clearOthers.Transaction = transaction;
        // Runs after the insert or update so the chosen row stays the only active row of the
        // product flagged default.
        clearOthers.CommandText = """
UPDATE WELMEDEX_PRODUCT_VARIANT
SET IS_DEFAULT = 0,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE PRODUCT_ID = @productId
  AND ID <> @id
  AND STATUS = @status
  AND IS_DEFAULT = 1
""";
        clearOthers.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        clearOthers.Parameters.Add("@id", FbDbType.VarChar).Value = variantId;
        clearOthers.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        clearOthers.ExecuteNonQuery();
        transaction.Commit();
        // Re-reads after commit on a new connection through the public overload. If nothing comes
        // back, this throws rather than return null.
        return GetDefaultVariant(productId)
               ?? throw new InvalidOperationException("Không lưu được biến thể mặc định của sản phẩm.");
    }

    /// <summary>
    /// Returns null when the product has no active variant. Blank IDs throw before any database
    /// access.
    /// </summary>
    public ProductVariantRecord? GetDefaultVariant(string productId)
    {
        productId = RequireText(productId, "Mã sản phẩm");
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        return GetDefaultVariant(connection, null, productId);
    }

    public IReadOnlyList<ProductVariantRecord> GetVariants(string productId)
    {
        productId = RequireText(productId, "Mã sản phẩm");
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        // The default row comes first, followed by the other rows sorted by attribute values and
        // then newest first.
        command.CommandText = """
SELECT
    ID, PRODUCT_ID, ATTR1_NAME, ATTR1_VALUE, ATTR2_NAME, ATTR2_VALUE,
    SKU, BARCODE, PRICE_OVERRIDE, IS_DEFAULT, STATUS
FROM WELMEDEX_PRODUCT_VARIANT
WHERE PRODUCT_ID = @productId
  AND STATUS = @status
ORDER BY IS_DEFAULT DESC, ATTR1_VALUE, ATTR2_VALUE, UPDATED_AT DESC
""";
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        var rows = new List<ProductVariantRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) rows.Add(ReadVariant(reader));
        return rows;
    }

    /// <summary>
    /// Replaces the full active variant list of a product: listed rows are inserted or updated, and
    /// active rows missing from the list are deactivated. A null or empty list saves one blank
    /// default variant. Input duplicates are rejected before a connection is opened.
    /// </summary>
    public IReadOnlyList<ProductVariantRecord> SaveVariants(
        string productId,
        IReadOnlyList<ProductVariantInput> variants)
    {
        productId = RequireText(productId, "Mã sản phẩm");
        var rows = NormalizeVariantInputs(variants);
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // Captured before any write, so the rows being saved are not mistaken for leftovers
            // and can be compared against it afterwards.
            var existing = ReadVariantIds(connection, transaction, productId);
            var writtenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var writtenRows = new List<(string Id, ProductVariantInput Row)>();
            var defaultId = string.Empty;
            foreach (var row in rows)
            {
                // Rows without an ID are treated as new and get a fresh upper-case GUID.
                var id = string.IsNullOrWhiteSpace(row.Id)
                    ? Guid.NewGuid().ToString("D").ToUpperInvariant()
                    : row.Id.Trim();
                // Each generated barcode is written before the next row is processed. The next
                // GenerateInternalBarcode scan in this transaction therefore sees it and does not
                // hand out the same number twice.
                var materializedRow = NeedsInternalBarcode(row.Barcode, row.Sku)
                    ? row with { Barcode = GenerateInternalBarcode(connection, transaction) }
                    : row;
                // NormalizeVariantInputs sets IsDefault only on the first row and only when no row
                // has attribute values. With attributes, defaultId stays empty and no row is
                // flagged, so GetDefaultVariant falls back to the most recently updated active
                // row.
                if (materializedRow.IsDefault) defaultId = id;
                writtenRows.Add((id, materializedRow));
                // VariantExists ignores status, so an ID that belongs to a deactivated row is
                // updated and becomes active again instead of causing a duplicate insert.
                if (VariantExists(connection, transaction, id))
                    UpdateVariant(connection, transaction, id, productId, materializedRow);
                else
                    InsertVariant(connection, transaction, id, productId, materializedRow);
                writtenIds.Add(id);
            }

            foreach (var id in existing.Where(id => !writtenIds.Contains(id)))
                DeactivateVariant(connection, transaction, id);

            // Codes are checked once every row is written and removed rows are deactivated, so
            // swapped or reused codes within this save are accepted.
            foreach (var (id, writtenRow) in writtenRows)
            {
                EnsureUniqueVariantCode(connection, transaction, writtenRow.Sku, id);
                EnsureUniqueVariantCode(connection, transaction, writtenRow.Barcode, id);
            }

            // Skipped when no row is default; in that case the loop above has already written 0 to
            // every saved row.
            if (!string.IsNullOrWhiteSpace(defaultId))
            {
                using var clearDefaults = connection.CreateCommand();
                clearDefaults.Transaction = transaction;
                clearDefaults.CommandText = """
UPDATE WELMEDEX_PRODUCT_VARIANT
SET IS_DEFAULT = 0,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE PRODUCT_ID = @productId
  AND ID <> @id
  AND STATUS = @status
""";
                clearDefaults.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
                clearDefaults.Parameters.Add("@id", FbDbType.VarChar).Value = defaultId;
                clearDefaults.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
                clearDefaults.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            // Any failure, including a uniqueness error found after all writes, undoes the whole
            // save.
            transaction.Rollback();
            throw;
        }

        // Returns the committed state read back through GetVariants on a separate connection.
        return GetVariants(productId);
    }

    /// <summary>
    /// Maps each product ID, case-insensitively, to its active default variant, or to its newest
    /// active variant when none is flagged. Products with no active variant are left out of the
    /// result. Blank and repeated IDs are dropped first.
    /// </summary>
    public IReadOnlyDictionary<string, ProductVariantRecord> GetDefaultVariantsByProductIds(IEnumerable<string?> productIds)
    {
        var ids = productIds
            .Select(NormalizeOptional)
            .Where(id => id is not null)
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var result = new Dictionary<string, ProductVariantRecord>(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0) return result;

        EnsureSchema();
        using var connection = _factory.CreateConnection();
        // Queries in pages of 100 parameters. Example: 250 IDs run three queries with 100, 100 and
        // 50 placeholders.
        for (var offset = 0; offset < ids.Count; offset += 100)
        {
            var page = ids.Skip(offset).Take(100).ToList();
            using var command = connection.CreateCommand();
            var parameterNames = new List<string>(page.Count);
            for (var i = 0; i < page.Count; i++)
            {
                // Placeholder names restart at @p0 for each command. Only these generated names
                // are spliced into the SQL, while the ID values are bound as parameters.
                var parameterName = $"@p{i}";
                parameterNames.Add(parameterName);
                command.Parameters.Add(parameterName, FbDbType.VarChar).Value = page[i];
            }

            command.CommandText = $$"""
SELECT
    ID, PRODUCT_ID, ATTR1_NAME, ATTR1_VALUE, ATTR2_NAME, ATTR2_VALUE,
    SKU, BARCODE, PRICE_OVERRIDE, IS_DEFAULT, STATUS
FROM {{VariantTable}}
WHERE STATUS = @status
  AND PRODUCT_ID IN ({{string.Join(", ", parameterNames)}})
ORDER BY PRODUCT_ID, IS_DEFAULT DESC, UPDATED_AT DESC
""";
            command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = ReadVariant(reader);
                // Rows arrive grouped by product with the preferred one first, so keeping only the
                // first row seen per product picks the default.
                if (!string.IsNullOrWhiteSpace(row.ProductId)
                    && !result.ContainsKey(row.ProductId)) result[row.ProductId] = row;
            }
        }

        return result;
    }

    /// <summary>
    /// Matches SKU or barcode case-insensitively among active rows. When one variant's barcode and
    /// another's SKU both match, the barcode match wins, then the newest row. Returns null for
    /// blank input without touching the database.
    /// </summary>
    public ProductVariantRecord? FindActiveByCode(string? code)
    {
        var normalized = NormalizeOptional(code);
        if (normalized is null) return null;
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT FIRST 1
    ID, PRODUCT_ID, ATTR1_NAME, ATTR1_VALUE, ATTR2_NAME, ATTR2_VALUE,
    SKU, BARCODE, PRICE_OVERRIDE, IS_DEFAULT, STATUS
FROM WELMEDEX_PRODUCT_VARIANT
WHERE STATUS = @status
  AND (UPPER(SKU) = UPPER(@code) OR UPPER(BARCODE) = UPPER(@code))
ORDER BY
    CASE WHEN UPPER(BARCODE) = UPPER(@code) THEN 0 ELSE 1 END,
    UPDATED_AT DESC
""";
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        command.Parameters.Add("@code", FbDbType.VarChar).Value = normalized;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadVariant(reader) : null;
    }

    /// <summary>
    /// Uses the given transaction when there is one, so writes made earlier in that transaction are
    /// visible. The ordering returns a flagged default first and otherwise the most recently
    /// updated active row.
    /// </summary>
    private static ProductVariantRecord? GetDefaultVariant(
        FbConnection connection,
        FbTransaction? transaction,
        string productId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT FIRST 1
    ID, PRODUCT_ID, ATTR1_NAME, ATTR1_VALUE, ATTR2_NAME, ATTR2_VALUE,
    SKU, BARCODE, PRICE_OVERRIDE, IS_DEFAULT, STATUS
FROM WELMEDEX_PRODUCT_VARIANT
WHERE PRODUCT_ID = @productId
  AND STATUS = @status
ORDER BY IS_DEFAULT DESC, UPDATED_AT DESC
""";
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadVariant(reader) : null;
    }

    private static IReadOnlyList<ProductVariantInput> NormalizeVariantInputs(IReadOnlyList<ProductVariantInput> variants)
    {
        // A null or empty list becomes a single blank default row, so the product always keeps one
        // variant.
        IReadOnlyList<ProductVariantInput> source = variants is { Count: > 0 }
            ? variants
            : [new ProductVariantInput(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true)];
        var normalized = new List<ProductVariantInput>();
        var hasAttributes = source.Any(variant =>
            !string.IsNullOrWhiteSpace(variant.Attr1Value)
            || !string.IsNullOrWhiteSpace(variant.Attr2Value));

        foreach (var variant in source)
        {
            // The SKU falls back to the barcode. A row given only a barcode therefore ends up with
            // SKU equal to barcode, and NeedsInternalBarcode later replaces the barcode, keeping
            // the original value as the SKU.
            var sku = NormalizeOptional(variant.Sku) ?? NormalizeOptional(variant.Barcode) ?? string.Empty;
            var barcode = NormalizeOptional(variant.Barcode) ?? string.Empty;
            // Any incoming IsDefault value is ignored; only the first row can be default, and only
            // when no row has attribute values.
            var isDefault = !hasAttributes && normalized.Count == 0;
            var row = new ProductVariantInput(
                NormalizeOptional(variant.Id) ?? string.Empty,
                NormalizeOptional(variant.Attr1Name) ?? string.Empty,
                NormalizeOptional(variant.Attr1Value) ?? string.Empty,
                NormalizeOptional(variant.Attr2Name) ?? string.Empty,
                NormalizeOptional(variant.Attr2Value) ?? string.Empty,
                sku,
                barcode,
                isDefault);
            normalized.Add(row);
        }

        if (normalized.Count == 0)
        {
            normalized.Add(new ProductVariantInput(
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                true));
        }

        // Duplicates are checked case-insensitively, and blank values are skipped. A SKU repeating
        // another row's barcode is not caught here; EnsureUniqueVariantCode catches it after
        // writing.
        EnsureNoDuplicateCode(normalized.Select(row => row.Sku), "Mã biến thể");
        EnsureNoDuplicateCode(normalized.Select(row => row.Barcode), "Barcode");
        return normalized;
    }

    /// <summary>
    /// Example: "123456789012" with SKU "ABC" is kept, while a 13-digit or alphanumeric barcode, or
    /// one equal to the SKU ignoring case, is replaced.
    /// </summary>
    private static bool NeedsInternalBarcode(string? barcode, string? sku)
    {
        var normalized = NormalizeOptional(barcode);
        if (normalized is null || string.Equals(normalized, NormalizeOptional(sku), StringComparison.OrdinalIgnoreCase))
            return true;
        return normalized.Length != 12 || normalized.Any(character => !char.IsAsciiDigit(character));
    }

    private static string GenerateInternalBarcode(
        FbConnection connection,
        FbTransaction? transaction)
    {
        // Starts one past the highest parsed barcode in the range, or at the first number when
        // none exists. Example: existing 290000000005 and 290000000009 give 290000000010.
        var next = FirstInternalBarcodeNumber;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT BARCODE FROM WELMEDEX_PRODUCT_VARIANT WHERE BARCODE STARTING WITH '29'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(0)) continue;
                // NumberStyles.None accepts digits only, so values with signs, separators or
                // letters are skipped.
                if (!long.TryParse(reader.GetString(0).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)) continue;
                if (parsed < FirstInternalBarcodeNumber || parsed > LastInternalBarcodeNumber) continue;
                next = Math.Max(next, parsed + 1L);
            }
        }

        // Probes upward because the candidate may already be used as a SKU or sit outside the
        // scanned prefix match. Each probe is a separate query.
        for (var number = next; number <= LastInternalBarcodeNumber; number++)
        {
            var barcode = number.ToString("000000000000", CultureInfo.InvariantCulture);
            // Formats with leading zeros to exactly 12 digits, the only length
            // NeedsInternalBarcode accepts as a real barcode.
            if (!VariantCodeExists(connection, transaction, barcode)) return barcode;
        }

        throw new InvalidOperationException("Hệ thống đã dùng hết dải barcode nội bộ. Vui lòng liên hệ bộ phận hỗ trợ.");
    }

    /// <summary>
    /// Unlike EnsureUniqueVariantCode, this ignores status, so generated barcodes never reuse a
    /// code held by a deactivated row.
    /// </summary>
    private static bool VariantCodeExists(
        FbConnection connection,
        FbTransaction? transaction,
        string value)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT FIRST 1 1
FROM WELMEDEX_PRODUCT_VARIANT
WHERE UPPER(SKU) = UPPER(@value)
   OR UPPER(BARCODE) = UPPER(@value)
""";
        command.Parameters.Add("@value", FbDbType.VarChar).Value = value;
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// The label is placed at the start of the exception message to say which column was
    /// duplicated.
    /// </summary>
    private static void EnsureNoDuplicateCode(IEnumerable<string> values, string label)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values.Select(NormalizeOptional).Where(value => value is not null).Select(value => value!))
        {
            if (!seen.Add(value)) throw new InvalidOperationException(label + " bị trùng trong danh sách biến thể.");
        }
    }

    /// <summary>
    /// Reads only active rows. Deactivated variants of the product are not re-deactivated and are
    /// left untouched by SaveVariants unless an input row names their ID.
    /// </summary>
    private static List<string> ReadVariantIds(FbConnection connection, FbTransaction transaction, string productId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT ID
FROM WELMEDEX_PRODUCT_VARIANT
WHERE PRODUCT_ID = @productId
  AND STATUS = @status
""";
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        var ids = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
            if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);
        }

        return ids;
    }

    private static bool VariantExists(FbConnection connection, FbTransaction transaction, string id)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Ignores status and product, so an ID owned by any row counts as existing.
        command.CommandText = "SELECT FIRST 1 1 FROM WELMEDEX_PRODUCT_VARIANT WHERE ID = @id";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = id;
        return command.ExecuteScalar() is not null;
    }

    private static void InsertVariant(
        FbConnection connection,
        FbTransaction transaction,
        string id,
        string productId,
        ProductVariantInput variant)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // New rows always start with PRICE_OVERRIDE NULL; SaveVariants never sets a price.
        command.CommandText = """
INSERT INTO WELMEDEX_PRODUCT_VARIANT
    (ID, PRODUCT_ID, ATTR1_NAME, ATTR1_VALUE, ATTR2_NAME, ATTR2_VALUE,
     SKU, BARCODE, PRICE_OVERRIDE, IS_DEFAULT, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @productId, @attr1Name, @attr1Value, @attr2Name, @attr2Value,
     @sku, @barcode, NULL, @isDefault, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
""";
        AddVariantInputParameters(command, id, productId, variant);
        command.ExecuteNonQuery();
    }

    private static void UpdateVariant(
        FbConnection connection,
        FbTransaction transaction,
        string id,
        string productId,
        ProductVariantInput variant)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Leaves PRICE_OVERRIDE and CREATED_AT untouched, so an override set through
        // SaveDefaultVariant survives a SaveVariants call.
        command.CommandText = """
UPDATE WELMEDEX_PRODUCT_VARIANT
SET PRODUCT_ID = @productId,
    ATTR1_NAME = @attr1Name,
    ATTR1_VALUE = @attr1Value,
    ATTR2_NAME = @attr2Name,
    ATTR2_VALUE = @attr2Value,
    SKU = @sku,
    BARCODE = @barcode,
    IS_DEFAULT = @isDefault,
    STATUS = @status,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id
""";
        AddVariantInputParameters(command, id, productId, variant);
        command.ExecuteNonQuery();
    }

    private static void DeactivateVariant(FbConnection connection, FbTransaction transaction, string id)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The row is kept with STATUS 0 and no default flag. GenerateNextProductCode,
        // GenerateInternalBarcode and VariantExists still see it.
        command.CommandText = """
UPDATE WELMEDEX_PRODUCT_VARIANT
SET STATUS = 0,
    IS_DEFAULT = 0,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id
""";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = id;
        command.ExecuteNonQuery();
    }

    private static void AddVariantInputParameters(
        FbCommand command,
        string id,
        string productId,
        ProductVariantInput variant)
    {
        // Blank strings become NULL through ToDb, and status is always active, which is what
        // reactivates an ID passed in again.
        command.Parameters.Add("@id", FbDbType.VarChar).Value = id;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@attr1Name", FbDbType.VarChar).Value = ToDb(variant.Attr1Name);
        command.Parameters.Add("@attr1Value", FbDbType.VarChar).Value = ToDb(variant.Attr1Value);
        command.Parameters.Add("@attr2Name", FbDbType.VarChar).Value = ToDb(variant.Attr2Name);
        command.Parameters.Add("@attr2Value", FbDbType.VarChar).Value = ToDb(variant.Attr2Value);
        command.Parameters.Add("@sku", FbDbType.VarChar).Value = ToDb(variant.Sku);
        command.Parameters.Add("@barcode", FbDbType.VarChar).Value = ToDb(variant.Barcode);
        command.Parameters.Add("@isDefault", FbDbType.Integer).Value = variant.IsDefault ? 1 : 0;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
    }

    private static void AddVariantParameters(
        FbCommand command,
        string variantId,
        string productId,
        string? sku,
        string? barcode,
        decimal? priceOverride)
    {
        // Binds the same parameter names as the SQL in SaveDefaultVariant. The insert and update
        // there depend on @id, @productId, @sku, @barcode, @priceOverride and @status being
        // present.
        command.Parameters.Add("@id", FbDbType.VarChar).Value = variantId;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@sku", FbDbType.VarChar).Value = ToDb(sku);
        command.Parameters.Add("@barcode", FbDbType.VarChar).Value = ToDb(barcode);
        command.Parameters.Add("@priceOverride", FbDbType.Numeric).Value = priceOverride.HasValue
            ? priceOverride.Value
            : DBNull.Value;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
    }

    private static void EnsureUniqueVariantCode(
        FbConnection connection,
        FbTransaction? transaction,
        string? value,
        string currentVariantId)
    {
        // Blank codes are skipped because they are stored as NULL and never collide.
        if (string.IsNullOrWhiteSpace(value)) return;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Searches both columns, so a SKU may not equal another active variant's barcode either.
        // Only rows other than the current ID are checked, and only active ones.
        command.CommandText = """
SELECT FIRST 1 ID
FROM WELMEDEX_PRODUCT_VARIANT
WHERE STATUS = @status
  AND ID <> @id
  AND (UPPER(SKU) = UPPER(@value) OR UPPER(BARCODE) = UPPER(@value))
""";
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = currentVariantId;
        command.Parameters.Add("@value", FbDbType.VarChar).Value = value;
        if (command.ExecuteScalar() is not null)
            throw new InvalidOperationException("Mã biến thể đã tồn tại trên sản phẩm khác.");
    }

    /// <summary>
    /// Ordinals 0–10 must follow the column order used in every SELECT that feeds this reader.
    /// Strings are trimmed and NULLs become empty strings.
    /// </summary>
    private static ProductVariantRecord ReadVariant(FbDataReader reader)
    {
        var id = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
        var productId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
        var attr1Name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();
        var attr1Value = reader.IsDBNull(3) ? string.Empty : reader.GetString(3).Trim();
        var attr2Name = reader.IsDBNull(4) ? string.Empty : reader.GetString(4).Trim();
        var attr2Value = reader.IsDBNull(5) ? string.Empty : reader.GetString(5).Trim();
        var sku = reader.IsDBNull(6) ? string.Empty : reader.GetString(6).Trim();
        var barcode = reader.IsDBNull(7) ? string.Empty : reader.GetString(7).Trim();
        decimal? priceOverride = reader.IsDBNull(8) ? null : reader.GetDecimal(8);
        return new ProductVariantRecord(
            id,
            productId,
            attr1Name,
            attr1Value,
            attr2Name,
            attr2Value,
            sku,
            barcode,
            priceOverride,
            !reader.IsDBNull(9) && Convert.ToInt32(reader.GetValue(9), CultureInfo.InvariantCulture) == 1,
            reader.IsDBNull(10) ? 0 : Convert.ToInt32(reader.GetValue(10), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns 0 for NULL or non-matching codes. Example: "SP00042-RED" returns 42.
    /// </summary>
    private static int ReadAutomaticProductNumber(FbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return 0;
        var code = reader.GetString(ordinal).Trim();
        var match = AutomaticProductCodeRegex.Match(code);
        return match.Success
               && int.TryParse(match.Groups["number"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;
    }

    /// <summary>
    /// Decomposes to FormD, drops combining marks, maps đ/Đ to D (they do not decompose), then
    /// keeps only ASCII letters and digits in upper case. Example: "Đỏ nhạt" becomes "DONHAT".
    /// </summary>
    private static string NormalizeCodePart(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var normalized = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(character is 'đ' or 'Đ' ? 'D' : character);
        }

        return Regex.Replace(builder.ToString(), "[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
    }

    /// <summary>
    /// Uses RetailSchemaUpdateGuard.RequireTable for the table and, through EnsureColumn,
    /// RequireColumn for each column that the queries in this class read or write.
    /// </summary>
    private static void EnsureVariantTable(FbConnection connection)
    {
        RetailSchemaUpdateGuard.RequireTable(connection, VariantTable);
        EnsureColumn(connection, VariantTable, "ID", "VARCHAR(36)");
        EnsureColumn(connection, VariantTable, "PRODUCT_ID", "VARCHAR(144)");
        EnsureColumn(connection, VariantTable, "ATTR1_NAME", "VARCHAR(50)");
        EnsureColumn(connection, VariantTable, "ATTR1_VALUE", "VARCHAR(50)");
        EnsureColumn(connection, VariantTable, "ATTR2_NAME", "VARCHAR(50)");
        EnsureColumn(connection, VariantTable, "ATTR2_VALUE", "VARCHAR(50)");
        EnsureColumn(connection, VariantTable, "SKU", "VARCHAR(100)");
        EnsureColumn(connection, VariantTable, "BARCODE", "VARCHAR(100)");
        EnsureColumn(connection, VariantTable, "PRICE_OVERRIDE", "NUMERIC(18,2)");
        EnsureColumn(connection, VariantTable, "IS_DEFAULT", "INTEGER DEFAULT 0");
        EnsureColumn(connection, VariantTable, "STATUS", "INTEGER DEFAULT 30");
        EnsureColumn(connection, VariantTable, "CREATED_AT", "TIMESTAMP DEFAULT CURRENT_TIMESTAMP");
        EnsureColumn(connection, VariantTable, "UPDATED_AT", "TIMESTAMP DEFAULT CURRENT_TIMESTAMP");
        EnsureIndex(connection, "IX_WELMEDEX_PVAR_PRODUCT", VariantTable, "PRODUCT_ID");
        EnsureIndex(connection, "IX_WELMEDEX_PVAR_BARCODE", VariantTable, "BARCODE");
        EnsureIndex(connection, "IX_WELMEDEX_PVAR_SKU", VariantTable, "SKU");
    }

    private static void EnsureColumn(FbConnection connection, string tableName, string columnName, string definition)
    {
        RetailSchemaUpdateGuard.RequireColumn(connection, tableName, columnName);
    }

    private static void EnsureIndex(FbConnection connection, string indexName, string tableName, string columns)
    {
    }

    /// <summary>
    /// Firebird stores unquoted identifiers in upper case padded with spaces, hence the
    /// ToUpperInvariant on the name and TRIM on the catalog column. The system-flag filter excludes
    /// system tables.
    /// </summary>
    private static bool HasTable(FbConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT FIRST 1 1
FROM RDB$RELATIONS
WHERE TRIM(RDB$RELATION_NAME) = @name
  AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
""";
        command.Parameters.Add("@name", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Looks the pair up in the RDB$RELATION_FIELDS catalog with the same upper-case and TRIM
    /// handling as HasTable.
    /// </summary>
    private static bool HasColumn(FbConnection connection, string tableName, string columnName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT FIRST 1 1
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @table
  AND TRIM(RDB$FIELD_NAME) = @column
""";
        command.Parameters.Add("@table", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
        command.Parameters.Add("@column", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Index names are global in Firebird, so only the name is matched, not the table.
    /// </summary>
    private static bool HasIndex(FbConnection connection, string indexName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT FIRST 1 1
FROM RDB$INDICES
WHERE TRIM(RDB$INDEX_NAME) = @name
""";
        command.Parameters.Add("@name", FbDbType.VarChar).Value = indexName.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Whitespace-only text is stored as NULL, which is why the uniqueness and lookup queries never
    /// match blank codes.
    /// </summary>
    private static object ToDb(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Throws an InvalidOperationException whose message starts with fieldName; otherwise returns
    /// the trimmed value.
    /// </summary>
    private static string RequireText(string? value, string fieldName) =>
        NormalizeOptional(value) ?? throw new InvalidOperationException(fieldName + " không được để trống.");
}
