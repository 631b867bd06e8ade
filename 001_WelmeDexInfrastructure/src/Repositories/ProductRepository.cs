/*
 * Reads and writes the product catalogue (categories, products and units) in a Firebird database
 * whose table and column names vary between installations. Each public method opens its own
 * connection from the factory and looks up the column names of the tables it touches. It then
 * builds SQL from those names and passes the values as parameters. Reads load categories (with
 * their config flags) and units into memory, then attach them to each product row. Writes go
 * through SaveCategory, SaveProduct or SaveUnit, which choose a key with NewKey or
 * ResolveExistingKey before calling Write. Deletes go through Retire, and usage checks go through
 * HasActiveRow.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Infrastructure.Repositories;

/// <summary>
/// The catalogue: categories (DNHOMMATHANG with their WELMEDEX_CATEGORY_CONFIG flags), products
/// (DMATHANG) and units (DDONVITINH). Columns are resolved per call, so one class serves every layout;
/// rows are retired by STATUS 0 where the table has a status column, else deleted.
/// </summary>
public sealed class ProductRepository : IProductRepository
{
    /// <summary>
    /// Optional flags table: ReadCategoryConfig and SaveCategory check that it exists first, so
    /// databases without it still work, with default flags.
    /// </summary>
    private const string CategoryConfigTable = "WELMEDEX_CATEGORY_CONFIG";
    /// <summary>
    /// The only instance state. Each public call takes a fresh connection from it and disposes it
    /// before returning, so nothing is cached between calls here beyond what FirebirdMetadataCache
    /// keeps.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public ProductRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    public IReadOnlyList<ProductCategory> GetCategories(bool orderVisibleOnly = false)
    {
        using var conn = _factory.CreateConnection();
        var categories = ReadCategories(conn);
        // Filtering happens in memory after every active category has been read. The unfiltered
        // list keeps the order produced by ReadCategories: sort position first, then name.
        return orderVisibleOnly ? categories.Where(category => category.OrderVisible).ToList() : categories;
    }

    /// <summary>Category 0 means every category; orderVisibleOnly drops products of hidden categories.</summary>
    public IReadOnlyList<Product> GetByCategory(int categoryId, bool orderVisibleOnly = false)
    {
        using var conn = _factory.CreateConnection();
        // The schema is resolved before anything else because every later SQL text and ordinal
        // depends on the column names it picks.
        var schema = ResolveProductSchema(conn);
        // Categories and units are keyed by their trimmed external id, ignoring case, so each
        // product row is joined in memory instead of with a SQL join. Two ids that differ only in
        // case make ToDictionary throw.
        var categories = ReadCategories(conn).ToDictionary(category => category.ExternalId, StringComparer.OrdinalIgnoreCase);
        var units = ReadUnits(conn).ToDictionary(unit => unit.ExternalId, StringComparer.OrdinalIgnoreCase);

        using var cmd = conn.CreateCommand();
        // Missing optional columns become literals so the ordinals 0 to 10 read below never shift.
        // Prices read as 0, product type as 1, and unit and creator as NULL text.
        cmd.CommandText = $"""
            SELECT CAST({schema.IdColumn} AS VARCHAR(100)), {schema.NameColumn},
                   {Optional(schema.PriceColumn, "0")}, {Optional(schema.Price2Column, "0")},
                   {Optional(schema.Price3Column, "0")}, {Optional(schema.Price4Column, "0")},
                   {Optional(schema.ImportPriceColumn, "0")}, {Optional(schema.ProductTypeColumn, "1")},
                   CAST({schema.CategoryIdColumn} AS VARCHAR(100)),
                   {OptionalText(schema.UnitIdColumn)}, {OptionalText(schema.UserCreatedIdColumn)}
            FROM DMATHANG
            {ActiveFilter(schema.StatusColumn)}
            ORDER BY {schema.NameColumn}
            """;

        var list = new List<Product>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // ReadText trims, so padded CHAR keys still match the dictionary keys, which were
            // trimmed the same way.
            var externalId = ReadText(reader, 0);
            // TryGetValue leaves category or unit null when the key matches no active row, for
            // example a retired category or an empty unit column.
            categories.TryGetValue(ReadText(reader, 8), out var category);
            units.TryGetValue(ReadText(reader, 9), out var unit);
            // The pattern needs a non-null category with OrderVisible set, so filtering also drops
            // products whose category is missing or retired, not only hidden ones.
            if (orderVisibleOnly && category is not { OrderVisible: true }) continue;

            // A NULL type column falls back to ProductTypes.Drink before normalising. A missing
            // type column never reaches this branch because it is read as the literal 1.
            var product = new Product
            {
                Id = ConvertToInt(externalId),
                ExternalId = externalId,
                Name = ReadText(reader, 1),
                Price = ReadDecimal(reader, 2),
                Price2 = ReadDecimal(reader, 3),
                Price3 = ReadDecimal(reader, 4),
                Price4 = ReadDecimal(reader, 5),
                ImportPrice = ReadDecimal(reader, 6),
                ProductType = ProductTypes.Normalize(reader.IsDBNull(7) ? ProductTypes.Drink : Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture)),
                CategoryExternalId = ReadText(reader, 8),
                CreatedByExternalId = ReadText(reader, 10)
            };
            // Uses the matched category's Id when there is one. Otherwise it applies the same
            // ConvertToInt mapping to the raw key, so the category filter below compares numbers
            // made the same way ReadCategories makes them. Example: key "12" gives 12.
            product.CategoryId = category?.Id ?? ConvertToInt(product.CategoryExternalId);
            if (category is not null)
            {
                product.CategoryName = category.Name;
                product.CategoryInventoryEnabled = category.InventoryEnabled;
                product.CategoryOrderVisible = category.OrderVisible;
                product.CategoryDefaultStockMode = category.DefaultStockMode;
            }

            if (unit is not null)
            {
                product.UnitId = unit.Id;
                product.UnitExternalId = unit.ExternalId;
                product.UnitName = unit.Name;
                product.UnitAllowsDecimalQuantity = unit.AllowDecimalQuantity;
            }

            // The category filter runs after reading all rows, and 0 keeps everything. Text keys
            // become hashed ints, so callers must pass an Id taken from GetCategories rather than
            // one they build themselves.
            if (categoryId == 0 || product.CategoryId == categoryId) list.Add(product);
        }

        return list;
    }

    public IReadOnlyList<ProductUnit> GetUnits()
    {
        using var conn = _factory.CreateConnection();
        // ReadUnits returns an empty list when the units table does not exist.
        return ReadUnits(conn);
    }

    /// <summary>
    /// Add and Update share SaveCategory; isUpdate chooses both how the key is found and whether
    /// Write issues UPDATE or INSERT.
    /// </summary>
    public void AddCategory(ProductCategory category) => SaveCategory(category, isUpdate: false);

    public void UpdateCategory(ProductCategory category) => SaveCategory(category, isUpdate: true);

    public void DeleteCategory(string categoryExternalId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveCategorySchema(conn);
        // Only the category row is retired or deleted. Its products and its config row are left as
        // they are; CategoryHasProducts reports whether active products still point at it.
        Retire(conn, "DNHOMMATHANG", schema.IdColumn, schema.StatusColumn, categoryExternalId);
    }

    public bool CategoryHasProducts(string categoryExternalId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveProductSchema(conn);
        // The product's category column is compared as text against the trimmed key, and only rows
        // with status 30 count when a status column exists.
        return HasActiveRow(conn, "DMATHANG", schema.CategoryIdColumn, schema.StatusColumn, categoryExternalId);
    }

    /// <summary>Positions are 1-based and written in one transaction; blank ids keep their position.</summary>
    public void SaveCategoryOrder(IReadOnlyList<string> categoryExternalIdsInOrder)
    {
        // A null or empty list writes nothing and opens no connection.
        if (categoryExternalIdsInOrder == null || categoryExternalIdsInOrder.Count == 0) return;

        using var conn = _factory.CreateConnection();
        var schema = ResolveCategorySchema(conn);
        // Layouts without a sort column have nowhere to store the order, so the call returns
        // without writing.
        if (schema.SortOrderColumn is null) return;

        // Column types are read before the transaction: this connection refuses metadata queries
        // outside it once it is open.
        var sortIsText = IsTextColumn(conn, "DNHOMMATHANG", schema.SortOrderColumn);
        var idIsText = IsTextColumn(conn, "DNHOMMATHANG", schema.IdColumn);
        using var tx = conn.BeginTransaction();
        for (var i = 0; i < categoryExternalIdsInOrder.Count; i++)
        {
            // Blank ids are skipped but i still advances, so positions follow list indexes.
            // Example: ["A", "", "B"] stores A at 1 and B at 3.
            var id = categoryExternalIdsInOrder[i]?.Trim();
            if (string.IsNullOrWhiteSpace(id)) continue;

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"UPDATE DNHOMMATHANG SET {schema.SortOrderColumn} = @sortOrder WHERE {schema.IdColumn} = @id";
            // A text sort column gets six zero-padded digits (position 3 becomes "000003"), so
            // comparing the text keeps numeric order. A numeric column gets the plain number,
            // which AddKeyParameter sends as an Integer.
            AddKeyParameter(cmd, "@sortOrder", sortIsText ? (i + 1).ToString("D6", CultureInfo.InvariantCulture) : (i + 1).ToString(CultureInfo.InvariantCulture), sortIsText);
            AddKeyParameter(cmd, "@id", id, idIsText);
            // An id that matches no row updates nothing and raises no error.
            cmd.ExecuteNonQuery();
        }

        // Nothing is committed until every update has run. If any statement throws, the using
        // disposes the uncommitted transaction and its updates are rolled back.
        tx.Commit();
    }

    public void AddProduct(Product product) => SaveProduct(product, isUpdate: false);

    public void UpdateProduct(Product product) => SaveProduct(product, isUpdate: true);

    public void DeleteProduct(string productExternalId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveProductSchema(conn);
        // Open orders are not checked here; ProductHasOpenOrders gives that answer separately.
        Retire(conn, "DMATHANG", schema.IdColumn, schema.StatusColumn, productExternalId);
    }

    /// <summary>True when an unpaid, active order holds a line of this product.</summary>
    public bool ProductHasOpenOrders(string productExternalId)
    {
        using var conn = _factory.CreateConnection();
        // Key and paid columns fall back to default names when no candidate is found. The two
        // status columns have no fallback and are only filtered on when they exist.
        var orderId = FirstExistingColumn(conn, "TDONHANG", "MADONHANG", "AUTOID", "ID") ?? "MADONHANG";
        var paid = FirstExistingColumn(conn, "TDONHANG", "DATHANHTOAN", "TRANGTHAI") ?? "DATHANHTOAN";
        var orderStatus = FirstExistingColumn(conn, "TDONHANG", "STATUS");
        var lineOrderId = FirstExistingColumn(conn, "TDONHANGCHITIET", "TDONHANGID", "MADONHANG", "DONHANGID") ?? "TDONHANGID";
        var lineProductId = FirstExistingColumn(conn, "TDONHANGCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID") ?? "DMATHANGID";
        var lineStatus = FirstExistingColumn(conn, "TDONHANGCHITIET", "STATUS");

        using var cmd = conn.CreateCommand();
        // Both sides of the join and the product key are cast to VARCHAR so numeric and text keys
        // compare alike. COALESCE treats a NULL paid flag as unpaid, and FIRST 1 stops at the
        // first match.
        cmd.CommandText = $"""
            SELECT FIRST 1 1
            FROM TDONHANGCHITIET ct
            JOIN TDONHANG dh ON CAST(dh.{orderId} AS VARCHAR(100)) = CAST(ct.{lineOrderId} AS VARCHAR(100))
            WHERE CAST(ct.{lineProductId} AS VARCHAR(100)) = @productId
              AND COALESCE(dh.{paid}, 0) = 0
              {(orderStatus is null ? string.Empty : $"AND dh.{orderStatus} = 30")}
              {(lineStatus is null ? string.Empty : $"AND ct.{lineStatus} = 30")}
            """;
        cmd.Parameters.Add("@productId", FbDbType.VarChar).Value = productExternalId.Trim();
        // ExecuteScalar gives null when no row matched, which returns false.
        return cmd.ExecuteScalar() is not null;
    }

    public void AddUnit(ProductUnit unit) => SaveUnit(unit, isUpdate: false);

    public void UpdateUnit(ProductUnit unit) => SaveUnit(unit, isUpdate: true);

    public void DeleteUnit(string unitExternalId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveUnitSchema(conn);
        // As with categories, products that still use the unit are not touched; UnitHasProducts
        // reports them.
        Retire(conn, "DDONVITINH", schema.IdColumn, schema.StatusColumn, unitExternalId);
    }

    public bool UnitHasProducts(string unitExternalId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveProductSchema(conn);
        // When the product table has no unit column, no product can use a unit, so the method
        // returns false without running a query.
        return schema.UnitIdColumn is not null &&
               HasActiveRow(conn, "DMATHANG", schema.UnitIdColumn, schema.StatusColumn, unitExternalId);
    }

    private static List<ProductCategory> ReadCategories(FbConnection conn)
    {
        var schema = ResolveCategorySchema(conn);
        // The config is read into a dictionary first, so its reader is closed before the category
        // reader opens on the same connection.
        var config = ReadCategoryConfig(conn);
        using var cmd = conn.CreateCommand();
        // A NULL sort value becomes '999999', which puts categories without a position after those
        // written by this class (at most "999999" when padded). Ties and layouts without a sort
        // column order by name.
        var order = schema.SortOrderColumn is null
            ? schema.NameColumn
            : $"COALESCE(TRIM(CAST({schema.SortOrderColumn} AS VARCHAR(100))), '999999'), {schema.NameColumn}";
        cmd.CommandText = $"""
            SELECT CAST({schema.IdColumn} AS VARCHAR(100)), {schema.NameColumn}, {OptionalText(schema.UserCreatedIdColumn)}
            FROM DNHOMMATHANG
            {ActiveFilter(schema.StatusColumn)}
            ORDER BY {order}
            """;

        var list = new List<ProductCategory>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Config keys are also trimmed (by TRIM in SQL and by ReadText) and matched ignoring
            // case, so padding or case differences do not lose the flags.
            var externalId = ReadText(reader, 0);
            var category = new ProductCategory
            {
                Id = ConvertToInt(externalId),
                ExternalId = externalId,
                Name = ReadText(reader, 1),
                CreatedByExternalId = ReadText(reader, 2)
            };
            // A category without a config row is visible on the order screens and not stock-tracked.
            if (config.TryGetValue(externalId, out var flags))
            {
                (category.InventoryEnabled, category.OrderVisible, category.DefaultStockMode) = flags;
            }

            list.Add(category);
        }

        return list;
    }

    private static Dictionary<string, (bool InventoryEnabled, bool OrderVisible, int DefaultStockMode)> ReadCategoryConfig(FbConnection conn)
    {
        // Keys use the same case-insensitive comparison as the category lookups, so flags match
        // regardless of key case.
        var config = new Dictionary<string, (bool, bool, int)>(StringComparer.OrdinalIgnoreCase);
        // A missing table gives an empty dictionary, so every category keeps its defaults.
        if (!FirebirdMetadataCache.HasTable(conn, CategoryConfigTable)) return config;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT TRIM(CATEGORYID), INVENTORY_ENABLED, ORDER_VISIBLE, DEFAULT_STOCK_MODE
            FROM {CategoryConfigTable}
            WHERE STATUS = 30
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // INVENTORY_ENABLED counts only when it is exactly 1, so NULL means off. ORDER_VISIBLE
            // counts unless it is 0, so NULL means visible. A NULL stock mode becomes 0. The
            // indexer lets a later row with the same id overwrite an earlier one instead of
            // throwing.
            config[ReadText(reader, 0)] = (
                !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1)) == 1,
                reader.IsDBNull(2) || Convert.ToInt32(reader.GetValue(2)) != 0,
                reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)));
        }

        return config;
    }

    private static List<ProductUnit> ReadUnits(FbConnection conn)
    {
        // The existence check comes before ResolveUnitSchema, so a database without the units
        // table yields no units instead of reaching its required-column checks.
        if (!FirebirdMetadataCache.HasTable(conn, "DDONVITINH")) return [];

        var schema = ResolveUnitSchema(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT CAST({schema.IdColumn} AS VARCHAR(100)), {schema.NameColumn},
                   {Optional(schema.AllowDecimalColumn, "0")}, {OptionalText(schema.UserCreatedIdColumn)}
            FROM DDONVITINH
            {ActiveFilter(schema.StatusColumn)}
            ORDER BY {schema.NameColumn}
            """;

        var list = new List<ProductUnit>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var externalId = ReadText(reader, 0);
            list.Add(new ProductUnit
            {
                Id = ConvertToInt(externalId),
                ExternalId = externalId,
                Name = ReadText(reader, 1),
                AllowDecimalQuantity = !reader.IsDBNull(2) && Convert.ToInt32(reader.GetValue(2)) == 1,
                CreatedByExternalId = ReadText(reader, 3)
            });
        }

        return list;
    }

    private void SaveCategory(ProductCategory category, bool isUpdate)
    {
        // The name is checked before any connection is opened.
        if (string.IsNullOrWhiteSpace(category.Name))
            throw new ArgumentException("Vui lòng nhập tên danh mục sản phẩm.", nameof(category));

        using var conn = _factory.CreateConnection();
        var schema = ResolveCategorySchema(conn);
        // An update needs either an external id or a positive Id, otherwise it throws. An insert
        // tries the listed generators in order before falling back to MAX+1.
        var id = isUpdate
            ? ResolveExistingKey(conn, "DNHOMMATHANG", schema.IdColumn, category.ExternalId, category.Id, "Không tìm thấy danh mục cần cập nhật.")
            : NewKey(conn, "DNHOMMATHANG", schema.IdColumn, "GEN_MANHOMMATHANG", "GEN_DNHOMMATHANG", "GEN_DNHOMMATHANG_ID", "GEN_MANHOM");
        var fields = new List<(string Column, object? Value)> { (schema.NameColumn, category.Name.Trim()) };
        // Sort position and creator are set only on insert, so an update keeps the category's
        // place in the order and its original creator.
        if (!isUpdate)
        {
            // A new category gets the next position, so it appears after the existing ones.
            if (schema.SortOrderColumn is not null) fields.Add((schema.SortOrderColumn, NextSortOrder(conn, schema.SortOrderColumn)));
            if (schema.UserCreatedIdColumn is not null) fields.Add((schema.UserCreatedIdColumn, UserKey(conn, "DNHOMMATHANG", schema.UserCreatedIdColumn, category.CreatedByExternalId)));
        }

        Write(conn, "DNHOMMATHANG", schema.IdColumn, schema.StatusColumn, id, fields, isUpdate, "Không tìm thấy danh mục cần cập nhật.");

        // The config row is written on both add and update with STATUS 30, so saving a category
        // also restores a config row that had another status. MATCHING (CATEGORYID) makes Firebird
        // update an existing row or else insert one.
        if (FirebirdMetadataCache.HasTable(conn, CategoryConfigTable))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"""
                UPDATE OR INSERT INTO {CategoryConfigTable}
                    (CATEGORYID, INVENTORY_ENABLED, ORDER_VISIBLE, DEFAULT_STOCK_MODE, STATUS, TIMEMODIFIED)
                VALUES (@id, @inventory, @visible, @mode, 30, CURRENT_TIMESTAMP)
                MATCHING (CATEGORYID)
                """;
            // The key is always sent as text, matching how ReadCategoryConfig reads CATEGORYID
            // with TRIM.
            cmd.Parameters.Add("@id", FbDbType.VarChar).Value = id;
            cmd.Parameters.Add("@inventory", FbDbType.SmallInt).Value = category.InventoryEnabled ? 1 : 0;
            cmd.Parameters.Add("@visible", FbDbType.SmallInt).Value = category.OrderVisible ? 1 : 0;
            cmd.Parameters.Add("@mode", FbDbType.Integer).Value = category.DefaultStockMode;
            cmd.ExecuteNonQuery();
        }
    }

    private void SaveProduct(Product product, bool isUpdate)
    {
        if (string.IsNullOrWhiteSpace(product.Name))
            throw new ArgumentException("Vui lòng nhập tên sản phẩm.", nameof(product));

        using var conn = _factory.CreateConnection();
        var schema = ResolveProductSchema(conn);
        var categorySchema = ResolveCategorySchema(conn);
        var id = isUpdate
            ? ResolveExistingKey(conn, "DMATHANG", schema.IdColumn, product.ExternalId, product.Id, "Không tìm thấy sản phẩm cần cập nhật.")
            : NewKey(conn, "DMATHANG", schema.IdColumn, "GEN_MAMATHANG", "GEN_DMATHANG", "GEN_DMATHANG_ID", "GEN_MATHANG");
        // A given CategoryExternalId is returned trimmed without any lookup. Only the Id path
        // searches the table, and with neither value set the call throws asking for a category.
        var categoryId = ResolveExistingKey(conn, "DNHOMMATHANG", categorySchema.IdColumn, product.CategoryExternalId, product.CategoryId, "Vui lòng chọn danh mục sản phẩm.");

        var fields = new List<(string Column, object? Value)>
        {
            (schema.NameColumn, product.Name.Trim()),
            (schema.CategoryIdColumn, categoryId)
        };
        // Only price columns that exist in this layout are written; the others are left out of the
        // statement entirely.
        if (schema.PriceColumn is not null) fields.Add((schema.PriceColumn, product.Price));
        if (schema.Price2Column is not null) fields.Add((schema.Price2Column, product.Price2));
        if (schema.Price3Column is not null) fields.Add((schema.Price3Column, product.Price3));
        if (schema.Price4Column is not null) fields.Add((schema.Price4Column, product.Price4));
        if (schema.ImportPriceColumn is not null) fields.Add((schema.ImportPriceColumn, product.ImportPrice));
        if (schema.ProductTypeColumn is not null) fields.Add((schema.ProductTypeColumn, ProductTypes.Normalize(product.ProductType)));
        // The unit is written only when the column and table exist and the product names a unit.
        // Otherwise the column is left out, so an update keeps the stored unit rather than
        // clearing it.
        if (schema.UnitIdColumn is not null && FirebirdMetadataCache.HasTable(conn, "DDONVITINH") &&
            (!string.IsNullOrWhiteSpace(product.UnitExternalId) || product.UnitId > 0))
        {
            var unitSchema = ResolveUnitSchema(conn);
            fields.Add((schema.UnitIdColumn, ResolveExistingKey(conn, "DDONVITINH", unitSchema.IdColumn, product.UnitExternalId, product.UnitId, "Vui lòng chọn đơn vị tính.")));
        }

        if (!isUpdate && schema.UserCreatedIdColumn is not null)
            fields.Add((schema.UserCreatedIdColumn, UserKey(conn, "DMATHANG", schema.UserCreatedIdColumn, product.CreatedByExternalId)));

        Write(conn, "DMATHANG", schema.IdColumn, schema.StatusColumn, id, fields, isUpdate, "Không tìm thấy sản phẩm cần cập nhật.");
    }

    private void SaveUnit(ProductUnit unit, bool isUpdate)
    {
        if (string.IsNullOrWhiteSpace(unit.Name))
            throw new ArgumentException("Vui lòng nhập tên đơn vị tính.", nameof(unit));

        using var conn = _factory.CreateConnection();
        var schema = ResolveUnitSchema(conn);
        var id = isUpdate
            ? ResolveExistingKey(conn, "DDONVITINH", schema.IdColumn, unit.ExternalId, unit.Id, "Không tìm thấy đơn vị tính cần cập nhật.")
            : NewKey(conn, "DDONVITINH", schema.IdColumn, "GEN_MADONVITINH", "GEN_DDONVITINH", "GEN_DDONVITINH_ID");
        var fields = new List<(string Column, object? Value)> { (schema.NameColumn, unit.Name.Trim()) };
        // Stored as 1 or 0 to match the "== 1" test in ReadUnits.
        if (schema.AllowDecimalColumn is not null) fields.Add((schema.AllowDecimalColumn, unit.AllowDecimalQuantity ? 1 : 0));
        if (!isUpdate && schema.UserCreatedIdColumn is not null)
            fields.Add((schema.UserCreatedIdColumn, UserKey(conn, "DDONVITINH", schema.UserCreatedIdColumn, unit.CreatedByExternalId)));

        Write(conn, "DDONVITINH", schema.IdColumn, schema.StatusColumn, id, fields, isUpdate, "Không tìm thấy đơn vị tính cần cập nhật.");
    }

    /// <summary>
    /// Inserts (with the new key and STATUS 30) or updates one row; an update that matches no row
    /// throws with notFoundMessage.
    /// </summary>
    private static void Write(
        FbConnection conn,
        string table,
        string idColumn,
        string? statusColumn,
        string id,
        List<(string Column, object? Value)> fields,
        bool isUpdate,
        string notFoundMessage)
    {
        // Parameters are named @p0, @p1 and so on in field order, and the SQL below uses the same
        // indexes. Decimals go as Decimal and ints as Integer. Everything else goes as a string
        // through AddKeyParameter, which sends an Integer only when the target column is not text
        // and the value parses.
        using var cmd = conn.CreateCommand();
        for (var i = 0; i < fields.Count; i++)
        {
            var (column, value) = fields[i];
            var name = $"@p{i}";
            if (value is decimal money) cmd.Parameters.Add(name, FbDbType.Decimal).Value = money;
            else if (value is int number) cmd.Parameters.Add(name, FbDbType.Integer).Value = number;
            else AddKeyParameter(cmd, name, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, IsTextColumn(conn, table, column));
        }

        // The key takes the parameter type of its column, so "12" goes to a numeric key column as
        // 12 and to a text key column as "12".
        AddKeyParameter(cmd, "@id", id, IsTextColumn(conn, table, idColumn));
        if (isUpdate)
        {
            // Only the listed columns are set and the status column is left alone, so updating a
            // retired row keeps it retired. Zero affected rows means the key matched nothing, and
            // the method throws.
            cmd.CommandText = $"UPDATE {table} SET {string.Join(", ", fields.Select((field, i) => $"{field.Column} = @p{i}"))} WHERE {idColumn} = @id";
            if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException(notFoundMessage);
            return;
        }

        // Insert column order is the id first, then the fields in list order, then the status
        // literal 30 when a status column exists. That status is what ActiveFilter keeps.
        var columns = new List<string> { idColumn };
        var values = new List<string> { "@id" };
        columns.AddRange(fields.Select(field => field.Column));
        values.AddRange(fields.Select((_, i) => $"@p{i}"));
        if (statusColumn is not null)
        {
            columns.Add(statusColumn);
            values.Add("30");
        }

        cmd.CommandText = $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        cmd.ExecuteNonQuery();
    }

    private static void Retire(FbConnection conn, string table, string idColumn, string? statusColumn, string externalId)
    {
        using var cmd = conn.CreateCommand();
        // With a status column the row is set to 0, so ActiveFilter no longer returns it but rows
        // that refer to it still find it. Without one the row is deleted. An id that matches
        // nothing does nothing.
        cmd.CommandText = statusColumn is null
            ? $"DELETE FROM {table} WHERE {idColumn} = @id"
            : $"UPDATE {table} SET {statusColumn} = 0 WHERE {idColumn} = @id";
        AddKeyParameter(cmd, "@id", externalId.Trim(), IsTextColumn(conn, table, idColumn));
        cmd.ExecuteNonQuery();
    }

    private static bool HasActiveRow(FbConnection conn, string table, string keyColumn, string? statusColumn, string key)
    {
        using var cmd = conn.CreateCommand();
        // The key column is cast to text so the same VARCHAR parameter works for numeric and text
        // columns; the status filter applies only when the column exists.
        cmd.CommandText = $"""
            SELECT FIRST 1 1 FROM {table}
            WHERE CAST({keyColumn} AS VARCHAR(100)) = @key
              {(statusColumn is null ? string.Empty : $"AND {statusColumn} = 30")}
            """;
        cmd.Parameters.Add("@key", FbDbType.VarChar).Value = key.Trim();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>The stored key of a row: the external id when given, else the row whose key maps to id.</summary>
    private static string ResolveExistingKey(FbConnection conn, string table, string idColumn, string externalId, int id, string missingMessage)
    {
        if (!string.IsNullOrWhiteSpace(externalId)) return externalId.Trim();
        if (id <= 0) throw new InvalidOperationException(missingMessage);
        // For a numeric key column the Id itself is the key, with no existence check here; a
        // missing row surfaces later as the zero-row error in Write.
        if (!IsTextColumn(conn, table, idColumn)) return id.ToString(CultureInfo.InvariantCulture);

        using var cmd = conn.CreateCommand();
        // For text keys this reverses the ConvertToInt mapping used on read. It scans every row,
        // retired ones included, and returns the first key whose hash equals id. Example: a row
        // read as Id = ConvertToInt("ABC") resolves back to "ABC".
        cmd.CommandText = $"SELECT CAST({idColumn} AS VARCHAR(100)) FROM {table}";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var candidate = ReadText(reader, 0);
            if (candidate.Length > 0 && ConvertToInt(candidate) == id) return candidate;
        }

        throw new InvalidOperationException(missingMessage);
    }

    /// <summary>
    /// A GUID for text keys, as hex digits cut to the column's length where it is shorter than 36
    /// characters; else the first existing generator, or MAX+1.
    /// </summary>
    private static string NewKey(FbConnection conn, string table, string idColumn, params string[] generators)
    {
        if (IsTextColumn(conn, table, idColumn))
        {
            var length = ColumnLength(conn, table, idColumn);
            // Column lengths from 1 to 35 take the 32 hex digits without hyphens, cut to the
            // length; length 20 keeps the first 20. A length of 0 (unknown) or 36 and above takes
            // the 36-character hyphenated form. Both are upper case.
            return length is > 0 and < 36
                ? Guid.NewGuid().ToString("N").ToUpperInvariant()[..Math.Min(length, 32)]
                : Guid.NewGuid().ToString("D").ToUpperInvariant();
        }

        // The first generator that exists in RDB$GENERATORS is advanced by 1 and its new value
        // returned; the names come only from the callers' fixed lists.
        foreach (var generator in generators)
        {
            using var exists = conn.CreateCommand();
            exists.CommandText = "SELECT FIRST 1 1 FROM RDB$GENERATORS WHERE TRIM(RDB$GENERATOR_NAME) = @name";
            exists.Parameters.Add("@name", FbDbType.VarChar).Value = generator;
            if (exists.ExecuteScalar() is null) continue;

            using var next = conn.CreateCommand();
            next.CommandText = $"SELECT GEN_ID({generator}, 1) FROM RDB$DATABASE";
            return Convert.ToString(next.ExecuteScalar(), CultureInfo.InvariantCulture)!;
        }

        // With no generator found, the key is the largest existing key plus 1, or 1 for an empty
        // table.
        using var max = conn.CreateCommand();
        max.CommandText = $"SELECT COALESCE(MAX({idColumn}), 0) + 1 FROM {table}";
        return Convert.ToString(max.ExecuteScalar(), CultureInfo.InvariantCulture)!;
    }

    /// <summary>Text sort columns get zero-padded positions so they sort as numbers do.</summary>
    private static object NextSortOrder(FbConnection conn, string sortColumn)
    {
        var isText = IsTextColumn(conn, "DNHOMMATHANG", sortColumn);
        using var cmd = conn.CreateCommand();
        // A text column counts all rows, retired ones included, because MAX over padded text is
        // not used here. Example: 5 rows give "000006". A numeric column uses MAX+1 and returns an
        // int, which Write sends as Integer.
        cmd.CommandText = isText
            ? "SELECT COUNT(*) + 1 FROM DNHOMMATHANG"
            : $"SELECT COALESCE(MAX({sortColumn}), 0) + 1 FROM DNHOMMATHANG";
        var next = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        return isText ? next.ToString("D6", CultureInfo.InvariantCulture) : next;
    }

    /// <summary>The creator as the column stores it: text columns take the external id or "SYSTEM", numeric ones a number or 0.</summary>
    private static string UserKey(FbConnection conn, string table, string column, string externalId)
    {
        // A text column keeps the trimmed external id, with "SYSTEM" for a blank one.
        if (IsTextColumn(conn, table, column)) return string.IsNullOrWhiteSpace(externalId) ? "SYSTEM" : externalId.Trim();
        // A numeric column gets the parsed number, or "0" when the id is blank or not an integer.
        // Write then sends it as an Integer because the column is not text.
        return int.TryParse(externalId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number.ToString(CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// Each list of candidates is tried in order and the first existing column wins. Id, name and
    /// category columns are required and throw when none exists; the rest come back null and are
    /// skipped or replaced by literals.
    /// </summary>
    private static ProductSchema ResolveProductSchema(FbConnection conn) => new(
        FirstExistingColumn(conn, "DMATHANG", "MAMATHANG", "AUTOID", "MAMON", "ID")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu mã sản phẩm."),
        FirstExistingColumn(conn, "DMATHANG", "TENMATHANG", "TENHANG", "TENMON", "NAME")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu tên sản phẩm."),
        FirstExistingColumn(conn, "DMATHANG", "DNHOMMATHANGID", "MANHOMMATHANG", "MANHOM", "NHOMID", "DANHMUCID", "CATEGORYID")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu danh mục sản phẩm."),
        FirstExistingColumn(conn, "DMATHANG", "DONGIA", "GIA", "PRICE"),
        FirstExistingColumn(conn, "DMATHANG", "DONGIA2", "GIA2", "PRICE2"),
        FirstExistingColumn(conn, "DMATHANG", "DONGIA3", "GIA3", "PRICE3"),
        FirstExistingColumn(conn, "DMATHANG", "DONGIA4", "GIA4", "PRICE4"),
        FirstExistingColumn(conn, "DMATHANG", "GIANHAP", "GIAVON", "IMPORTPRICE"),
        FirstExistingColumn(conn, "DMATHANG", "LOAISANPHAM", "PRODUCTTYPE", "LOAI"),
        FirstExistingColumn(conn, "DMATHANG", "DDONVITINHID", "DONVITINHID", "MADONVITINH", "DVTID"),
        FirstExistingColumn(conn, "DMATHANG", "USERCREATEDID", "CREATEDBY", "CREATEDUSERID"),
        FirstExistingColumn(conn, "DMATHANG", "STATUS", "TRANGTHAI"));

    /// <summary>The category key column follows the name of the product table's category column.</summary>
    private static CategorySchema ResolveCategorySchema(FbConnection conn)
    {
        // This looks up the product table as well, so resolving the category layout also checks
        // DMATHANG. When no product category column is found, the default branch is used.
        var productCategoryColumn = FirstExistingColumn(conn, "DMATHANG", "DNHOMMATHANGID", "MANHOMMATHANG", "MANHOM", "NHOMID", "DANHMUCID", "CATEGORYID");
        var idCandidates = productCategoryColumn switch
        {
            "DNHOMMATHANGID" => new[] { "ID", "AUTOID", "MANHOMMATHANG", "MANHOM" },
            "MANHOM" => new[] { "MANHOM", "MANHOMMATHANG", "ID", "AUTOID" },
            _ => new[] { "MANHOMMATHANG", "MANHOM", "ID", "AUTOID" },
        };
        return new(
            FirstExistingColumn(conn, "DNHOMMATHANG", idCandidates)
                ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu mã danh mục."),
            FirstExistingColumn(conn, "DNHOMMATHANG", "TENNHOMMATHANG", "TENNHOM", "TEN", "NAME")
                ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu tên danh mục."),
            FirstExistingColumn(conn, "DNHOMMATHANG", "SORTORDER", "THUTU", "STT", "ORDERNO"),
            FirstExistingColumn(conn, "DNHOMMATHANG", "USERCREATEDID", "CREATEDBY", "CREATEDUSERID"),
            FirstExistingColumn(conn, "DNHOMMATHANG", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// Only the id and name columns are required; the allow-decimal flag has a single candidate
    /// name.
    /// </summary>
    private static UnitSchema ResolveUnitSchema(FbConnection conn) => new(
        FirstExistingColumn(conn, "DDONVITINH", "ID", "MADONVITINH", "AUTOID")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu mã đơn vị tính."),
        FirstExistingColumn(conn, "DDONVITINH", "TENDONVITINH", "TENDONVI", "TEN", "NAME")
            ?? throw new InvalidOperationException("DB không đúng phiên bản: thiếu tên đơn vị tính."),
        FirstExistingColumn(conn, "DDONVITINH", "ALLOW_DECIMAL_QTY"),
        FirstExistingColumn(conn, "DDONVITINH", "USERCREATEDID", "CREATEDBY", "CREATEDUSERID"),
        FirstExistingColumn(conn, "DDONVITINH", "STATUS", "TRANGTHAI"));

    /// <summary>
    /// With no status column every row is read, since Retire deletes rows outright in that layout.
    /// </summary>
    private static string ActiveFilter(string? statusColumn) => statusColumn is null ? string.Empty : $"WHERE {statusColumn} = 30";

    /// <summary>
    /// The fallback is a SQL literal placed directly in the select list, which keeps the ordinal in
    /// place.
    /// </summary>
    private static string Optional(string? column, string fallback) => column ?? fallback;

    private static string OptionalText(string? column) =>
        column is null ? "CAST(NULL AS VARCHAR(100))" : $"CAST({column} AS VARCHAR(100))";

    private static string ReadText(FbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    private static decimal ReadDecimal(FbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static void AddKeyParameter(FbCommand cmd, string name, string value, bool isText)
    {
        // Example: "12" for a non-text column is sent as Integer 12, while "A1" for the same
        // column falls through as VarChar. A text column always gets VarChar, so "007" keeps its
        // leading zeros.
        if (!isText && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            cmd.Parameters.Add(name, FbDbType.Integer).Value = number;
            return;
        }

        cmd.Parameters.Add(name, FbDbType.VarChar).Value = value;
    }

    private static int ColumnLength(FbConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT COALESCE(f.RDB$CHARACTER_LENGTH, f.RDB$FIELD_LENGTH)
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE TRIM(rf.RDB$RELATION_NAME) = @table AND TRIM(rf.RDB$FIELD_NAME) = @column
            """;
        cmd.Parameters.Add("@table", FbDbType.VarChar).Value = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.VarChar).Value = column.ToUpperInvariant();
        // When there is no row or the value is NULL, the result is 0, which NewKey treats as an
        // unknown length.
        return cmd.ExecuteScalar() is { } length and not DBNull ? Convert.ToInt32(length, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>
    /// Returns null when no candidate exists; the order of candidates is the order of preference.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] candidates) =>
        candidates.FirstOrDefault(column => FirebirdMetadataCache.HasColumn(conn, table, column));

    private static bool IsTextColumn(FbConnection conn, string table, string column) =>
        FirebirdMetadataCache.IsTextColumn(conn, table, column);

    /// <summary>As the other repositories map keys: numbers pass through, other text is hashed to a non-negative int.</summary>
    private static int ConvertToInt(string value) =>
        int.TryParse(value, out var parsed) ? parsed : Math.Abs(value.GetHashCode() & int.MaxValue);

    /// <summary>
    /// Nullable members are optional columns; null means the column is absent in this layout, so
    /// statements leave it out or put a literal in its place.
    /// </summary>
    private readonly record struct ProductSchema(
        string IdColumn,
        string NameColumn,
        string CategoryIdColumn,
        string? PriceColumn,
        string? Price2Column,
        string? Price3Column,
        string? Price4Column,
        string? ImportPriceColumn,
        string? ProductTypeColumn,
        string? UnitIdColumn,
        string? UserCreatedIdColumn,
        string? StatusColumn);

    private readonly record struct CategorySchema(
        string IdColumn,
        string NameColumn,
        string? SortOrderColumn,
        string? UserCreatedIdColumn,
        string? StatusColumn);

    private readonly record struct UnitSchema(
        string IdColumn,
        string NameColumn,
        string? AllowDecimalColumn,
        string? UserCreatedIdColumn,
        string? StatusColumn);
}
