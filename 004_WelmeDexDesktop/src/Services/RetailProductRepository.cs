/*
 * Wraps another product repository and passes most calls straight through to it. It writes
 * products and categories itself, using SQL built from whichever column names the connected
 * Firebird database actually has. Products and categories read through the inner repository pass
 * through NormalizeProduct or NormalizeCategory, which overwrite stock, visibility, type and
 * extra-price fields with fixed values. Each save opens its own connection and probes the system
 * tables for column names and types. It then resolves keys and runs one INSERT or UPDATE in a
 * transaction that commits only when exactly one row changed.
 */
using System.Globalization;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Retail V1 dùng cấu trúc DMATHANG/DNHOMMATHANG thật.
/// Phương thức không thuộc phạm vi màn sản phẩm được ủy quyền nguyên trạng.
/// </summary>
public sealed class RetailProductRepository : IProductRepository
{
    /// <summary>
    /// Serves every read and every unit, delete and order operation; this class handles only
    /// product and category saves.
    /// </summary>
    private readonly IProductRepository _inner;
    /// <summary>
    /// Supplies a fresh connection for each SaveProduct or SaveCategory call; no connection is kept
    /// between calls.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public RetailProductRepository(
        IProductRepository inner,
        DbConnectionFactory factory)
    {
        _inner = inner;
        _factory = factory;
    }

    /// <summary>
    /// Each category from the inner repository is changed in place by NormalizeCategory before the
    /// list is built.
    /// </summary>
    public IReadOnlyList<ProductCategory> GetCategories(bool orderVisibleOnly = false) =>
        _inner.GetCategories(false).Select(NormalizeCategory).ToList();

    public IReadOnlyList<ProductUnit> GetUnits() =>
        _inner.GetUnits();

    /// <summary>
    /// Each product is changed in place by NormalizeProduct, so callers always see zeroed extra
    /// prices and type 2.
    /// </summary>
    public IReadOnlyList<Product> GetByCategory(
        int categoryId,
        bool orderVisibleOnly = false) =>
        _inner.GetByCategory(categoryId, false).Select(NormalizeProduct).ToList();

    /// <summary>
    /// Both add and update go through SaveProduct; the flag selects INSERT or UPDATE.
    /// </summary>
    public void AddProduct(Product product) => SaveProduct(product, false);

    public void UpdateProduct(Product product) => SaveProduct(product, true);

    public bool ProductHasOpenOrders(string productExternalId) =>
        _inner.ProductHasOpenOrders(productExternalId);

    /// <summary>
    /// Finds the key of a product by trimmed, case-insensitive name, optionally narrowed to a
    /// category. When categoryId is 0 or less, any category matches. Otherwise a product matches on
    /// either the numeric id or the external category id. Matches are sorted by Id descending, so
    /// with two "Tea" rows of Id 5 and 9, the key of Id 9 is returned. Blank keys are skipped, and
    /// an empty string is returned when nothing qualifies.
    /// </summary>
    public string FindProductExternalId(
        string productName,
        string categoryExternalId,
        int categoryId)
    {
        // A null or blank name returns empty at once, without querying.
        var name = (productName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        // SaveProduct không trả về ExternalId mới tạo. Controller cần ID duy nhất
        // theo tên + danh mục để chọn sản phẩm vừa lưu ngay sau khi save.
        return GetByCategory(0)
            .Where(product => string.Equals(
                product.Name.Trim(),
                name,
                StringComparison.OrdinalIgnoreCase)
                && (categoryId <= 0
                    || product.CategoryId == categoryId
                    || string.Equals(
                        product.CategoryExternalId,
                        categoryExternalId,
                        StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(product => product.Id)
            .Select(product => product.ExternalId)
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id))
            ?? string.Empty;
    }

    public void DeleteProduct(string productExternalId) =>
        _inner.DeleteProduct(productExternalId);

    public void AddCategory(ProductCategory category)
    {
        // The caller's object is normalized in place before saving, although SaveCategory writes
        // only key, name, sort order, creator and status.
        NormalizeCategory(category);
        SaveCategory(category, false);
    }

    public void UpdateCategory(ProductCategory category)
    {
        NormalizeCategory(category);
        SaveCategory(category, true);
    }

    public void AddUnit(ProductUnit unit) => _inner.AddUnit(unit);

    public void UpdateUnit(ProductUnit unit) => _inner.UpdateUnit(unit);

    public bool UnitHasProducts(string unitExternalId) =>
        _inner.UnitHasProducts(unitExternalId);

    public void DeleteUnit(string unitExternalId) =>
        _inner.DeleteUnit(unitExternalId);

    public bool CategoryHasProducts(string categoryExternalId) =>
        _inner.CategoryHasProducts(categoryExternalId);

    public void DeleteCategory(string categoryExternalId) =>
        _inner.DeleteCategory(categoryExternalId);

    public void SaveCategoryOrder(IReadOnlyList<string> categoryExternalIdsInOrder) =>
        _inner.SaveCategoryOrder(categoryExternalIdsInOrder);

    /// <summary>
    /// Mutates and returns the same instance so it can be used directly inside Select.
    /// </summary>
    private static ProductCategory NormalizeCategory(ProductCategory category)
    {
        // Mọi danh mục xuất hiện trong màn chọn món và tồn kho luôn bỏ qua.
        category.InventoryEnabled = false;
        category.OrderVisible = true;
        category.DefaultStockMode = 0;
        return category;
    }

    /// <summary>
    /// The type value 2 here matches the value SaveProduct writes to the product type column.
    /// </summary>
    private static Product NormalizeProduct(Product product)
    {
        product.Price2 = 0m;
        product.Price3 = 0m;
        product.Price4 = 0m;
        product.ProductType = 2;
        product.CategoryInventoryEnabled = false;
        product.CategoryOrderVisible = true;
        product.CategoryDefaultStockMode = 0;
        return product;
    }

    /// <summary>
    /// Validates the name, resolves the table layout and key types, and builds the column lists. It
    /// then runs a single INSERT or UPDATE on DMATHANG. An update changes only name, category, unit
    /// and type. An insert also writes zero prices, the creator and a status.
    /// </summary>
    private void SaveProduct(Product product, bool isUpdate)
    {
        if (string.IsNullOrWhiteSpace(product.Name))
            throw new ArgumentException(
                "Vui lòng nhập tên sản phẩm.",
                nameof(product));

        // All schema probes and id generation below run on this connection before the transaction
        // is opened.
        using var connection = _factory.CreateConnection();
        var schema = ResolveProductSchema(connection);
        var idIsText = IsTextColumn(connection, "DMATHANG", schema.IdColumn);
        var categoryIdIsText = IsTextColumn(
            connection,
            "DMATHANG",
            schema.CategoryIdColumn);
        // When the table has no unit column, unit handling is skipped everywhere below.
        var unitIdIsText = schema.UnitIdColumn is not null
                           && IsTextColumn(connection, "DMATHANG", schema.UnitIdColumn);
        var userCreatedIdIsText = schema.UserCreatedIdColumn is not null
            && IsTextColumn(connection, "DMATHANG", schema.UserCreatedIdColumn);

        // An update needs an existing key. An insert tries the listed generators in order, then
        // falls back to MAX+1 or a GUID for text keys.
        var rawId = isUpdate
            ? ResolveExistingKey(product.ExternalId, product.Id)
            : ResolveNewId(connection, "DMATHANG", schema.IdColumn, idIsText,
                "GEN_MAMATHANG", "GEN_DMATHANG", "GEN_DMATHANG_ID", "GEN_MATHANG");
        var rawCategoryId = ResolveForeignKey(
            product.CategoryExternalId,
            product.CategoryId,
            "Vui lòng chọn danh mục sản phẩm.");
        // When a unit column exists, a missing unit throws here, so rawUnitId is never null
        // whenever that column is present.
        var rawUnitId = schema.UnitIdColumn is null ? null : ResolveForeignKey(
            product.UnitExternalId,
            product.UnitId,
            "Vui lòng chọn đơn vị tính.");

        // DB RETAIL thường không có hoặc không khai báo trigger/default chắc chắn.
        // Gửi rõ 0 cho các cột NOT NULL lịch sử.
        var columns = new List<string>();
        var values = new List<string>();
        var assignments = new List<string>();
        // Keeps three parallel lists: columns and values form the INSERT, assignments form the
        // UPDATE SET clause.
        void AddField(string column, string parameter)
        {
            columns.Add(column);
            values.Add(parameter);
            assignments.Add($"{column} = {parameter}");
        }

        AddField(schema.NameColumn, "@name");
        AddField(schema.CategoryIdColumn, "@categoryId");
        if (schema.UnitIdColumn is not null) AddField(schema.UnitIdColumn, "@unitId");
        if (schema.ProductTypeColumn is not null)
            AddField(schema.ProductTypeColumn, "@productType");

        // Insert-only fields. The id goes to position 0 of the INSERT lists but not into
        // assignments, because the UPDATE matches it in its WHERE clause instead. Prices are set
        // to zero only on creation, so an update leaves stored prices alone.
        if (!isUpdate)
        {
            columns.Insert(0, schema.IdColumn);
            values.Insert(0, "@id");
            AddField(schema.PriceColumn, "@price");
            if (schema.Price2Column is not null)
                AddField(schema.Price2Column, "@price2");
            if (schema.Price3Column is not null)
                AddField(schema.Price3Column, "@price3");
            if (schema.Price4Column is not null)
                AddField(schema.Price4Column, "@price4");
            if (schema.ImportPriceColumn is not null)
                AddField(schema.ImportPriceColumn, "@importPrice");
            if (schema.UserCreatedIdColumn is not null)
                AddField(schema.UserCreatedIdColumn, "@userCreatedId");
            // The status is written as a literal in the SQL text with no parameter, and only on
            // insert.
            if (schema.StatusColumn is not null)
            {
                columns.Add(schema.StatusColumn);
                values.Add("30");
            }
        }

        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Column names in the SQL come only from the fixed candidate lists in
        // ResolveProductSchema, never from product data.
        command.CommandText = isUpdate
            ? $"UPDATE DMATHANG SET {string.Join(", ", assignments)} WHERE {schema.IdColumn} = @id"
            : $"INSERT INTO DMATHANG ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        // @id is bound in both branches: as the new key for INSERT and as the WHERE match for
        // UPDATE.
        AddKeyParameter(command, "@id", rawId, idIsText);
        command.Parameters.Add("@name", FbDbType.VarChar).Value = product.Name.Trim();
        AddKeyParameter(command, "@categoryId", rawCategoryId, categoryIdIsText);
        // The unit parameter is added under the same condition as the unit column, keeping the SQL
        // and its parameters aligned.
        if (schema.UnitIdColumn is not null && rawUnitId is not null)
            AddKeyParameter(command, "@unitId", rawUnitId, unitIdIsText);
        if (schema.ProductTypeColumn is not null)
            command.Parameters.Add("@productType", FbDbType.Integer).Value = 2;

        if (!isUpdate)
        {
            command.Parameters.Add("@price", FbDbType.Decimal).Value = 0m;
            if (schema.Price2Column is not null)
                command.Parameters.Add("@price2", FbDbType.Decimal).Value = 0m;
            if (schema.Price3Column is not null)
                command.Parameters.Add("@price3", FbDbType.Decimal).Value = 0m;
            if (schema.Price4Column is not null)
                command.Parameters.Add("@price4", FbDbType.Decimal).Value = 0m;
            if (schema.ImportPriceColumn is not null)
                command.Parameters.Add("@importPrice", FbDbType.Decimal).Value = 0m;
            if (schema.UserCreatedIdColumn is not null)
                AddKeyParameter(
                    command,
                    "@userCreatedId",
                    ResolveUserKey(product.CreatedByExternalId, userCreatedIdIsText),
                    userCreatedIdIsText);
        }

        // Any count other than one throws before Commit, and disposing the uncommitted transaction
        // rolls the statement back.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                isUpdate ? "Không tìm thấy sản phẩm cần cập nhật." : "Không thể tạo sản phẩm.");

        transaction.Commit();
    }

    /// <summary>
    /// Follows the same pattern as SaveProduct for DNHOMMATHANG. An insert writes key, name and
    /// optional sort order, creator and status. An update renames only.
    /// </summary>
    private void SaveCategory(ProductCategory category, bool isUpdate)
    {
        if (string.IsNullOrWhiteSpace(category.Name))
            throw new ArgumentException(
                "Vui lòng nhập tên danh mục sản phẩm.",
                nameof(category));

        using var connection = _factory.CreateConnection();
        // Finds which column DMATHANG uses to point at a category, so the category key can be
        // chosen to match it.
        var productCategoryColumn = FirstExistingColumn(
            connection,
            "DMATHANG",
            "DNHOMMATHANGID",
            "MANHOMMATHANG",
            "MANHOM",
            "NHOMID",
            "DANHMUCID",
            "CATEGORYID");
        var schema = ResolveCategorySchema(connection, productCategoryColumn);
        var idIsText = IsTextColumn(connection, "DNHOMMATHANG", schema.IdColumn);
        var userCreatedIdIsText = schema.UserCreatedIdColumn is not null
            && IsTextColumn(connection, "DNHOMMATHANG", schema.UserCreatedIdColumn);
        var sortOrderIsText = schema.SortOrderColumn is not null
            && IsTextColumn(connection, "DNHOMMATHANG", schema.SortOrderColumn);

        var rawId = isUpdate
            ? ResolveExistingKey(category.ExternalId, category.Id)
            : ResolveNewId(connection, "DNHOMMATHANG", schema.IdColumn, idIsText,
                "GEN_MANHOMMATHANG", "GEN_DNHOMMATHANG", "GEN_DNHOMMATHANG_ID",
                "GEN_MANHOM", "GEN_NHOMMATHANG");
        // A sort order is computed only for inserts, as the next value after the existing ones.
        var rawSortOrder = !isUpdate && schema.SortOrderColumn is not null
            ? ResolveNextSortOrder(connection, schema.SortOrderColumn, sortOrderIsText)
            : null;

        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        if (isUpdate)
        {
            // An update changes the name only; sort order, creator and status stay as stored.
            command.CommandText = $"UPDATE DNHOMMATHANG SET {schema.NameColumn} = @name WHERE {schema.IdColumn} = @id";
        }
        else
        {
            var columns = new List<string> { schema.IdColumn, schema.NameColumn };
            var values = new List<string> { "@id", "@name" };
            if (schema.SortOrderColumn is not null)
            {
                columns.Add(schema.SortOrderColumn);
                values.Add("@sortOrder");
            }
            if (schema.UserCreatedIdColumn is not null)
            {
                columns.Add(schema.UserCreatedIdColumn);
                values.Add("@userCreatedId");
            }
            if (schema.StatusColumn is not null)
            {
                columns.Add(schema.StatusColumn);
                values.Add("30");
            }
            command.CommandText =
                $"INSERT INTO DNHOMMATHANG ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        }

        AddKeyParameter(command, "@id", rawId, idIsText);
        command.Parameters.Add("@name", FbDbType.VarChar).Value = category.Name.Trim();
        // The sort order parameter uses the same text or numeric binding as its column.
        if (!isUpdate && schema.SortOrderColumn is not null && rawSortOrder is not null)
            AddKeyParameter(command, "@sortOrder", rawSortOrder, sortOrderIsText);
        if (!isUpdate && schema.UserCreatedIdColumn is not null)
            AddKeyParameter(
                command,
                "@userCreatedId",
                ResolveUserKey(category.CreatedByExternalId, userCreatedIdIsText),
                userCreatedIdIsText);

        // A missing row on update or a failed insert throws, and the uncommitted transaction is
        // rolled back on dispose.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                isUpdate
                    ? "Không tìm thấy danh mục cần cập nhật."
                    : "Không thể tạo danh mục sản phẩm.");

        transaction.Commit();
    }

    /// <summary>
    /// Picks the first existing name from each candidate list. Id, name, price and category are
    /// required and throw when absent. Every other column becomes null when none of its candidates
    /// exist.
    /// </summary>
    private static ProductSchema ResolveProductSchema(FbConnection connection)
    {
        var idColumn = FirstExistingColumn(connection, "DMATHANG",
            "MAMATHANG", "AUTOID", "MAMON", "ID")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu mã sản phẩm.");
        var nameColumn = FirstExistingColumn(connection, "DMATHANG",
            "TENMATHANG", "TENMON", "NAME")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu tên sản phẩm.");
        var priceColumn = FirstExistingColumn(connection, "DMATHANG",
            "DONGIA", "GIA", "PRICE")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu giá bán sản phẩm.");
        var categoryIdColumn = FirstExistingColumn(connection, "DMATHANG",
            "DNHOMMATHANGID", "MANHOMMATHANG", "MANHOM", "NHOMID", "DANHMUCID", "CATEGORYID")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu danh mục sản phẩm.");
        return new(
            idColumn,
            nameColumn,
            priceColumn,
            categoryIdColumn,
            FirstExistingColumn(connection, "DMATHANG",
                "DDONVITINHID", "DONVITINHID", "MADONVITINH"),
            FirstExistingColumn(connection, "DMATHANG", "DONGIA2", "GIA2", "PRICE2"),
            FirstExistingColumn(connection, "DMATHANG", "DONGIA3", "GIA3", "PRICE3"),
            FirstExistingColumn(connection, "DMATHANG", "DONGIA4", "GIA4", "PRICE4"),
            FirstExistingColumn(connection, "DMATHANG", "GIANHAP", "GIAVON", "IMPORTPRICE"),
            FirstExistingColumn(connection, "DMATHANG", "LOAISANPHAM", "PRODUCTTYPE", "LOAI"),
            FirstExistingColumn(connection, "DMATHANG", "USERCREATEDID", "CREATEDBY", "CREATEDUSERID"),
            FirstExistingColumn(connection, "DMATHANG", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// Chooses the category key column to match the product table's foreign key. For example, if
    /// DMATHANG uses MANHOM, then MANHOM is tried first on DNHOMMATHANG, then MANHOMMATHANG, ID and
    /// AUTOID. A null or unknown foreign key name starts with ID.
    /// </summary>
    private static CategorySchema ResolveCategorySchema(
        FbConnection connection,
        string? productCategoryColumn)
    {
        var idPreferences = productCategoryColumn?.Trim().ToUpperInvariant() switch
        {
            "DNHOMMATHANGID" => new[] { "ID", "AUTOID", "MANHOMMATHANG", "MANHOM" },
            "MANHOMMATHANG" => new[] { "MANHOMMATHANG", "MANHOM", "ID", "AUTOID" },
            "MANHOM" => new[] { "MANHOM", "MANHOMMATHANG", "ID", "AUTOID" },
            _ => new[] { "ID", "MANHOMMATHANG", "MANHOM", "AUTOID" },
        };
        return new(
            FirstExistingColumn(connection, "DNHOMMATHANG", idPreferences)
                ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu mã danh mục."),
            FirstExistingColumn(connection, "DNHOMMATHANG",
                "TENNHOMMATHANG", "TENNHOM", "TEN", "NAME")
                ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu tên danh mục."),
            FirstExistingColumn(connection, "DNHOMMATHANG", "SORTORDER", "THUTU", "STT", "ORDERNO"),
            FirstExistingColumn(connection, "DNHOMMATHANG", "USERCREATEDID", "CREATEDBY", "CREATEDUSERID"),
            FirstExistingColumn(connection, "DNHOMMATHANG", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// Runs one system-table query per candidate and stops at the first hit. It returns null when
    /// no candidate exists.
    /// </summary>
    private static string? FirstExistingColumn(
        FbConnection connection,
        string table,
        params string[] candidates)
    {
        // Case-insensitive Distinct avoids querying the same column twice when callers pass
        // duplicates.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var command = connection.CreateCommand();
            // The system table stores names as padded fixed-width text, so both sides are trimmed
            // and compared in upper case.
            command.CommandText = """
                SELECT FIRST 1 1
                FROM RDB$RELATION_FIELDS
                WHERE TRIM(RDB$RELATION_NAME) = @tableName
                  AND TRIM(RDB$FIELD_NAME) = @columnName
                """;
            command.Parameters.Add("@tableName", FbDbType.VarChar).Value = table.ToUpperInvariant();
            command.Parameters.Add("@columnName", FbDbType.VarChar).Value = candidate.ToUpperInvariant();
            // Returns the upper-case form, which is then used directly in generated SQL.
            if (command.ExecuteScalar() is not null) return candidate.ToUpperInvariant();
        }
        return null;
    }

    /// <summary>
    /// Reads the declared field type of a column and reports whether it is one of the three type
    /// codes this method counts as text.
    /// </summary>
    private static bool IsTextColumn(FbConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT f.RDB$FIELD_TYPE
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE TRIM(rf.RDB$RELATION_NAME) = @tableName
              AND TRIM(rf.RDB$FIELD_NAME) = @columnName
            """;
        command.Parameters.Add("@tableName", FbDbType.VarChar).Value = table.ToUpperInvariant();
        command.Parameters.Add("@columnName", FbDbType.VarChar).Value = column.ToUpperInvariant();
        var result = command.ExecuteScalar();
        // A column that is not found yields -1, so it is treated as numeric.
        var type = result is null ? -1 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
        // Text ở Firebird 2.0, 2.1 và 2.5.x đều có thể tồn tại tùy bản DB POS gốc.
        return type is 14 or 37 or 40;
    }

    /// <summary>
    /// For numeric keys, the first generator from the list that exists in RDB$GENERATORS supplies
    /// the value. If none exists, MAX of the id column plus one is used.
    /// </summary>
    private static object ResolveNewId(
        FbConnection connection,
        string table,
        string idColumn,
        bool isText,
        params string[] generators)
    {
        // Text keys never consult generators or MAX(). A fresh GUID in "D" format is 36
        // characters; a shorter key column receives the hex digits cut to its declared length.
        if (isText)
        {
            // Text ID vào RETAIL vẫn nhận UUID, không tạo số tự tăng số học.
            var guid = Guid.NewGuid();
            var maxLength = GetColumnLength(connection, table, idColumn);
            if (maxLength <= 0 || maxLength >= 36) return guid.ToString("D");
            var compact = guid.ToString("N");
            return maxLength < compact.Length ? compact[..maxLength] : compact;
        }

        // Generators are tried in the order the caller passes them; any that are absent are
        // skipped.
        foreach (var generator in generators)
        {
            using var exists = connection.CreateCommand();
            exists.CommandText =
                "SELECT FIRST 1 1 FROM RDB$GENERATORS WHERE TRIM(RDB$GENERATOR_NAME) = @name";
            exists.Parameters.Add("@name", FbDbType.VarChar).Value = generator.ToUpperInvariant();
            if (exists.ExecuteScalar() is null) continue;
            using var next = connection.CreateCommand();
            next.CommandText = $"SELECT GEN_ID({generator}, 1) FROM RDB$DATABASE";
            // GEN_ID with step 1 advances the generator and returns the new value as the key.
            return Convert.ToInt32(next.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        using var maxNext = connection.CreateCommand();
        // COALESCE makes an empty table start at 1; a result outside int range throws on
        // conversion.
        maxNext.CommandText = $"SELECT COALESCE(MAX({idColumn}), 0) + 1 FROM {table}";
        return Convert.ToInt32(maxNext.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the declared length of a column, preferring character length over byte length. It
    /// returns 0 when the column or both lengths are missing, which makes ResolveNewId use the full
    /// 36-character GUID.
    /// </summary>
    private static int GetColumnLength(FbConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COALESCE(f.RDB$CHARACTER_LENGTH, f.RDB$FIELD_LENGTH)
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE TRIM(rf.RDB$RELATION_NAME) = @tableName
              AND TRIM(rf.RDB$FIELD_NAME) = @columnName
            """;
        command.Parameters.Add("@tableName", FbDbType.VarChar).Value = table.ToUpperInvariant();
        command.Parameters.Add("@columnName", FbDbType.VarChar).Value = column.ToUpperInvariant();
        var result = command.ExecuteScalar();
        return result is null or DBNull ? 0 : Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prefers the trimmed external id over the numeric id. An id of 0 or less with a blank
    /// external id throws.
    /// </summary>
    private static object ResolveExistingKey(string externalId, int id)
    {
        if (!string.IsNullOrWhiteSpace(externalId))
            return externalId.Trim();
        if (id > 0) return id;
        throw new InvalidOperationException("Không tìm thấy mã dữ liệu cần cập nhật.");
    }

    /// <summary>
    /// Uses the same precedence as ResolveExistingKey but throws the caller's message, so each
    /// missing reference reports its own field.
    /// </summary>
    private static object ResolveForeignKey(string externalId, int id, string errorMessage)
    {
        if (!string.IsNullOrWhiteSpace(externalId))
            return externalId.Trim();
        if (id > 0) return id;
        throw new InvalidOperationException(errorMessage);
    }

    /// <summary>
    /// Text creator columns get the trimmed id or "SYSTEM" when it is blank. Numeric columns get
    /// the parsed integer, or 0 when the id is blank or not a number.
    /// </summary>
    private static object ResolveUserKey(string externalId, bool isText)
    {
        if (isText) return string.IsNullOrWhiteSpace(externalId) ? "SYSTEM" : externalId.Trim();
        return int.TryParse(externalId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Numeric columns get MAX plus one, so an empty table gives 1. Text columns get the row count
    /// plus one padded to six digits; with 12 rows the result is "000013".
    /// </summary>
    private static object ResolveNextSortOrder(
        FbConnection connection,
        string column,
        bool isText)
    {
        using var command = connection.CreateCommand();
        command.CommandText = isText ? "SELECT COUNT(*) + 1 FROM DNHOMMATHANG" : $"SELECT COALESCE(MAX({column}), 0) + 1 FROM DNHOMMATHANG";
        var next = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        return isText
            ? next.ToString("D6", CultureInfo.InvariantCulture)
            : next;
    }

    /// <summary>
    /// Binds a key value to match its column type. Text keys are sent as trimmed VARCHAR; numeric
    /// keys are bound as an integer.
    /// </summary>
    private static void AddKeyParameter(
        FbCommand command,
        string name,
        object value,
        bool isText)
    {
        if (isText)
        {
            // FbDbType.Text trong Firebird 2.1/2.5 trả dạng length-prefixed bị cột VARCHAR
            // coi là dữ liệu bẩn; VARCHAR cho đúng cả CHAR(30) lẫn VARCHAR(30).
            command.Parameters.Add(name, FbDbType.VarChar).Value =
                Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            return;
        }

        // Accepts int, long, short or a parsable string, so "0042" binds as 42. A long beyond int
        // range throws an overflow error, and any other value, such as "A12", throws
        // InvalidOperationException.
        var numeric = value switch
        {
            int integer => integer,
            long integer64 => checked((int)integer64),
            short integer16 => integer16,
            string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                => parsed,
            _ => throw new InvalidOperationException($"Giá trị '{value}' không phải mã số hợp lệ.")
        };
        command.Parameters.Add(name, FbDbType.Integer).Value = numeric;
    }

    /// <summary>
    /// Physical column names found in DMATHANG. Nullable members are optional columns that
    /// SaveProduct skips when they are absent.
    /// </summary>
    private readonly record struct ProductSchema(
        string IdColumn,
        string NameColumn,
        string PriceColumn,
        string CategoryIdColumn,
        string? UnitIdColumn,
        string? Price2Column,
        string? Price3Column,
        string? Price4Column,
        string? ImportPriceColumn,
        string? ProductTypeColumn,
        string? UserCreatedIdColumn,
        string? StatusColumn);

    /// <summary>
    /// Physical column names found in DNHOMMATHANG. Nullable members are optional columns left out
    /// of the INSERT when absent.
    /// </summary>
    private readonly record struct CategorySchema(
        string IdColumn,
        string NameColumn,
        string? SortOrderColumn,
        string? UserCreatedIdColumn,
        string? StatusColumn);
}
