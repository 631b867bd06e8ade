/*
 * Reads and writes stock data in a Firebird database. Stock levels are never stored; they are
 * summed each time from manual document lines and sale movements. Stock settings live in a
 * per-product table and, where it exists, a per-category config table. ReadManualLines and
 * ReadSaleMovements check which of several column names exist before building their SQL, so they
 * work across table layouts. Both take an upper date bound, so the same readers serve a single
 * day's summary and current stock. GetTodayStockSummary and GetStockItems merge those rows with
 * the product list from ProductRepository, and GetRecipeLines costs recipes through GetStockItems.
 * Every write runs in one transaction committed at the end, with new rows given upper-case GUIDs
 * and status 30.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Inventory;
using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Infrastructure.Repositories;

/// <summary>
/// Stock read from the same rows InventorySalesMovementService counts: manual documents
/// (TNHAPXUAT/TNHAPXUATCHITIET, direction 30 in and 20 out) and sale movements (TXUATVATTU).
/// </summary>
public sealed class InventoryRepository : IInventoryRepository
{
    /// <summary>
    /// This table holds each product's stock mode and minimum stock. The readers treat a missing
    /// table as no settings, while SaveStockConfig writes to it without checking.
    /// </summary>
    private const string InventoryProductTable = "WELMEDEX_INVENTORY_PRODUCT";
    /// <summary>
    /// Each public method opens its own connection from this factory and disposes it before
    /// returning.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public InventoryRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// One row per stock-tracked product (or product with movements) for the given business day:
    /// opening = all movements before the day, then the day's imports, manual and sales exports, and
    /// closing. Rows after the day are not counted, so a past day reads as it closed.
    /// </summary>
    public IReadOnlyList<InventoryTodayStockSummary> GetTodayStockSummary(DateTime businessDate)
    {
        // The day runs from midnight to the next midnight. Movements dated before from go to
        // opening stock, those in [from, to) go to the day's columns, and the readers leave out
        // anything from to onward.
        var from = businessDate.Date;
        var to = from.AddDays(1);
        var products = new ProductRepository(_factory).GetByCategory(0);

        using var conn = _factory.CreateConnection();
        var modes = ReadInventoryProducts(conn);
        var rows = new Dictionary<string, InventoryTodayStockSummary>(StringComparer.OrdinalIgnoreCase);
        // Gets or creates the product's row, so a product with movements gets a row even if it is
        // not stock-tracked.
        InventoryTodayStockSummary Row(string productId) =>
            rows.TryGetValue(productId, out var row) ? row : rows[productId] = new InventoryTodayStockSummary { ProductExternalId = productId };

        var categoryConfigured = FirebirdMetadataCache.HasTable(conn, "WELMEDEX_CATEGORY_CONFIG");
        foreach (var product in products)
        {
            modes.TryGetValue(product.ExternalId, out var setting);
            // When the category config table exists, the category's inventory flag alone decides
            // which products are listed without movements. Otherwise the product's own mode must
            // differ from Unmanaged, and a product with no saved setting is compared with mode 0.
            if (categoryConfigured ? product.CategoryInventoryEnabled : setting.Mode != InventoryStockModes.Unmanaged)
            {
                Row(product.ExternalId);
            }
        }

        foreach (var (productId, date, direction, quantity, price) in ReadManualLines(conn, to))
        {
            var row = Row(productId);
            // Direction 30 adds stock and anything else subtracts it; the reader returns only 30
            // and 20.
            var signed = direction == 30 ? quantity : -quantity;
            if (date < from) row.OpeningStock += signed;
            else if (direction == 30) row.ImportQuantity += quantity;
            else row.ManualExportQuantity += quantity;
            // Lines come oldest first, so the latest positive import price up to the end of the
            // day wins, and a zero price never replaces a known one.
            if (direction == 30 && price > 0m) row.LastImportPrice = price;
        }

        foreach (var (productId, date, quantity) in ReadSaleMovements(conn, to))
        {
            var row = Row(productId);
            // Sale quantities are positive for stock out and negative for returns. A return before
            // the day therefore raises opening stock, and a return on the day lowers the sales
            // export.
            if (date < from) row.OpeningStock -= quantity;
            else row.SalesExportQuantity += quantity;
        }

        // Rows are matched to the catalogue case-insensitively. An id with movements but no
        // catalogue product gets no name and is dropped from the result.
        var byId = products.ToDictionary(product => product.ExternalId, StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.Values)
        {
            if (byId.TryGetValue(row.ProductExternalId, out var product))
            {
                row.ProductName = product.Name;
                row.UnitName = product.UnitName;
                // A product with no priced import falls back to its catalogue import price.
                if (row.LastImportPrice <= 0m) row.LastImportPrice = product.ImportPrice;
            }

            row.MinStock = modes.TryGetValue(row.ProductExternalId, out var setting) ? setting.MinStock : 0m;
            row.TotalExportQuantity = row.ManualExportQuantity + row.SalesExportQuantity;
            // For example, opening 10, imports 5, manual export 2 and sales export 4 give a total
            // export of 6 and closing stock of 10 + 5 - 6 = 9.
            row.ClosingStock = row.OpeningStock + row.ImportQuantity - row.TotalExportQuantity;
        }

        // Sorted by name in the current culture, ignoring case.
        return rows.Values
            .Where(row => byId.ContainsKey(row.ProductExternalId))
            .OrderBy(row => row.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Every active product with its stock now (manual documents in and out, less sale movements),
    /// its last import price and its stock settings. Where categories carry the stock flags, as
    /// InventorySalesMovementService reads them, the category decides the mode.
    /// </summary>
    public IReadOnlyList<InventoryStockItem> GetStockItems()
    {
        var products = new ProductRepository(_factory).GetByCategory(0);
        using var conn = _factory.CreateConnection();
        var modes = ReadInventoryProducts(conn);
        var categoryConfigured = FirebirdMetadataCache.HasTable(conn, "WELMEDEX_CATEGORY_CONFIG");
        var stock = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var lastPrices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // With EndOfTime as the bound every dated row is included, so stock is the sum of all
        // movements ever recorded.
        foreach (var (productId, _, direction, quantity, price) in ReadManualLines(conn, EndOfTime))
        {
            stock[productId] = stock.GetValueOrDefault(productId) + (direction == 30 ? quantity : -quantity);
            // A priced import replaces the last price. An unpriced one keeps the previous price
            // (or 0) but still adds the key, which HasImportMovement reads as having an import.
            if (direction == 30) lastPrices[productId] = price > 0m ? price : lastPrices.GetValueOrDefault(productId);
        }

        foreach (var (productId, _, quantity) in ReadSaleMovements(conn, EndOfTime))
        {
            stock[productId] = stock.GetValueOrDefault(productId) - quantity;
        }

        return products.Select(product =>
        {
            // A product with no saved setting gets the default tuple, so its mode is 0 and its
            // minimum stock is 0.
            modes.TryGetValue(product.ExternalId, out var setting);
            // With category config, inventory enabled and order visible gives WholeItem, enabled
            // but hidden gives Ingredient, and not enabled gives Unmanaged; this is the reverse of
            // what SaveStockConfig writes. Without category config, the saved product mode is
            // normalised.
            var mode = categoryConfigured
                ? product.CategoryInventoryEnabled ? product.CategoryOrderVisible ? InventoryStockModes.WholeItem : InventoryStockModes.Ingredient : InventoryStockModes.Unmanaged
                : InventoryStockModes.Normalize(setting.Mode);
            var lastPrice = lastPrices.GetValueOrDefault(product.ExternalId);
            return new InventoryStockItem
            {
                ProductExternalId = product.ExternalId,
                ProductName = product.Name,
                CategoryName = product.CategoryName,
                UnitName = product.UnitName,
                CurrentStock = stock.GetValueOrDefault(product.ExternalId),
                LastImportPrice = lastPrice > 0m ? lastPrice : product.ImportPrice,
                SalePrice = product.Price,
                HasImportMovement = lastPrices.ContainsKey(product.ExternalId),
                IsInventoryCategory = product.CategoryInventoryEnabled,
                IsOrderVisible = product.CategoryOrderVisible,
                CategoryDefaultStockMode = product.CategoryDefaultStockMode,
                StockMode = mode,
                IsManaged = mode != InventoryStockModes.Unmanaged,
                MinStock = setting.MinStock,
            };
        }).ToList();
    }

    /// <summary>
    /// Keeps the product's mode and minimum stock. Where categories carry the stock flags, the mode
    /// is set on the product's category, since sales take stock out by category: a whole item is
    /// tracked and ordered, an ingredient is tracked and hidden from ordering.
    /// </summary>
    public void SaveStockConfig(string productExternalId, int stockMode, decimal minStock)
    {
        // The mode is normalised once and then written to both tables.
        var mode = InventoryStockModes.Normalize(stockMode);
        // The category is found by a case-insensitive match on the trimmed id. For an unknown
        // product it stays null, and only the product row is written.
        var categoryId = new ProductRepository(_factory).GetByCategory(0)
            .FirstOrDefault(product => string.Equals(product.ExternalId, productExternalId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?.CategoryExternalId;
        using var conn = _factory.CreateConnection();
        using var tx = conn.BeginTransaction();
        // UPDATE OR INSERT ... MATCHING updates the product's row if it exists and inserts it
        // otherwise; a negative minimum is stored as 0.
        Execute(conn, tx, $"""
            UPDATE OR INSERT INTO {InventoryProductTable} (DMATHANGID, MODE, MIN_STOCK, STATUS, TIMEMODIFIED)
            VALUES (@p0, @p1, @p2, 30, CURRENT_TIMESTAMP) MATCHING (DMATHANGID)
            """, productExternalId.Trim(), mode, Math.Max(0m, minStock));
        if (!string.IsNullOrWhiteSpace(categoryId) && FirebirdMetadataCache.HasTable(conn, tx, "WELMEDEX_CATEGORY_CONFIG"))
        {
            // This row is keyed by category, so it is shared by every product in that category
            // rather than kept per product. Unmanaged turns inventory off, Ingredient hides the
            // category from ordering, and other modes leave both flags on.
            Execute(conn, tx, """
                UPDATE OR INSERT INTO WELMEDEX_CATEGORY_CONFIG (CATEGORYID, INVENTORY_ENABLED, ORDER_VISIBLE, DEFAULT_STOCK_MODE, STATUS, TIMEMODIFIED)
                VALUES (@p0, @p1, @p2, @p3, 30, CURRENT_TIMESTAMP) MATCHING (CATEGORYID)
                """, categoryId.Trim(), mode == InventoryStockModes.Unmanaged ? 0 : 1, mode == InventoryStockModes.Ingredient ? 0 : 1, mode);
        }

        // Both upserts are committed together.
        tx.Commit();
    }

    /// <summary>
    /// Saves a document (direction 30 in, 20 out) with its lines of positive quantity, numbered
    /// PN/PX, the day and its place in the day; returns the number.
    /// </summary>
    public string CreateDocument(int direction, string note, IReadOnlyList<InventoryDocumentLine> lines)
    {
        // Lines with zero or negative quantity or no product id are dropped silently, and if none
        // remain no document is created.
        var saved = lines.Where(line => line.Quantity > 0m && !string.IsNullOrWhiteSpace(line.ProductExternalId)).ToList();
        if (saved.Count == 0) throw new InvalidOperationException("Phiếu chưa có mặt hàng nào có số lượng.");

        using var conn = _factory.CreateConnection();
        using var tx = conn.BeginTransaction();
        var now = DateTime.Now;
        using var count = conn.CreateCommand();
        count.Transaction = tx;
        // The count includes every document of the same direction dated from today's midnight
        // onward, whatever its status. It runs in the same transaction as the insert.
        count.CommandText = "SELECT COUNT(*) FROM TNHAPXUAT WHERE LAPHIEUNHAP = @direction AND NGAYLAP >= @day";
        count.Parameters.Add("@direction", FbDbType.Integer).Value = direction;
        count.Parameters.Add("@day", FbDbType.TimeStamp).Value = now.Date;
        // For example, with two export documents already dated today, the next number is "PX",
        // then the date as yyMMdd, then "-003"; the counter is kept separately per direction.
        var number = $"{(direction == 30 ? "PN" : "PX")}{now:yyMMdd}-{Convert.ToInt32(count.ExecuteScalar()) + 1:000}";
        // The document id is an upper-case GUID string, which the line rows reference and
        // ReadManualLines joins on as VARCHAR.
        var documentId = Guid.NewGuid().ToString("D").ToUpperInvariant();
        // Written with fixed column names, while the readers also accept other layouts.
        Execute(conn, tx, "INSERT INTO TNHAPXUAT (ID, LAPHIEUNHAP, NGAYLAP, STATUS, SOPHIEU, GHICHU) VALUES (@p0, @p1, @p2, 30, @p3, @p4)",
            documentId, direction, now, number, note.Trim());
        foreach (var line in saved)
        {
            Execute(conn, tx, "INSERT INTO TNHAPXUATCHITIET (ID, TNHAPXUATID, DMATHANGID, SOLUONG, DONGIA, STATUS) VALUES (@p0, @p1, @p2, @p3, @p4, 30)",
                Guid.NewGuid().ToString("D").ToUpperInvariant(), documentId, line.ProductExternalId.Trim(), line.Quantity, line.UnitPrice);
        }

        tx.Commit();
        return number;
    }

    /// <summary>Documents dated from <paramref name="from"/> up to (not including) <paramref name="to"/>, newest first.</summary>
    public IReadOnlyList<InventoryDocumentSummary> GetDocuments(DateTime from, DateTime to)
    {
        using var conn = _factory.CreateConnection();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN, with the line status in its ON clause, keeps documents that have no
        // active lines, and COALESCE turns their missing total into 0.
        cmd.CommandText = """
            SELECT nx.ID, nx.LAPHIEUNHAP, nx.NGAYLAP, nx.SOPHIEU, nx.GHICHU, COALESCE(SUM(ct.SOLUONG * ct.DONGIA), 0)
            FROM TNHAPXUAT nx
            LEFT JOIN TNHAPXUATCHITIET ct ON ct.TNHAPXUATID = nx.ID AND ct.STATUS = 30
            WHERE nx.STATUS = 30 AND nx.NGAYLAP >= @from AND nx.NGAYLAP < @to
            GROUP BY nx.ID, nx.LAPHIEUNHAP, nx.NGAYLAP, nx.SOPHIEU, nx.GHICHU
            ORDER BY nx.NGAYLAP DESC
            """;
        cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = from;
        cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to;
        var list = new List<InventoryDocumentSummary>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Any direction other than 30 is shown as an export.
            list.Add(new InventoryDocumentSummary
            {
                ExternalId = reader.GetString(0).Trim(),
                DirectionName = Convert.ToInt32(reader.GetValue(1)) == 30 ? "Nhập kho" : "Xuất kho",
                DocumentDate = reader.IsDBNull(2) ? DateTime.MinValue : reader.GetDateTime(2),
                DocumentNo = reader.IsDBNull(3) ? string.Empty : reader.GetString(3).Trim(),
                Note = reader.IsDBNull(4) ? string.Empty : reader.GetString(4).Trim(),
                TotalAmount = Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture),
            });
        }

        return list;
    }

    /// <summary>Every active recipe line, named from the catalogue and costed at the ingredient's last import price.</summary>
    public IReadOnlyList<InventoryRecipeLine> GetRecipeLines()
    {
        // Prices come from GetStockItems, so each call first sums all stock movements on its own
        // connection.
        var items = GetStockItems().ToDictionary(item => item.ProductExternalId, StringComparer.OrdinalIgnoreCase);
        using var conn = _factory.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ID, DMATHANGID, DVATTUID, SOLUONG FROM DDINHLUONG WHERE STATUS = 30 ORDER BY DMATHANGID, ID";
        var list = new List<InventoryRecipeLine>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var dish = items.GetValueOrDefault(reader.GetString(1).Trim());
            var ingredient = items.GetValueOrDefault(reader.GetString(2).Trim());
            // A line whose dish or ingredient is not in the product list is skipped.
            if (dish is null || ingredient is null) continue;
            list.Add(new InventoryRecipeLine
            {
                RecipeId = reader.GetString(0).Trim(),
                DishProductExternalId = dish.ProductExternalId,
                DishProductName = dish.ProductName,
                IngredientProductExternalId = ingredient.ProductExternalId,
                IngredientProductName = ingredient.ProductName,
                IngredientUnitName = ingredient.UnitName,
                QuantityPerUnit = Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                IngredientLastImportPrice = ingredient.LastImportPrice,
            });
        }

        return list;
    }

    /// <summary>Replaces the dish's recipe with the lines of positive quantity.</summary>
    public void SaveRecipe(string dishProductExternalId, IReadOnlyList<InventoryRecipeLine> lines)
    {
        using var conn = _factory.CreateConnection();
        using var tx = conn.BeginTransaction();
        // Deleting every line before inserting makes the save a full replace, in one transaction.
        // An empty or all-zero list leaves the dish with no recipe.
        Execute(conn, tx, "DELETE FROM DDINHLUONG WHERE DMATHANGID = @p0", dishProductExternalId.Trim());
        foreach (var line in lines.Where(line => line.QuantityPerUnit > 0m))
        {
            Execute(conn, tx, "INSERT INTO DDINHLUONG (ID, DMATHANGID, DVATTUID, SOLUONG, STATUS) VALUES (@p0, @p1, @p2, @p3, 30)",
                Guid.NewGuid().ToString("D").ToUpperInvariant(), dishProductExternalId.Trim(), line.IngredientProductExternalId.Trim(), line.QuantityPerUnit);
        }

        tx.Commit();
    }

    /// <summary>
    /// Upper bound for the readers' date filter that every stored date falls before; used when all
    /// movements are wanted.
    /// </summary>
    private static readonly DateTime EndOfTime = new(9999, 1, 1);

    private static void Execute(FbConnection conn, FbTransaction tx, string sql, params object[] values)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue($"@p{i}", values[i]);
        cmd.ExecuteNonQuery();
    }

    private static Dictionary<string, (int Mode, decimal MinStock)> ReadInventoryProducts(FbConnection conn)
    {
        var modes = new Dictionary<string, (int, decimal)>(StringComparer.OrdinalIgnoreCase);
        // With no table there are no settings, so every product reads mode 0 and minimum stock 0.
        if (!FirebirdMetadataCache.HasTable(conn, InventoryProductTable)) return modes;

        using var cmd = conn.CreateCommand();
        // TRIM makes the keys match trimmed product ids, and a later row with the same id
        // overwrites an earlier one.
        cmd.CommandText = $"SELECT TRIM(DMATHANGID), MODE, MIN_STOCK FROM {InventoryProductTable} WHERE STATUS = 30";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            modes[reader.GetString(0)] = (Convert.ToInt32(reader.GetValue(1)), Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture));
        }

        return modes;
    }

    /// <summary>Manual document lines dated before <paramref name="to"/>, oldest first.</summary>
    private static List<(string ProductId, DateTime Date, int Direction, decimal Quantity, decimal Price)> ReadManualLines(FbConnection conn, DateTime to)
    {
        var lines = new List<(string, DateTime, int, decimal, decimal)>();
        // Without either table there are no manual lines, and stock comes from sale movements
        // alone.
        if (!FirebirdMetadataCache.HasTable(conn, "TNHAPXUAT") || !FirebirdMetadataCache.HasTable(conn, "TNHAPXUATCHITIET")) return lines;

        // Each column is the first existing name from its list. Require throws when none exists,
        // while status and price columns are optional.
        var docId = Require(conn, "TNHAPXUAT", "ID", "AUTOID", "MANHAPXUAT");
        var direction = Require(conn, "TNHAPXUAT", "LAPHIEUNHAP");
        var docDate = DateExpression(conn, "nx", "TNHAPXUAT", "NGAYLAP", "NGAYNHAPXUAT", "NGAY", "NGAYTAO", "TIMECREATED", "CREATEDAT");
        var docStatus = FirstExistingColumn(conn, "TNHAPXUAT", "STATUS", "TRANGTHAI");
        var lineDoc = Require(conn, "TNHAPXUATCHITIET", "TNHAPXUATID", "NHAPXUATID", "DOCUMENTID");
        var lineProduct = Require(conn, "TNHAPXUATCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID");
        var lineQuantity = Require(conn, "TNHAPXUATCHITIET", "SOLUONG", "SL");
        var linePrice = FirstExistingColumn(conn, "TNHAPXUATCHITIET", "DONGIA", "GIANHAP", "GIA");
        var lineStatus = FirstExistingColumn(conn, "TNHAPXUATCHITIET", "STATUS", "TRANGTHAI");

        using var cmd = conn.CreateCommand();
        // Ids are cast to VARCHAR(100) on both sides so the join works whatever type each id
        // column has. ORDER BY 2 sorts by date, oldest first, which the last-price logic depends
        // on. A missing status column drops its filter, and a missing price column reads as 0.
        cmd.CommandText = $"""
            SELECT CAST(ct.{lineProduct} AS VARCHAR(100)), {docDate}, nx.{direction},
                   COALESCE(ct.{lineQuantity}, 0), {(linePrice is null ? "0" : $"COALESCE(ct.{linePrice}, 0)")}
            FROM TNHAPXUATCHITIET ct
            JOIN TNHAPXUAT nx ON CAST(nx.{docId} AS VARCHAR(100)) = CAST(ct.{lineDoc} AS VARCHAR(100))
            WHERE nx.{direction} IN (30, 20)
              AND {docDate} < @to
              {(docStatus is null ? string.Empty : $"AND nx.{docStatus} = 30")}
              {(lineStatus is null ? string.Empty : $"AND ct.{lineStatus} = 30")}
            ORDER BY 2
            """;
        cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lines.Add((reader.GetString(0).Trim(), reader.GetDateTime(1), Convert.ToInt32(reader.GetValue(2)),
                Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture), Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture)));
        }

        return lines;
    }

    /// <summary>Sale movements (positive out, negative returned) dated before <paramref name="to"/>.</summary>
    private static List<(string ProductId, DateTime Date, decimal Quantity)> ReadSaleMovements(FbConnection conn, DateTime to)
    {
        var movements = new List<(string, DateTime, decimal)>();
        // With no TXUATVATTU table there are no sale movements.
        if (!FirebirdMetadataCache.HasTable(conn, "TXUATVATTU")) return movements;

        var product = Require(conn, "TXUATVATTU", "DMATHANGID", "MAMATHANG", "MATHANGID");
        var quantity = Require(conn, "TXUATVATTU", "SOLUONG", "SL");
        var date = DateExpression(conn, "xv", "TXUATVATTU", "TIMECREATED", "NGAYTAO", "CREATEDAT");
        var status = FirstExistingColumn(conn, "TXUATVATTU", "STATUS", "TRANGTHAI");

        using var cmd = conn.CreateCommand();
        // There is no ORDER BY because callers only add these rows up.
        cmd.CommandText = $"""
            SELECT CAST(xv.{product} AS VARCHAR(100)), {date}, COALESCE(xv.{quantity}, 0)
            FROM TXUATVATTU xv
            WHERE {date} < @to
              {(status is null ? string.Empty : $"AND xv.{status} = 30")}
            """;
        cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            movements.Add((reader.GetString(0).Trim(), reader.GetDateTime(1), Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture)));
        }

        return movements;
    }

    /// <summary>The row's date column; a layout without one dates every row at the start of time, in opening stock.</summary>
    private static string DateExpression(FbConnection conn, string alias, string table, params string[] candidates)
    {
        // A null date also falls back to 1900-01-01, which puts the row in opening stock for any
        // real business day.
        var column = FirstExistingColumn(conn, table, candidates);
        return column is null
            ? "CAST('1900-01-01' AS TIMESTAMP)"
            : $"COALESCE(CAST({alias}.{column} AS TIMESTAMP), CAST('1900-01-01' AS TIMESTAMP))";
    }

    /// <summary>
    /// The error message names only the first candidate.
    /// </summary>
    private static string Require(FbConnection conn, string table, params string[] candidates) =>
        FirstExistingColumn(conn, table, candidates)
        ?? throw new InvalidOperationException($"DB không đúng phiên bản: {table} thiếu cột {candidates[0]}.");

    /// <summary>
    /// Candidates are tried in order, and the first one that exists wins.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] candidates) =>
        candidates.FirstOrDefault(column => FirebirdMetadataCache.HasColumn(conn, table, column));
}
