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
    private const string InventoryProductTable = "WELMEDEX_INVENTORY_PRODUCT";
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
        var from = businessDate.Date;
        var to = from.AddDays(1);
        var products = new ProductRepository(_factory).GetByCategory(0);

        using var conn = _factory.CreateConnection();
        var modes = ReadInventoryProducts(conn);
        var rows = new Dictionary<string, InventoryTodayStockSummary>(StringComparer.OrdinalIgnoreCase);
        InventoryTodayStockSummary Row(string productId) =>
            rows.TryGetValue(productId, out var row) ? row : rows[productId] = new InventoryTodayStockSummary { ProductExternalId = productId };

        var categoryConfigured = FirebirdMetadataCache.HasTable(conn, "WELMEDEX_CATEGORY_CONFIG");
        foreach (var product in products)
        {
            modes.TryGetValue(product.ExternalId, out var setting);
            if (categoryConfigured ? product.CategoryInventoryEnabled : setting.Mode != 0)
            {
                Row(product.ExternalId);
            }
        }

        foreach (var (productId, date, direction, quantity, price) in ReadManualLines(conn, to))
        {
            var row = Row(productId);
            var signed = direction == 30 ? quantity : -quantity;
            if (date < from) row.OpeningStock += signed;
            else if (direction == 30) row.ImportQuantity += quantity;
            else row.ManualExportQuantity += quantity;
            if (direction == 30 && price > 0m) row.LastImportPrice = price;
        }

        foreach (var (productId, date, quantity) in ReadSaleMovements(conn, to))
        {
            var row = Row(productId);
            if (date < from) row.OpeningStock -= quantity;
            else row.SalesExportQuantity += quantity;
        }

        var byId = products.ToDictionary(product => product.ExternalId, StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.Values)
        {
            if (byId.TryGetValue(row.ProductExternalId, out var product))
            {
                row.ProductName = product.Name;
                row.UnitName = product.UnitName;
                if (row.LastImportPrice <= 0m) row.LastImportPrice = product.ImportPrice;
            }

            row.MinStock = modes.TryGetValue(row.ProductExternalId, out var setting) ? setting.MinStock : 0m;
            row.TotalExportQuantity = row.ManualExportQuantity + row.SalesExportQuantity;
            row.ClosingStock = row.OpeningStock + row.ImportQuantity - row.TotalExportQuantity;
        }

        return rows.Values
            .Where(row => byId.ContainsKey(row.ProductExternalId))
            .OrderBy(row => row.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static Dictionary<string, (int Mode, decimal MinStock)> ReadInventoryProducts(FbConnection conn)
    {
        var modes = new Dictionary<string, (int, decimal)>(StringComparer.OrdinalIgnoreCase);
        if (!FirebirdMetadataCache.HasTable(conn, InventoryProductTable)) return modes;

        using var cmd = conn.CreateCommand();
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
        if (!FirebirdMetadataCache.HasTable(conn, "TNHAPXUAT") || !FirebirdMetadataCache.HasTable(conn, "TNHAPXUATCHITIET")) return lines;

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
        if (!FirebirdMetadataCache.HasTable(conn, "TXUATVATTU")) return movements;

        var product = Require(conn, "TXUATVATTU", "DMATHANGID", "MAMATHANG", "MATHANGID");
        var quantity = Require(conn, "TXUATVATTU", "SOLUONG", "SL");
        var date = DateExpression(conn, "xv", "TXUATVATTU", "TIMECREATED", "NGAYTAO", "CREATEDAT");
        var status = FirstExistingColumn(conn, "TXUATVATTU", "STATUS", "TRANGTHAI");

        using var cmd = conn.CreateCommand();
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
        var column = FirstExistingColumn(conn, table, candidates);
        return column is null
            ? "CAST('1900-01-01' AS TIMESTAMP)"
            : $"COALESCE(CAST({alias}.{column} AS TIMESTAMP), CAST('1900-01-01' AS TIMESTAMP))";
    }

    private static string Require(FbConnection conn, string table, params string[] candidates) =>
        FirstExistingColumn(conn, table, candidates)
        ?? throw new InvalidOperationException($"DB không đúng phiên bản: {table} thiếu cột {candidates[0]}.");

    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] candidates) =>
        candidates.FirstOrDefault(column => FirebirdMetadataCache.HasColumn(conn, table, column));
}
