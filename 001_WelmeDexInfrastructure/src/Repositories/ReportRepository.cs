/*
 * Builds sales reports and invoice views from the TDONHANG order table and its TDONHANGCHITIET
 * detail lines in a Firebird database, and soft-cancels invoices. Each public method opens its own
 * connection from the factory and resolves the real column names by probing ordered candidate
 * lists through FirebirdMetadataCache. It then assembles SQL text from those names, so the same
 * code can read databases whose columns differ. Shared helpers apply the same filters everywhere:
 * paid flag 1 or 30, status 30 when a STATUS column exists, and a report date built from end time,
 * then business date, then creation time. Reader rows become model objects, with NULLs mapped to
 * empty strings, zero or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Repositories;

/// <summary>
/// Holds no per-call state beyond the factory. Every public method resolves the schema again on its
/// own connection and disposes that connection before returning.
/// </summary>
public sealed class ReportRepository : IReportRepository
{
    /// <summary>
    /// Source of connections. Each method creates one connection, uses it for schema probing and
    /// queries, and disposes it at the end of the method.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public ReportRepository(DbConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Fills the dashboard figures for the day and the month containing today, using three commands
    /// on one connection. Only today's date part matters. A call at 14:30 on the 15th gives a day
    /// window from the 15th at 00:00 up to, but not including, the 16th at 00:00. The month window
    /// runs from the 1st up to the 1st of the next month.
    /// </summary>
    public OverviewStats GetOverview(DateTime today)
    {
        using var conn = _factory.CreateConnection();
        // Both schemas are needed here, because the top-product query joins the detail table to
        // the order table.
        var schema = ResolveOrderSchema(conn);
        var detailSchema = ResolveDetailSchema(conn);
        var reportDateSql = ReportDateSql(schema);

        var todayFrom = today.Date;
        var todayTo = todayFrom.AddDays(1);
        var monthFrom = new DateTime(today.Year, today.Month, 1);
        var monthTo = monthFrom.AddMonths(1);

        var stats = new OverviewStats();

        // Counts today's qualifying orders and sums their totals; COALESCE makes the sum 0 instead
        // of NULL when no order matches.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                $"SELECT COUNT(*), COALESCE(SUM(dh.{schema.TotalColumn}), 0)\n" +
                $"FROM TDONHANG dh\n" +
                $"WHERE {PaidFilterSql(schema)}\n" +
                $"  {OrderStatusFilterSql(schema)}\n" +
                $"  AND {reportDateSql} >= @from\n" +
                $"  AND {reportDateSql} < @to";
            cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = todayFrom;
            cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = todayTo;
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                stats.TodayOrders = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                stats.TodayRevenue = r.IsDBNull(1) ? 0 : r.GetDecimal(1);
            }
        }

        // Same query as the day figures, run over the month window, so the month figures include
        // today's orders.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                $"SELECT COUNT(*), COALESCE(SUM(dh.{schema.TotalColumn}), 0)\n" +
                $"FROM TDONHANG dh\n" +
                $"WHERE {PaidFilterSql(schema)}\n" +
                $"  {OrderStatusFilterSql(schema)}\n" +
                $"  AND {reportDateSql} >= @from\n" +
                $"  AND {reportDateSql} < @to";
            cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = monthFrom;
            cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = monthTo;
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                stats.MonthOrders = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                stats.MonthRevenue = r.IsDBNull(1) ? 0 : r.GetDecimal(1);
            }
        }

        // Picks the product name with the largest summed quantity today. Only non-cancelled lines
        // count, when the detail table has a status column. FIRST 1 keeps just the leading group,
        // and ties between equal sums have no defined winner.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText =
                $"SELECT FIRST 1 ct.{detailSchema.ProductNameColumn}\n" +
                $"FROM TDONHANGCHITIET ct\n" +
                $"JOIN TDONHANG dh ON dh.{schema.IdColumn} = ct.{detailSchema.OrderIdColumn}\n" +
                $"WHERE {PaidFilterSql(schema)}\n" +
                $"  {OrderStatusFilterSql(schema)}\n" +
                $"  {DetailStatusFilterSql(detailSchema)}\n" +
                $"  AND {reportDateSql} >= @from\n" +
                $"  AND {reportDateSql} < @to\n" +
                $"GROUP BY ct.{detailSchema.ProductNameColumn}\n" +
                $"ORDER BY SUM(ct.{detailSchema.QuantityColumn}) DESC";
            cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = todayFrom;
            cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = todayTo;
            // ExecuteScalar yields null when no group exists, which leaves TopProductToday null; a
            // found name is converted invariantly and trimmed of padding.
            var value = cmd.ExecuteScalar();
            stats.TopProductToday = value == null
                ? null
                : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        }

        // The average uses today's figures only. For example, 4 orders with revenue 200 give 50,
        // and zero orders give 0 instead of dividing by zero.
        stats.AvgOrderValue = stats.TodayOrders == 0
            ? 0
            : stats.TodayRevenue / stats.TodayOrders;

        return stats;
    }

    /// <summary>
    /// Returns one row per calendar day that has at least one qualifying order in [from, to),
    /// ordered by date. Days without sales are absent rather than present with zero, so callers
    /// that chart a continuous range must fill gaps themselves.
    /// </summary>
    public IReadOnlyList<DailyRevenue> GetDailyRevenue(DateTime from, DateTime to)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveOrderSchema(conn);
        var reportDateSql = ReportDateSql(schema);
        using var cmd = conn.CreateCommand();
        // The report date is cast to DATE both in the select list and in GROUP BY, so orders at
        // different times on one day fall into the same group. The grouping expression must match
        // the selected one exactly.
        cmd.CommandText =
            $"SELECT\n" +
            $"    CAST({reportDateSql} AS DATE) AS NGAY,\n" +
            $"    COUNT(*) AS SODON,\n" +
            $"    COALESCE(SUM(dh.{schema.TotalColumn}), 0) AS DOANHTHU\n" +
            $"FROM TDONHANG dh\n" +
            $"WHERE {PaidFilterSql(schema)}\n" +
            $"  {OrderStatusFilterSql(schema)}\n" +
            $"  AND {reportDateSql} >= @from\n" +
            $"  AND {reportDateSql} < @to\n" +
            $"GROUP BY CAST({reportDateSql} AS DATE)\n" +
            $"ORDER BY NGAY";
        cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = from;
        cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to;

        var list = new List<DailyRevenue>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DailyRevenue
            {
                Date = r.GetDateTime(0),
                OrderCount = r.IsDBNull(1) ? 0 : r.GetInt32(1),
                Revenue = r.IsDBNull(2) ? 0 : r.GetDecimal(2),
            });

        return list;
    }

    /// <summary>
    /// Lists best-selling products in [from, to) by quantity, limited to a number of rows. It first
    /// tries a query enriched with category and unit names. If Firebird rejects that query, it
    /// repeats it without those joins.
    /// </summary>
    public IReadOnlyList<ProductSales> GetTopProducts(DateTime from, DateTime to, int top = 20)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveOrderSchema(conn);
        var detailSchema = ResolveDetailSchema(conn);
        var reportDateSql = ReportDateSql(schema);
        // Clamps the row limit to at least 1. A top of 0 or -5 yields ROWS 1, so the interpolated
        // ROWS clause always receives a positive integer.
        var take = Math.Max(1, top);

        try
        {
            var productSchema = ResolveProductSchema(conn);
            var categorySchema = ResolveCategorySchema(conn);
            var unitSchema = ResolveUnitSchema(conn);
            // The unit join needs all three names. Without them, unitSelect becomes a literal
            // empty string and no DDONVITINH join is emitted.
            var hasUnitJoin = productSchema.UnitIdColumn != null && unitSchema.IdColumn != null && unitSchema.NameColumn != null;
            var unitJoin = hasUnitJoin
                ? $"LEFT JOIN DDONVITINH dvt ON CAST(dvt.{unitSchema.IdColumn} AS VARCHAR(100)) = CAST(m.{productSchema.UnitIdColumn} AS VARCHAR(100))"
                : string.Empty;
            var unitSelect = hasUnitJoin ? $"COALESCE(dvt.{unitSchema.NameColumn}, '')" : "''";

            using var cmd = conn.CreateCommand();
            // Keys are cast to VARCHAR(100) on both sides of each join, so a numeric key and a
            // character key holding the same value still match. GROUP BY repeats unitSelect
            // because the selected unit expression must be grouped too.
            cmd.CommandText =
                $"SELECT\n" +
                $"    ct.{detailSchema.ProductNameColumn},\n" +
                $"    COALESCE(n.{categorySchema.NameColumn}, ''),\n" +
                $"    {unitSelect},\n" +
                $"    SUM(ct.{detailSchema.QuantityColumn}) AS TONGSL,\n" +
                $"    SUM(ct.{detailSchema.QuantityColumn} * ct.{detailSchema.UnitPriceColumn}) AS DOANHTHU\n" +
                $"FROM TDONHANGCHITIET ct\n" +
                $"JOIN TDONHANG dh ON dh.{schema.IdColumn} = ct.{detailSchema.OrderIdColumn}\n" +
                $"LEFT JOIN DMATHANG m ON CAST(m.{productSchema.IdColumn} AS VARCHAR(100)) = CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100))\n" +
                $"LEFT JOIN DNHOMMATHANG n ON CAST(n.{categorySchema.KeyColumn} AS VARCHAR(100)) = CAST(m.{productSchema.CategoryIdColumn} AS VARCHAR(100))\n" +
                $"{unitJoin}\n" +
                $"WHERE {PaidFilterSql(schema)}\n" +
                $"  {OrderStatusFilterSql(schema)}\n" +
                $"  {DetailStatusFilterSql(detailSchema)}\n" +
                $"  AND {reportDateSql} >= @from\n" +
                $"  AND {reportDateSql} < @to\n" +
                $"GROUP BY ct.{detailSchema.ProductNameColumn}, n.{categorySchema.NameColumn}, {unitSelect}\n" +
                $"ORDER BY TONGSL DESC\n" +
                $"ROWS {take}";
            cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = from;
            cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to;

            return ReadProductSales(cmd);
        }
        catch (FbException)
        {
            using var cmd = conn.CreateCommand();
            // Keeps the same five-column order as the enriched query, because ReadProductSales
            // reads by position.
            cmd.CommandText =
                $"SELECT\n" +
                $"    ct.{detailSchema.ProductNameColumn},\n" +
                $"    '' AS CATEGORYNAME,\n" +
                $"    '' AS UNITNAME,\n" +
                $"    SUM(ct.{detailSchema.QuantityColumn}) AS TONGSL,\n" +
                $"    SUM(ct.{detailSchema.QuantityColumn} * ct.{detailSchema.UnitPriceColumn}) AS DOANHTHU\n" +
                $"FROM TDONHANGCHITIET ct\n" +
                $"JOIN TDONHANG dh ON dh.{schema.IdColumn} = ct.{detailSchema.OrderIdColumn}\n" +
                $"WHERE {PaidFilterSql(schema)}\n" +
                $"  {OrderStatusFilterSql(schema)}\n" +
                $"  {DetailStatusFilterSql(detailSchema)}\n" +
                $"  AND {reportDateSql} >= @from\n" +
                $"  AND {reportDateSql} < @to\n" +
                $"GROUP BY ct.{detailSchema.ProductNameColumn}\n" +
                $"ORDER BY TONGSL DESC\n" +
                $"ROWS {take}";
            cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = from;
            cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to;

            return ReadProductSales(cmd);
        }
    }

    /// <summary>
    /// Lists qualifying orders in [from, to), newest first, with table name, cashier name, line
    /// count and total. An optional search narrows the list by table name or order id.
    /// </summary>
    public IReadOnlyList<OrderSummary> GetOrderHistory(DateTime from, DateTime to, string? search = null)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveOrderSchema(conn);
        var detailSchema = ResolveDetailSchema(conn);
        var userSchema = ResolveUserSchema(conn);
        var tableSchema = ResolveTableSchema(conn);
        var reportDateSql = ReportDateSql(schema);
        // The table and cashier joins are added only when both sides of each join and the name
        // column were found. Otherwise the matching select column is the literal '' and the join
        // text is empty.
        var hasTableJoin = schema.TableIdColumn != null && tableSchema.IdColumn != null && tableSchema.NameColumn != null;
        var hasCashierJoin = schema.UserIdColumn != null && userSchema.IdColumn != null && userSchema.DisplayNameColumn != null;
        var tableJoin = hasTableJoin
            ? $"LEFT JOIN DBAN b ON CAST(b.{tableSchema.IdColumn} AS VARCHAR(100)) = CAST(dh.{schema.TableIdColumn} AS VARCHAR(100))"
            : string.Empty;
        var cashierJoin = hasCashierJoin
            ? $"LEFT JOIN SUSER u ON u.{userSchema.IdColumn} = dh.{schema.UserIdColumn}"
            : string.Empty;
        var tableNameSelect = hasTableJoin
            ? $"COALESCE(b.{tableSchema.NameColumn}, '')"
            : "''";
        var cashierNameSelect = hasCashierJoin
            ? $"COALESCE(u.{userSchema.DisplayNameColumn}, '')"
            : "''";
        // A blank or whitespace search adds no filter. Otherwise the filter matches a substring of
        // the table name, when that join exists, or of the order id cast to text. Both sides are
        // upper-cased, so "ban" and "BAN" match alike.
        var searchFilter = string.IsNullOrWhiteSpace(search)
            ? string.Empty
            : hasTableJoin
                ? $"AND (UPPER(COALESCE(b.{tableSchema.NameColumn}, '')) CONTAINING UPPER(@search) OR UPPER(CAST(dh.{schema.IdColumn} AS VARCHAR(100))) CONTAINING UPPER(@search))"
                : $"AND UPPER(CAST(dh.{schema.IdColumn} AS VARCHAR(100))) CONTAINING UPPER(@search)";

        using var cmd = conn.CreateCommand();
        // The SOMON subquery counts the order's detail lines and skips lines whose status is not
        // 30 when that column exists. It yields 0, not NULL, for an order without lines.
        cmd.CommandText =
            $"SELECT\n" +
            $"    CAST(dh.{schema.IdColumn} AS VARCHAR(100)),\n" +
            $"    {tableNameSelect} AS TENBAN,\n" +
            $"    {reportDateSql} AS NGAYBAOCAO,\n" +
            $"    {cashierNameSelect} AS THUNGAN,\n" +
            $"    (\n" +
            $"        SELECT COUNT(*)\n" +
            $"        FROM TDONHANGCHITIET ct\n" +
            $"        WHERE ct.{detailSchema.OrderIdColumn} = dh.{schema.IdColumn}\n" +
            $"        {DetailStatusFilterSql(detailSchema)}\n" +
            $"    ) AS SOMON,\n" +
            $"    dh.{schema.TotalColumn}\n" +
            $"FROM TDONHANG dh\n" +
            $"{tableJoin}\n" +
            $"{cashierJoin}\n" +
            $"WHERE {PaidFilterSql(schema)}\n" +
            $"  {OrderStatusFilterSql(schema)}\n" +
            $"  AND {reportDateSql} >= @from\n" +
            $"  AND {reportDateSql} < @to\n" +
            $"  {searchFilter}\n" +
            $"ORDER BY {reportDateSql} DESC";
        cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = from;
        cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to;
        // The @search parameter is added under the same condition that put it into the SQL, so the
        // text and its parameters stay in step. The value is trimmed before use.
        if (!string.IsNullOrWhiteSpace(search))
            cmd.Parameters.Add("@search", FbDbType.VarChar).Value = search.Trim();

        var list = new List<OrderSummary>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new OrderSummary
            {
                OrderId = r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim(),
                TableName = r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim(),
                CreatedAt = r.GetDateTime(2),
                CashierName = r.IsDBNull(3) ? string.Empty : r.GetString(3).Trim(),
                ItemCount = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                Total = r.IsDBNull(5) ? 0 : r.GetDecimal(5),
            });

        return list;
    }

    /// <summary>
    /// Returns the detail lines of one order, in line id order. The id is compared as VARCHAR(100)
    /// text and is passed as given, without trimming.
    /// </summary>
    public IReadOnlyList<OrderLine> GetOrderLines(string orderId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveDetailSchema(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"SELECT\n" +
            $"    CAST(ct.{schema.IdColumn} AS VARCHAR(100)),\n" +
            $"    CAST(ct.{schema.OrderIdColumn} AS VARCHAR(100)),\n" +
            $"    CAST(ct.{schema.ProductIdColumn} AS VARCHAR(100)),\n" +
            $"    ct.{schema.ProductNameColumn},\n" +
            $"    ct.{schema.QuantityColumn},\n" +
            $"    ct.{schema.UnitPriceColumn},\n" +
            $"    {schema.NoteColumnSql}\n" +
            $"FROM TDONHANGCHITIET ct\n" +
            $"WHERE CAST(ct.{schema.OrderIdColumn} AS VARCHAR(100)) = @orderId\n" +
            $"  {DetailStatusFilterSql(schema)}\n" +
            $"ORDER BY ct.{schema.IdColumn}";
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;

        var list = new List<OrderLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new OrderLine
            {
                Id = r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim(),
                OrderId = r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim(),
                ProductId = r.IsDBNull(2) ? string.Empty : r.GetString(2).Trim(),
                ProductName = r.IsDBNull(3) ? string.Empty : r.GetString(3).Trim(),
                Quantity = r.IsDBNull(4) ? 0 : Convert.ToDecimal(r.GetValue(4), CultureInfo.InvariantCulture),
                UnitPrice = r.IsDBNull(5) ? 0 : r.GetDecimal(5),
                Note = r.IsDBNull(6) ? null : r.GetString(6).Trim(),
            });

        return list;
    }

    /// <summary>
    /// Lists paid, non-cancelled invoices with table, cashier and customer details. Each of the two
    /// bounds is optional. A missing from or to drops that filter and its parameter, so passing
    /// both as null returns every qualifying invoice.
    /// </summary>
    public IReadOnlyList<InvoiceSummary> GetInvoices(DateTime? from, DateTime? to)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveOrderSchema(conn);
        var userSchema = ResolveUserSchema(conn);
        var tableSchema = ResolveTableSchema(conn);
        var hasTableJoin = schema.TableIdColumn != null && tableSchema.IdColumn != null && tableSchema.NameColumn != null;
        // Returns the preferred cashier column, or null. When it is null, the cashier join is
        // skipped and the name is the literal ''.
        var cashierIdSql = GetCashierIdSql(schema);
        var hasCashierJoin = cashierIdSql != null && userSchema.IdColumn != null && userSchema.DisplayNameColumn != null;
        // Customer name, phone, address and note come from WELMEDEX_RETAIL_ORDER_INFO only when
        // that table exists. Otherwise each of these columns is the literal ''.
        var hasOrderInfo = HasTable(conn, "WELMEDEX_RETAIL_ORDER_INFO");
        var tableJoin = hasTableJoin
            ? $"LEFT JOIN DBAN b ON CAST(b.{tableSchema.IdColumn} AS VARCHAR(100)) = CAST(dh.{schema.TableIdColumn} AS VARCHAR(100))"
            : string.Empty;
        var cashierJoin = hasCashierJoin
            ? $"LEFT JOIN SUSER u ON CAST(u.{userSchema.IdColumn} AS VARCHAR(100)) = CAST({cashierIdSql} AS VARCHAR(100))"
            : string.Empty;
        var orderInfoJoin = hasOrderInfo
            ? $"LEFT JOIN WELMEDEX_RETAIL_ORDER_INFO roi ON CAST(roi.ORDER_ID AS VARCHAR(100)) = CAST(dh.{schema.IdColumn} AS VARCHAR(100))"
            : string.Empty;
        var tableNameSelect = hasTableJoin ? $"COALESCE(b.{tableSchema.NameColumn}, '')" : "''";
        var cashierNameSelect = hasCashierJoin ? $"COALESCE(u.{userSchema.DisplayNameColumn}, '')" : "''";
        var customerNameSelect = hasOrderInfo ? "COALESCE(roi.CUSTOMER_NAME, '')" : "''";
        var customerPhoneSelect = hasOrderInfo ? "COALESCE(roi.CUSTOMER_PHONE, '')" : "''";
        var customerAddressSelect = hasOrderInfo ? "COALESCE(roi.CUSTOMER_ADDRESS, '')" : "''";
        var noteSelect = hasOrderInfo ? "COALESCE(roi.NOTE, '')" : "''";
        // A missing discount column becomes a NUMERIC zero and a missing end column becomes a
        // typed NULL timestamp, so the twelve result columns keep fixed positions for the reader.
        var discountSelect = schema.DiscountColumn == null
            ? "CAST(0 AS NUMERIC(18,2))"
            : $"COALESCE(dh.{schema.DiscountColumn}, 0)";
        var endTimeSelect = schema.EndAtColumn == null ? "CAST(NULL AS TIMESTAMP)" : $"dh.{schema.EndAtColumn}";
        var businessDateSql = ReportDateSql(schema);
        var fromFilter = from.HasValue ? $"AND {businessDateSql} >= @from" : string.Empty;
        var toFilter = to.HasValue ? $"AND {businessDateSql} < @to" : string.Empty;

        using var cmd = conn.CreateCommand();
        // Orders by business date, then by creation time, both descending, so invoices on the same
        // day appear newest first.
        cmd.CommandText =
            $"SELECT\n" +
            $"    CAST(dh.{schema.IdColumn} AS VARCHAR(100)),\n" +
            $"    {tableNameSelect} AS TENBAN,\n" +
            $"    {discountSelect} AS GIAMGIA,\n" +
            $"    dh.{schema.TotalColumn} AS TONGTIEN,\n" +
            $"    dh.{schema.CreatedAtColumn} AS GIOVAO,\n" +
            $"    {endTimeSelect} AS GIORA,\n" +
            $"    {businessDateSql} AS NGAY,\n" +
            $"    {cashierNameSelect} AS THUNGAN,\n" +
            $"    {customerNameSelect} AS CUSTOMER_NAME,\n" +
            $"    {customerPhoneSelect} AS CUSTOMER_PHONE,\n" +
            $"    {customerAddressSelect} AS CUSTOMER_ADDRESS,\n" +
            $"    {noteSelect} AS ORDER_NOTE\n" +
            $"FROM TDONHANG dh\n" +
            $"{tableJoin}\n" +
            $"{cashierJoin}\n" +
            $"{orderInfoJoin}\n" +
            $"WHERE {PaidFilterSql(schema)}\n" +
            $"  {OrderStatusFilterSql(schema)}\n" +
            $"  {fromFilter}\n" +
            $"  {toFilter}\n" +
            $"ORDER BY {businessDateSql} DESC, dh.{schema.CreatedAtColumn} DESC";
        if (from.HasValue) cmd.Parameters.Add("@from", FbDbType.TimeStamp).Value = from.Value;
        if (to.HasValue) cmd.Parameters.Add("@to", FbDbType.TimeStamp).Value = to.Value;

        var list = new List<InvoiceSummary>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new InvoiceSummary
            {
                OrderId = r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim(),
                TableName = r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim(),
                Discount = r.IsDBNull(2) ? 0 : Convert.ToDecimal(r.GetValue(2), CultureInfo.InvariantCulture),
                Total = r.IsDBNull(3) ? 0 : Convert.ToDecimal(r.GetValue(3), CultureInfo.InvariantCulture),
                StartTime = r.GetDateTime(4),
                EndTime = r.IsDBNull(5) ? null : r.GetDateTime(5),
                BusinessDate = r.GetDateTime(6),
                CashierName = r.IsDBNull(7) ? string.Empty : r.GetString(7).Trim(),
                CustomerName = r.IsDBNull(8) ? string.Empty : r.GetString(8).Trim(),
                CustomerPhone = r.IsDBNull(9) ? string.Empty : r.GetString(9).Trim(),
                CustomerAddress = r.IsDBNull(10) ? string.Empty : r.GetString(10).Trim(),
                OrderNote = r.IsDBNull(11) ? string.Empty : r.GetString(11).Trim(),
            });

        return list;
    }

    /// <summary>
    /// Soft-cancels a paid invoice in one transaction. It locks the order row, checks its flags,
    /// restores inventory movements, sets status to 0, optionally stamps the modification time and
    /// appends a note, and bumps the cloud sync record. Any failure rolls the whole transaction
    /// back and rethrows.
    /// </summary>
    public void CancelInvoice(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            throw new InvalidOperationException("Vui lòng chọn hóa đơn cần hủy.");

        using var conn = _factory.CreateConnection();
        var schema = ResolveOrderSchema(conn);
        // Cancelling is done by setting the status column to 0, so a database without that column
        // is refused before any transaction starts.
        if (schema.StatusColumn == null)
            throw new InvalidOperationException("DB không có cột STATUS trong TDONHANG nên không thể hủy mềm hóa đơn an toàn.");

        using var transaction = conn.BeginTransaction();
        try
        {
            // The braces dispose the reader before later commands run on the same connection and
            // transaction.
            using (var checkCmd = conn.CreateCommand())
            {
                checkCmd.Transaction = transaction;
                // WITH LOCK takes a row lock inside this transaction. A second cancel of the same
                // order in another transaction must wait or fail on that row instead of passing
                // the checks too.
                checkCmd.CommandText =
                    $"SELECT {schema.PaidColumn}, {schema.StatusColumn}\n" +
                    $"FROM TDONHANG\n" +
                    $"WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @orderId\n" +
                    $"WITH LOCK";
                checkCmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId.Trim();
                using var r = checkCmd.ExecuteReader();
                if (!r.Read())
                    throw new InvalidOperationException("Không tìm thấy hóa đơn cần hủy.");
                var paid = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                // A NULL status is treated as 30, so it passes the active check. The order of
                // checks means an already-cancelled invoice reports the status message even if its
                // paid flag is also wrong.
                var status = r.IsDBNull(1) ? 30 : Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture);
                if (status != 30)
                    throw new InvalidOperationException("Hóa đơn này đã bị hủy hoặc không còn hiệu lực.");
                if (paid != 1 && paid != 30)
                    throw new InvalidOperationException("Chỉ được hủy hóa đơn đã thanh toán.");
            }

            var updates = new List<string> { $"{schema.StatusColumn} = 0" };
            if (schema.ModifiedAtColumn != null) updates.Add($"{schema.ModifiedAtColumn} = @now");
            // Appends the cancel note on a new line, using ASCII_CHAR(10). If the old note is
            // NULL, "NULL || newline" is NULL, COALESCE turns it into '', and the note becomes
            // just the cancel text. If the old note is "x", it becomes "x", a line break, then the
            // cancel text.
            if (schema.NoteColumn != null) updates.Add($"{schema.NoteColumn} = COALESCE({schema.NoteColumn} || ASCII_CHAR(10), '') || @cancelNote");
            // Runs on the same connection and transaction before the status update, so restored
            // stock is committed or rolled back together with the cancel.
            InventorySalesMovementService.RestoreSaleMovements(conn, transaction, orderId.Trim());

            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText =
                $"UPDATE TDONHANG\n" +
                $"SET {string.Join(", ", updates)}\n" +
                $"WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @orderId";
            cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId.Trim();
            if (schema.ModifiedAtColumn != null) cmd.Parameters.Add("@now", FbDbType.TimeStamp).Value = DateTime.Now;
            // The note text embeds the local time formatted as day/month/year hour:minute. @now
            // and this text each read DateTime.Now separately.
            if (schema.NoteColumn != null) cmd.Parameters.Add("@cancelNote", FbDbType.VarChar).Value = $"Hủy hóa đơn lúc {DateTime.Now:dd/MM/yyyy HH:mm}";
            cmd.ExecuteNonQuery();
            // Passes "cancelled" as the sync status. This write is part of the transaction, so a
            // rollback also undoes the sync bump.
            TryUpsertCloudSyncVersion(conn, transaction, orderId.Trim(), "cancelled");
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns the printable lines of one order, adding the unit name and product type from the
    /// product tables when their columns can be found. As in GetOrderLines, the id is matched as
    /// text without trimming.
    /// </summary>
    public IReadOnlyList<InvoiceLine> GetInvoiceLines(string orderId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveDetailSchema(conn);
        var productSchema = ResolveProductSchema(conn);
        var unitSchema = ResolveUnitSchema(conn);
        // The product id lookup has no default, unlike the name and category columns, so it can be
        // null. In that case neither the product join nor the unit join is built.
        var hasProductJoin = productSchema.IdColumn != null;
        var hasUnitJoin = hasProductJoin && productSchema.UnitIdColumn != null && unitSchema.IdColumn != null && unitSchema.NameColumn != null;
        var productJoin = hasProductJoin
            ? $"LEFT JOIN DMATHANG mh ON CAST(mh.{productSchema.IdColumn} AS VARCHAR(100)) = CAST(ct.{schema.ProductIdColumn} AS VARCHAR(100))"
            : string.Empty;
        var unitJoin = hasUnitJoin
            ? $"LEFT JOIN DDONVITINH dvt ON CAST(dvt.{unitSchema.IdColumn} AS VARCHAR(100)) = CAST(mh.{productSchema.UnitIdColumn} AS VARCHAR(100))"
            : string.Empty;
        var unitSelect = hasUnitJoin ? $"COALESCE(dvt.{unitSchema.NameColumn}, '')" : "''";
        // Product type is probed only when the product join exists, because mh would otherwise be
        // undefined. When the column is missing, the SQL literal 1 stands in.
        var productTypeColumn = hasProductJoin
            ? FirstExistingColumn(conn, "DMATHANG", "LOAISANPHAM", "PRODUCTTYPE", "LOAI")
            : null;
        var productTypeSelect = productTypeColumn == null
            ? "1"
            : $"COALESCE(mh.{productTypeColumn}, 1)";
        // A missing stored line total is computed in SQL as quantity × unit price. For example, 3
        // × 25 gives 75.
        var lineTotalSelect = schema.LineTotalColumn == null
            ? $"ct.{schema.QuantityColumn} * ct.{schema.UnitPriceColumn}"
            : $"ct.{schema.LineTotalColumn}";

        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"SELECT\n" +
            $"    CAST(ct.{schema.IdColumn} AS VARCHAR(100)),\n" +
            $"    CAST(ct.{schema.OrderIdColumn} AS VARCHAR(100)),\n" +
            $"    CAST(ct.{schema.ProductIdColumn} AS VARCHAR(100)),\n" +
            $"    ct.{schema.ProductNameColumn},\n" +
            $"    ct.{schema.QuantityColumn},\n" +
            $"    {unitSelect} AS DONVITINH,\n" +
            $"    ct.{schema.UnitPriceColumn},\n" +
            $"    {lineTotalSelect} AS THANHTIEN,\n" +
            $"    {schema.NoteColumnSql},\n" +
            $"    {productTypeSelect} AS LOAISANPHAM\n" +
            $"FROM TDONHANGCHITIET ct\n" +
            $"{productJoin}\n" +
            $"{unitJoin}\n" +
            $"WHERE CAST(ct.{schema.OrderIdColumn} AS VARCHAR(100)) = @orderId\n" +
            $"  {DetailStatusFilterSql(schema)}\n" +
            $"ORDER BY ct.{schema.IdColumn}";
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;

        var list = new List<InvoiceLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new InvoiceLine
            {
                Id = r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim(),
                OrderId = r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim(),
                ProductId = r.IsDBNull(2) ? string.Empty : r.GetString(2).Trim(),
                ProductName = r.IsDBNull(3) ? string.Empty : r.GetString(3).Trim(),
                Quantity = r.IsDBNull(4) ? 0 : Convert.ToDecimal(r.GetValue(4), CultureInfo.InvariantCulture),
                UnitName = r.IsDBNull(5) ? string.Empty : r.GetString(5).Trim(),
                UnitPrice = r.IsDBNull(6) ? 0 : Convert.ToDecimal(r.GetValue(6), CultureInfo.InvariantCulture),
                LineTotal = r.IsDBNull(7) ? 0 : Convert.ToDecimal(r.GetValue(7), CultureInfo.InvariantCulture),
                Note = r.IsDBNull(8) ? null : r.GetString(8).Trim(),
                ProductType = r.IsDBNull(9) ? 1 : ProductTypes.Normalize(Convert.ToInt32(r.GetValue(9), CultureInfo.InvariantCulture)),
            });

        return list;
    }

    /// <summary>
    /// Reads the five positional columns shared by both top-product queries: name, category, unit,
    /// quantity sum and revenue sum. It converts numbers invariantly because SUM can return integer
    /// or decimal types.
    /// </summary>
    private static IReadOnlyList<ProductSales> ReadProductSales(FbCommand cmd)
    {
        var list = new List<ProductSales>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductSales
            {
                ProductName = r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim(),
                CategoryName = r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim(),
                UnitName = r.IsDBNull(2) ? string.Empty : r.GetString(2).Trim(),
                QtySold = r.IsDBNull(3) ? 0 : Convert.ToDecimal(r.GetValue(3), CultureInfo.InvariantCulture),
                Revenue = r.IsDBNull(4) ? 0 : Convert.ToDecimal(r.GetValue(4), CultureInfo.InvariantCulture),
            });

        return list;
    }

    /// <summary>
    /// Probes TDONHANG once per call. The first four columns are required and throw
    /// InvalidOperationException when no candidate exists; the rest are optional and may be null.
    /// Candidate order sets priority: with both MADONHANG and ID present, MADONHANG wins.
    /// </summary>
    private static OrderSchema ResolveOrderSchema(FbConnection conn)
    {
        var idCol = FirstExistingColumn(conn, "TDONHANG", "MADONHANG", "AUTOID", "ID")
            ?? throw new InvalidOperationException("Khong tim thay cot ma don hang trong TDONHANG.");
        var paidCol = FirstExistingColumn(conn, "TDONHANG", "DATHANHTOAN", "TRANGTHAI")
            ?? throw new InvalidOperationException("Khong tim thay cot trang thai thanh toan trong TDONHANG.");
        var createdAtCol = FirstExistingColumn(conn, "TDONHANG", "BATDAU", "THOIGIANDEN", "NGAYTAO", "NGAY")
            ?? throw new InvalidOperationException("Khong tim thay cot thoi gian trong TDONHANG.");
        var totalCol = FirstExistingColumn(conn, "TDONHANG", "TONGCONG", "TONGTIEN", "TIENBAN")
            ?? throw new InvalidOperationException("Khong tim thay cot tong tien trong TDONHANG.");
        var statusCol = FirstExistingColumn(conn, "TDONHANG", "STATUS");
        var tableIdCol = FirstExistingColumn(conn, "TDONHANG", "DBANID", "MABAN", "BANID");
        var userIdCol = FirstExistingColumn(conn, "TDONHANG", "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID");
        // The cashier candidates put USERTHANHTOANID first, then repeat the user candidates.
        // GetCashierIdSql still prefers UserIdColumn, so this value is used only when no user
        // candidate exists.
        var cashierIdCol = FirstExistingColumn(conn, "TDONHANG", "USERTHANHTOANID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "USERCREATEDID");
        var endAtCol = FirstExistingColumn(conn, "TDONHANG", "KETTHUC", "GIORA", "THOIGIANRA", "THOIGIANTHANHTOAN");
        // NGAY is also the last creation-time candidate, so both fields can name the same column.
        // ReportDateSql then just repeats it inside COALESCE.
        var businessDateCol = FirstExistingColumn(conn, "TDONHANG", "NGAY");
        var discountCol = FirstExistingColumn(conn, "TDONHANG", "TONGGIAMGIA", "GIAMGIA", "TONGCONGGIAMGIA");
        var modifiedAtCol = FirstExistingColumn(conn, "TDONHANG", "TIMEMODIFIED", "MODIFIEDAT", "UPDATEDAT", "NGAYSUA");
        var noteCol = FirstExistingColumn(conn, "TDONHANG", "GHICHU", "NOTE", "NOIDUNG");
        return new OrderSchema(idCol, paidCol, createdAtCol, totalCol, statusCol, tableIdCol, userIdCol, cashierIdCol, endAtCol, businessDateCol, discountCol, modifiedAtCol, noteCol);
    }

    /// <summary>
    /// Probes TDONHANGCHITIET. The six id, name, quantity and price columns are required and throw
    /// when absent, while note, status and line total are optional.
    /// </summary>
    private static DetailSchema ResolveDetailSchema(FbConnection conn)
    {
        var detailIdCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "MACHITIET", "AUTOID", "ID")
            ?? throw new InvalidOperationException("Khong tim thay cot ma chi tiet trong TDONHANGCHITIET.");
        var orderIdCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "TDONHANGID", "MADONHANG", "DONHANGID", "ORDERID")
            ?? throw new InvalidOperationException("Khong tim thay cot ma don hang trong TDONHANGCHITIET.");
        var productIdCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID")
            ?? throw new InvalidOperationException("Khong tim thay cot ma mat hang trong TDONHANGCHITIET.");
        var productNameCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "TENHANG", "TENMATHANG", "TENMON", "NAME")
            ?? throw new InvalidOperationException("Khong tim thay cot ten mat hang trong TDONHANGCHITIET.");
        var qtyCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "SOLUONG", "SL")
            ?? throw new InvalidOperationException("Khong tim thay cot so luong trong TDONHANGCHITIET.");
        var priceCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "DONGIA", "GIA")
            ?? throw new InvalidOperationException("Khong tim thay cot don gia trong TDONHANGCHITIET.");
        var noteCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "GHICHU", "NOTE");
        var statusCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "STATUS");
        var lineTotalCol = FirstExistingColumn(conn, "TDONHANGCHITIET", "THANHTIEN", "TONGTIEN", "TIENTONG");
        return new DetailSchema(detailIdCol, orderIdCol, productIdCol, productNameCol, qtyCol, priceCol, noteCol, statusCol, lineTotalCol);
    }

    /// <summary>
    /// Both lookups may be null. Callers join SUSER only when both are found together with an
    /// order-side user column.
    /// </summary>
    private static UserSchema ResolveUserSchema(FbConnection conn)
    {
        var idCol = FirstExistingColumn(conn, "SUSER", "ID", "MANHANVIEN", "MANGUOIDUNG", "AUTOID");
        var nameCol = FirstExistingColumn(conn, "SUSER", "NAME", "HOTEN", "TENGUOIDUNG", "TENNHANVIEN");
        return new UserSchema(idCol, nameCol);
    }

    /// <summary>
    /// Both lookups may be null. Callers join DBAN only when both are found together with
    /// TDONHANG's table id column.
    /// </summary>
    private static TableSchema ResolveTableSchema(FbConnection conn)
    {
        var idCol = FirstExistingColumn(conn, "DBAN", "MABAN", "AUTOID", "ID", "IDBAN");
        var nameCol = FirstExistingColumn(conn, "DBAN", "TENBAN", "TEN", "NAME");
        return new TableSchema(idCol, nameCol);
    }

    /// <summary>
    /// Name and category columns fall back to fixed names when no candidate exists, but the id and
    /// unit columns can come back null even though IdColumn is declared non-nullable.
    /// </summary>
    private static (string IdColumn, string NameColumn, string CategoryIdColumn, string? UnitIdColumn) ResolveProductSchema(FbConnection conn)
    {
        var idCol = FirstExistingColumn(conn, "DMATHANG", "MAMATHANG", "AUTOID", "MAMON", "ID");
        var nameCol = FirstExistingColumn(conn, "DMATHANG", "TENMATHANG", "TENMON", "NAME") ?? "TENMATHANG";
        var categoryIdCol = FirstExistingColumn(conn, "DMATHANG", "DNHOMMATHANGID", "MANHOMMATHANG", "MANHOM") ?? "DNHOMMATHANGID";
        var unitIdCol = FirstExistingColumn(conn, "DMATHANG", "DDONVITINHID", "DONVITINHID", "DVTID");
        return (idCol, nameCol, categoryIdCol, unitIdCol);
    }

    /// <summary>
    /// Either value may be null. The unit join is built only when both are present along with the
    /// product's unit column.
    /// </summary>
    private static (string? IdColumn, string? NameColumn) ResolveUnitSchema(FbConnection conn)
    {
        var idCol = FirstExistingColumn(conn, "DDONVITINH", "ID", "MADONVITINH", "AUTOID");
        var nameCol = FirstExistingColumn(conn, "DDONVITINH", "NAME", "TENDONVITINH", "TEN");
        return (idCol, nameCol);
    }

    /// <summary>
    /// Both values fall back to fixed names, so the category join is always emitted in
    /// GetTopProducts. A wrong fallback name surfaces as an FbException there, which triggers the
    /// plain query.
    /// </summary>
    private static (string KeyColumn, string NameColumn) ResolveCategorySchema(FbConnection conn)
    {
        var keyCol = FirstExistingColumn(conn, "DNHOMMATHANG", "MANHOMMATHANG", "MANHOM", "AUTOID", "ID") ?? "MANHOMMATHANG";
        var nameCol = FirstExistingColumn(conn, "DNHOMMATHANG", "TENNHOMMATHANG", "TENNHOM", "TEN", "NAME") ?? "TENNHOMMATHANG";
        return (keyCol, nameCol);
    }

    /// <summary>
    /// Returns the first candidate, in argument order, that HasColumn confirms for the table. It
    /// returns null when none match or when no candidates are given.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] columnCandidates)
    {
        foreach (var candidate in columnCandidates)
            if (HasColumn(conn, table, candidate))
                return candidate;
        return null;
    }

    /// <summary>
    /// Delegates the existence check to FirebirdMetadataCache on the given connection.
    /// </summary>
    private static bool HasColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.HasColumn(conn, table, column);
    }

    /// <summary>
    /// Variant that checks column existence within an open transaction.
    /// </summary>
    private static bool HasColumn(FbConnection conn, FbTransaction transaction, string table, string column)
    {
        return FirebirdMetadataCache.HasColumn(conn, transaction, table, column);
    }

    /// <summary>
    /// Delegates the table existence check to FirebirdMetadataCache on the given connection.
    /// </summary>
    private static bool HasTable(FbConnection conn, string table)
    {
        return FirebirdMetadataCache.HasTable(conn, table);
    }

    /// <summary>
    /// Variant for use inside an open transaction, as in TryUpsertCloudSyncVersion during a cancel.
    /// </summary>
    private static bool HasTable(FbConnection conn, FbTransaction transaction, string table)
    {
        return FirebirdMetadataCache.HasTable(conn, transaction, table);
    }

    /// <summary>
    /// Records that an order changed, for later cloud sync, by updating or inserting its row in
    /// WELMEDEX_CLOUD_SYNC_VERSION. It does nothing when that table is absent. Everything runs in
    /// the caller's transaction.
    /// </summary>
    private static void TryUpsertCloudSyncVersion(FbConnection conn, FbTransaction transaction, string orderId, string status)
    {
        if (!HasTable(conn, transaction, "WELMEDEX_CLOUD_SYNC_VERSION"))
            return;

        using (var update = conn.CreateCommand())
        {
            update.Transaction = transaction;
            // An existing row gets VERSION + 1, the new status, DIRTY = 1 and a cleared LASTERROR.
            // A version of 4 becomes 5.
            update.CommandText =
                "UPDATE WELMEDEX_CLOUD_SYNC_VERSION\n" +
                "SET VERSION = VERSION + 1,\n" +
                "    STATUS = @status,\n" +
                "    UPDATEDAT = CURRENT_TIMESTAMP,\n" +
                "    DIRTY = 1,\n" +
                "    LASTERROR = NULL\n" +
                "WHERE ORDERID = @orderId";
            update.Parameters.Add("@status", FbDbType.VarChar).Value = status;
            update.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            // One or more updated rows means the order already had a sync record, so no insert is
            // needed.
            if (update.ExecuteNonQuery() > 0) return;
        }

        using var insert = conn.CreateCommand();
        insert.Transaction = transaction;
        // First record for this order: version starts at 1 and is marked dirty.
        insert.CommandText =
            "INSERT INTO WELMEDEX_CLOUD_SYNC_VERSION (ORDERID, VERSION, STATUS, UPDATEDAT, DIRTY)\n" +
            "VALUES (@orderId, 1, @status, CURRENT_TIMESTAMP, 1)";
        insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        insert.Parameters.Add("@status", FbDbType.VarChar).Value = status;
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns a fragment that begins with AND, so it can follow the paid filter directly. It is
    /// empty when the table has no status column, and then no status filtering happens.
    /// </summary>
    private static string OrderStatusFilterSql(OrderSchema schema, string alias = "dh")
    {
        return schema.StatusColumn == null
            ? string.Empty
            : $"AND {alias}.{schema.StatusColumn} = 30";
    }

    /// <summary>
    /// Same rule for detail lines, with alias ct. Lines are kept only when their status equals 30.
    /// </summary>
    private static string DetailStatusFilterSql(DetailSchema schema, string alias = "ct")
    {
        return schema.StatusColumn == null
            ? string.Empty
            : $"AND {alias}.{schema.StatusColumn} = 30";
    }

    /// <summary>
    /// Parentheses keep the OR inside the condition. Without them, a following "AND status = 30"
    /// would bind only to the second comparison.
    /// </summary>
    private static string PaidFilterSql(OrderSchema schema, string alias = "dh")
    {
        return $"({alias}.{schema.PaidColumn} = 1 OR {alias}.{schema.PaidColumn} = 30)";
    }

    /// <summary>
    /// Builds the date used for filtering, grouping and ordering. Present columns are chained in
    /// priority order. With KETTHUC, NGAY and BATDAU found, the result is COALESCE(dh.KETTHUC,
    /// dh.NGAY, dh.BATDAU). With only the creation column, it is just dh.BATDAU.
    /// </summary>
    private static string ReportDateSql(OrderSchema schema, string alias = "dh")
    {
        var parts = new List<string>();
        if (schema.EndAtColumn != null) parts.Add($"{alias}.{schema.EndAtColumn}");
        if (schema.BusinessDateColumn != null) parts.Add($"{alias}.{schema.BusinessDateColumn}");
        parts.Add($"{alias}.{schema.CreatedAtColumn}");
        return parts.Count == 1 ? parts[0] : $"COALESCE({string.Join(", ", parts)})";
    }

    /// <summary>
    /// Prefers UserIdColumn over CashierIdColumn. With both USERTHANHTOANID and USERCREATEDID
    /// present, this returns dh.USERCREATEDID.
    /// </summary>
    private static string? GetCashierIdSql(OrderSchema schema)
    {
        var column = schema.UserIdColumn ?? schema.CashierIdColumn;
        return column != null ? $"dh.{column}" : null;
    }

    /// <summary>
    /// Resolved TDONHANG column names. The first four are always set by ResolveOrderSchema, while
    /// nullable ones mark optional columns that callers test before building SQL.
    /// </summary>
    private readonly record struct OrderSchema(
        string IdColumn,
        string PaidColumn,
        string CreatedAtColumn,
        string TotalColumn,
        string? StatusColumn,
        string? TableIdColumn,
        string? UserIdColumn,
        string? CashierIdColumn,
        string? EndAtColumn,
        string? BusinessDateColumn,
        string? DiscountColumn,
        string? ModifiedAtColumn,
        string? NoteColumn);

    /// <summary>
    /// Resolved TDONHANGCHITIET column names. The first six are required, and note, status and line
    /// total are optional.
    /// </summary>
    private readonly record struct DetailSchema(
        string IdColumn,
        string OrderIdColumn,
        string ProductIdColumn,
        string ProductNameColumn,
        string QuantityColumn,
        string UnitPriceColumn,
        string? NoteColumn,
        string? StatusColumn,
        string? LineTotalColumn)
    {
        /// <summary>
        /// Gives either the qualified note column or a typed NULL, so select lists keep the same
        /// column count and index whether or not a note column exists.
        /// </summary>
        public string NoteColumnSql => NoteColumn == null ? "CAST(NULL AS VARCHAR(255))" : $"ct.{NoteColumn}";
    }

    /// <summary>
    /// SUSER column names, either of which may be null.
    /// </summary>
    private readonly record struct UserSchema(string? IdColumn, string? DisplayNameColumn);
    /// <summary>
    /// DBAN column names, either of which may be null.
    /// </summary>
    private readonly record struct TableSchema(string? IdColumn, string? NameColumn);
}
