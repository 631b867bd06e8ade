/*
 * Stores orders and their lines in the Firebird tables TDONHANG and TDONHANGCHITIET, and writes
 * income rows into TTHUCHI, shaping each SQL statement to the column names the connected database
 * actually has. Each public method opens its own connection from the factory and resolves an
 * OrderSchema or DetailSchema by probing candidate column names through FirebirdMetadataCache. It
 * then builds the SQL text from the resolved names and binds values as typed parameters. Optional
 * columns are left out of inserts, updates and selects when absent, and key columns that may be
 * text or integer are bound through AddTypedParameter or compared through CAST to VARCHAR.
 * Resolving the detail schema also checks that the quantity column is a scaled NUMERIC and throws
 * if it is not.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Infrastructure.Repositories;

/// <summary>
/// Holds no mutable state beyond the injected factory, so each call is independent and rests only
/// on what the database and the metadata cache report.
/// </summary>
public sealed class OrderRepository : IOrderRepository
{
    /// <summary>
    /// Source of fresh connections; every method disposes the connection it creates through a using
    /// declaration.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public OrderRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns the newest unpaid order for a table key, or null when the key is blank or no row
    /// matches. Unpaid means the paid column equals 0, and when a STATUS column exists the row must
    /// also have status 30. FIRST 1 with ORDER BY created-at DESC means that when a table has
    /// several unpaid orders, only the latest is returned.
    /// </summary>
    public Order? GetOpenOrder(string tableExternalId)
    {
        if (string.IsNullOrWhiteSpace(tableExternalId))
            return null;

        using var conn = _factory.CreateConnection();
        var orderSchema = ResolveOrderSchema(conn);
        using var cmd   = conn.CreateCommand();
        // Absent optional columns are replaced by typed NULL casts, so the reader ordinals 0 to 4
        // used below stay fixed whatever the schema.
        var noteSelect = orderSchema.NoteColumn is null ? "CAST(NULL AS VARCHAR(500))" : $"dh.{orderSchema.NoteColumn}";
        var userIdSelect = orderSchema.UserIdColumn is null ? "CAST(NULL AS INTEGER)" : $"dh.{orderSchema.UserIdColumn}";
        var statusFilter = orderSchema.StatusColumn is null ? string.Empty : $"AND dh.{orderSchema.StatusColumn} = 30";
        cmd.CommandText = $"""
            SELECT FIRST 1
                CAST(dh.{orderSchema.IdColumn} AS VARCHAR(100)),
                dh.{orderSchema.TableFkColumn},
                dh.{orderSchema.CreatedAtColumn},
                {noteSelect},
                {userIdSelect}
            FROM TDONHANG dh
            WHERE dh.{orderSchema.TableFkColumn} = @tableId
              AND dh.{orderSchema.PaidColumn} = 0
              {statusFilter}
            ORDER BY dh.{orderSchema.CreatedAtColumn} DESC
            """;
        // The table key is bound as an integer only when the column is numeric and the string
        // parses as an int; otherwise it is bound as VARCHAR.
        AddTypedParameter(cmd, conn, "TDONHANG", orderSchema.TableFkColumn, "@tableId", tableExternalId);

        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        // Keeps the raw user value as trimmed text, so both a text id and a numeric id survive;
        // the integer UserId is derived separately through ConvertToInt.
        var userExternalId = r.IsDBNull(4)
            ? string.Empty
            : Convert.ToString(r.GetValue(4))?.Trim() ?? string.Empty;

        return new Order
        {
            Id            = r.IsDBNull(0) ? Guid.NewGuid().ToString("D").ToUpper() : r.GetString(0).Trim(),
            TableExternalId = tableExternalId,
            CreatedAt     = r.IsDBNull(2) ? DateTime.Now : r.GetDateTime(2),
            Note          = r.IsDBNull(3) ? null : r.GetString(3).Trim(),
            UserId        = r.IsDBNull(4) ? 0 : ConvertToInt(r.GetValue(4)),
            UserExternalId = userExternalId
        };
    }

    /// <summary>
    /// Inserts one TDONHANG row and returns order.Id unchanged, because the caller supplies the id.
    /// The row is written with the paid column 0, so GetOpenOrder can find it, plus total 0 and
    /// status 30 when those columns exist.
    /// </summary>
    public string CreateOrder(Order order)
    {
        using var conn = _factory.CreateConnection();
        var orderSchema = ResolveOrderSchema(conn);
        using var cmd  = conn.CreateCommand();
        // The columns and values lists stay aligned by index, so each optional column appended
        // must be matched by exactly one value in the same position.
        var columns = new List<string> { orderSchema.IdColumn, orderSchema.TableFkColumn, orderSchema.CreatedAtColumn, orderSchema.PaidColumn };
        var values = new List<string> { "@id", "@tableId", "@now", "0" };

        if (orderSchema.TotalColumn is not null)
        {
            columns.Add(orderSchema.TotalColumn);
            values.Add("0");
        }

        if (orderSchema.StatusColumn is not null)
        {
            columns.Add(orderSchema.StatusColumn);
            values.Add("30");
        }

        if (orderSchema.UserIdColumn is not null)
        {
            columns.Add(orderSchema.UserIdColumn);
            values.Add("@userId");
        }

        cmd.CommandText = $"INSERT INTO TDONHANG ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value      = order.Id;
        // For a text table key, the external id is preferred and TableId as text is the fallback;
        // for example, TableExternalId "" with TableId 7 binds "7". A numeric key column always
        // binds TableId.
        if (orderSchema.TableFkIsText)
        {
            var tableIdentity = string.IsNullOrWhiteSpace(order.TableExternalId)
                ? order.TableId.ToString()
                : order.TableExternalId;
            cmd.Parameters.Add("@tableId", FbDbType.VarChar).Value = tableIdentity;
        }
        else
        {
            cmd.Parameters.Add("@tableId", FbDbType.Integer).Value = order.TableId;
        }
        cmd.Parameters.Add("@now", FbDbType.TimeStamp).Value    = order.CreatedAt;
        if (orderSchema.UserIdColumn is not null)
        {
            if (orderSchema.UserIdIsText)
            {
                // A text user column takes UserExternalId first, then a positive UserId as text,
                // and otherwise Guid.Empty formatted in upper case. An integer column binds UserId
                // as it is, including 0.
                var userIdentity = string.IsNullOrWhiteSpace(order.UserExternalId)
                    ? (order.UserId > 0 ? order.UserId.ToString() : Guid.Empty.ToString("D").ToUpperInvariant())
                    : order.UserExternalId;
                cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userIdentity;
            }
            else
            {
                cmd.Parameters.Add("@userId", FbDbType.Integer).Value = order.UserId;
            }
        }
        cmd.ExecuteNonQuery();

        return order.Id;
    }

    /// <summary>
    /// Inserts one TDONHANGCHITIET row for an existing order. It writes no order total;
    /// UpdateOrderTotal is the separate step that sets one.
    /// </summary>
    public void AddLine(OrderLine line)
    {
        using var conn = _factory.CreateConnection();
        var detailSchema = ResolveDetailSchema(conn);
        using var cmd  = conn.CreateCommand();
        var columns = new List<string>
        {
            detailSchema.IdColumn, detailSchema.OrderIdColumn, detailSchema.ProductIdColumn, detailSchema.ProductNameColumn,
            detailSchema.QuantityColumn, detailSchema.UnitPriceColumn
        };
        // Placeholders line up one-to-one with the required columns above; optional columns append
        // a placeholder or a literal at the same index.
        var values = new List<string> { "@id", "@orderId", "@productId", "@name", "@qty", "@price" };

        if (detailSchema.LineTotalColumn is not null)
        {
            columns.Add(detailSchema.LineTotalColumn);
            values.Add("@total");
        }

        if (detailSchema.StatusColumn is not null)
        {
            columns.Add(detailSchema.StatusColumn);
            values.Add("30");
        }

        if (detailSchema.UserIdColumn is not null)
        {
            columns.Add(detailSchema.UserIdColumn);
            values.Add("@userId");
        }

        cmd.CommandText = $"INSERT INTO TDONHANGCHITIET ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value        = line.Id;
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value   = line.OrderId;
        cmd.Parameters.Add("@productId", FbDbType.VarChar).Value = line.ProductId;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value      = line.ProductName;
        // Quantity and price are bound as Decimal. ResolveDetailSchema has already rejected a
        // quantity column without at least two decimal places.
        cmd.Parameters.Add("@qty", FbDbType.Decimal).Value       = line.Quantity;
        cmd.Parameters.Add("@price", FbDbType.Decimal).Value     = line.UnitPrice;

        // @total is bound only when its placeholder was added, which keeps parameters and
        // placeholders in step.
        if (detailSchema.LineTotalColumn is not null)
            cmd.Parameters.Add("@total", FbDbType.Decimal).Value = line.LineTotal;
        if (detailSchema.UserIdColumn is not null)
        {
            // When the line carries no user, it takes the user stored on its parent order, read by
            // a second query on the same connection. The result can still be empty when the order
            // has no user column, the order is not found, or its user is NULL.
            var lineUserIdentity = !string.IsNullOrWhiteSpace(line.UserExternalId)
                ? line.UserExternalId
                : ResolveOrderUserId(conn, line.OrderId);

            // An empty identity becomes Guid.Empty in upper case for a text column. For an integer
            // column, the value is parsed: "12" binds 12, while "" or "ABC" binds 0.
            if (detailSchema.UserIdIsText)
            {
                var normalized = string.IsNullOrWhiteSpace(lineUserIdentity)
                    ? Guid.Empty.ToString("D").ToUpperInvariant()
                    : lineUserIdentity!;
                cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = normalized;
            }
            else
            {
                if (!int.TryParse(lineUserIdentity, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lineUserId))
                    lineUserId = 0;
                cmd.Parameters.Add("@userId", FbDbType.Integer).Value = lineUserId;
            }
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets one line's quantity by its id and, when a line-total column exists, recomputes that
    /// total in SQL from the stored unit price; for example, price 25000 and quantity 1.5 give
    /// 37500. An id that matches no row changes nothing and raises no error.
    /// </summary>
    public void UpdateLineQuantity(string lineId, decimal newQty)
    {
        using var conn = _factory.CreateConnection();
        var detailSchema = ResolveDetailSchema(conn);
        using var cmd  = conn.CreateCommand();
        // The leading comma lets this fragment append directly after the quantity assignment, or
        // vanish entirely when no line-total column exists.
        var lineTotalAssignment = detailSchema.LineTotalColumn is null
            ? string.Empty
            : $", {detailSchema.LineTotalColumn} = {detailSchema.UnitPriceColumn} * @qty";

        cmd.CommandText = $"""
            UPDATE TDONHANGCHITIET
            SET {detailSchema.QuantityColumn} = @qty{lineTotalAssignment}
            WHERE {detailSchema.IdColumn} = @id
            """;
        cmd.Parameters.Add("@qty", FbDbType.Decimal).Value = newQty;
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value  = lineId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Does nothing when the detail table has no note column; a null note is written as SQL NULL.
    /// </summary>
    public void UpdateLineNote(string lineId, string? note)
    {
        using var conn = _factory.CreateConnection();
        var detailSchema = ResolveDetailSchema(conn);
        if (detailSchema.NoteColumn is null)
            return;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"UPDATE TDONHANGCHITIET SET {detailSchema.NoteColumn} = @note WHERE {detailSchema.IdColumn} = @id";
        cmd.Parameters.Add("@note", FbDbType.VarChar).Value = (object?)note ?? DBNull.Value;
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = lineId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the line row outright rather than changing its status; an unknown id deletes
    /// nothing.
    /// </summary>
    public void RemoveLine(string lineId)
    {
        using var conn = _factory.CreateConnection();
        var detailSchema = ResolveDetailSchema(conn);
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = $"DELETE FROM TDONHANGCHITIET WHERE {detailSchema.IdColumn} = @id";
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = lineId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns one order's lines sorted by line id, each with a product type looked up in the
    /// DMATHANG catalogue when that table has a type column. When a STATUS column exists, only rows
    /// with status 30 are returned. Every key is cast to VARCHAR(100) in the select list, so the
    /// reader can use GetString whatever the real column types are.
    /// </summary>
    public IReadOnlyList<OrderLine> GetLines(string orderId)
    {
        using var conn = _factory.CreateConnection();
        var detailSchema = ResolveDetailSchema(conn);
        // The catalogue key falls back to ID when no candidate exists. It is used only inside the
        // join, which is emitted only when a type column was found.
        var productIdentityColumn = FirstExistingColumn(conn, "DMATHANG", "MAMATHANG", "AUTOID", "MAMON", "ID") ?? "ID";
        var productTypeColumn = FirstExistingColumn(conn, "DMATHANG", "LOAISANPHAM", "PRODUCTTYPE", "LOAI");
        var catalogueProductIdIsText = IsTextColumn(conn, "DMATHANG", productIdentityColumn);
        var detailProductIdIsText = detailSchema.ProductIdIsText;
        // Keys of the same kind are joined directly. Mixed kinds are compared as upper-cased,
        // trimmed text, so catalogue key 5 matches a detail value " 5 ".
        var productTypeJoinCondition = catalogueProductIdIsText == detailProductIdIsText
            ? $"m.{productIdentityColumn} = ct.{detailSchema.ProductIdColumn}"
            : $"UPPER(TRIM(CAST(m.{productIdentityColumn} AS VARCHAR(100)))) =\nUPPER(TRIM(CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100))))";

        var productTypeJoin = productTypeColumn is null
            ? string.Empty
            : "LEFT JOIN DMATHANG m\n  ON " + productTypeJoinCondition;
        // Without a type column the literal 1 is selected. With one, a line with no catalogue
        // match, or a NULL type, gets the Goods enum value through COALESCE.
        var productTypeSelect = productTypeColumn is null
            ? "1"
            : $"COALESCE(m.{productTypeColumn}, {(int)ProductType.Goods})";

        // The column is compared directly when it is text, or when the id parses as an integer.
        // Only a non-numeric id against a numeric column takes the cast-to-VARCHAR path, which
        // avoids a conversion error in the database.
        var compareOrderIdDirectly = detailSchema.OrderIdIsText || int.TryParse(orderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        var orderIdSelect = compareOrderIdDirectly ? $"ct.{detailSchema.OrderIdColumn} = @orderId" : $"CAST(ct.{detailSchema.OrderIdColumn} AS VARCHAR(100)) = @orderId";

        using var cmd = conn.CreateCommand();
        var noteSelect = detailSchema.NoteColumn is null ? "CAST(NULL AS VARCHAR(500))" : $"ct.{detailSchema.NoteColumn}";
        var statusFilter = detailSchema.StatusColumn is null ? string.Empty : $"AND ct.{detailSchema.StatusColumn} = 30";
        cmd.CommandText = $"""
            SELECT
                CAST(ct.{detailSchema.IdColumn} AS VARCHAR(100)),
                CAST(ct.{detailSchema.OrderIdColumn} AS VARCHAR(100)),
                CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100)),
                ct.{detailSchema.ProductNameColumn},
                ct.{detailSchema.QuantityColumn},
                ct.{detailSchema.UnitPriceColumn},
                {noteSelect},
                {productTypeSelect}
            FROM TDONHANGCHITIET ct
            {productTypeJoin}
            WHERE {orderIdSelect}
              {statusFilter}
            ORDER BY ct.{detailSchema.IdColumn}
            """;
        // Binding follows the branch chosen for the WHERE clause: the direct comparison goes
        // through AddTypedParameter, and the cast path always binds VARCHAR.
        if (compareOrderIdDirectly)
            AddTypedParameter(cmd, conn, "TDONHANGCHITIET", detailSchema.OrderIdColumn, "@orderId", orderId);
        else
            cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;

        // Quantity is read through Convert.ToDecimal, so integer or floating column types are
        // accepted, while unit price is read with GetDecimal. A non-null product type passes
        // through ProductTypes.Normalize.
        var lines = new List<OrderLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lines.Add(new OrderLine
            {
                Id          = r.IsDBNull(0) ? string.Empty : r.GetString(0).Trim(),
                OrderId     = r.IsDBNull(1) ? string.Empty : r.GetString(1).Trim(),
                ProductId   = r.IsDBNull(2) ? string.Empty : r.GetString(2).Trim(),
                ProductName = r.IsDBNull(3) ? string.Empty : r.GetString(3).Trim(),
                Quantity    = r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4), CultureInfo.InvariantCulture),
                UnitPrice   = r.IsDBNull(5) ? 0m : r.GetDecimal(5),
                Note        = r.IsDBNull(6) ? null : r.GetString(6).Trim(),
                ProductType = r.IsDBNull(7) ? (int)ProductType.Goods : ProductTypes.Normalize(ConvertToInt(r.GetValue(7)))
            });

        return lines;
    }

    /// <summary>
    /// Overwrites the stored order total, and does nothing when no total column exists. Matching
    /// through CAST to VARCHAR lets a string id match either a text or an integer id column.
    /// </summary>
    public void UpdateOrderTotal(string orderId, decimal total)
    {
        using var conn = _factory.CreateConnection();
        var orderSchema = ResolveOrderSchema(conn);
        if (orderSchema.TotalColumn is null)
            return;

        using var cmd  = conn.CreateCommand();
        cmd.CommandText = $"UPDATE TDONHANG SET {orderSchema.TotalColumn} = @total WHERE CAST({orderSchema.IdColumn} AS VARCHAR(100)) = @id";

        cmd.Parameters.Add("@total", FbDbType.Decimal).Value  = total;
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value     = orderId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the order's lines first and then the order row, each with its own command on the
    /// same connection, so no detail rows still point at the order when its row is deleted.
    /// </summary>
    public void DeleteOrder(string orderId)
    {
        using var conn = _factory.CreateConnection();
        var orderSchema = ResolveOrderSchema(conn);
        var detailSchema = ResolveDetailSchema(conn);

        using var deleteLines = conn.CreateCommand();
        deleteLines.CommandText = $"DELETE FROM TDONHANGCHITIET WHERE CAST({detailSchema.OrderIdColumn} AS VARCHAR(100)) = @id";
        deleteLines.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        deleteLines.ExecuteNonQuery();

        using var deleteOrder = conn.CreateCommand();
        deleteOrder.CommandText = $"DELETE FROM TDONHANG WHERE CAST({orderSchema.IdColumn} AS VARCHAR(100)) = @id";
        deleteOrder.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        deleteOrder.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks an order finished by writing 30 into the paid column, which takes it out of
    /// GetOpenOrder's paid = 0 filter. Where the columns exist, it also writes the final total, the
    /// payment method as its enum integer, the discount, the completion time and the business date.
    /// </summary>
    public void CompleteOrder(string orderId, decimal finalTotal, PaymentMethod method, decimal discountAmount)
    {
        using var conn = _factory.CreateConnection();
        var orderSchema  = ResolveOrderSchema(conn);
        var methodColumn = HasColumn(conn, "TDONHANG", "PHUONGTHUCTHANHTOAN") ? "PHUONGTHUCTHANHTOAN" : null;
        // GIAMGIA takes precedence over TONGGIAMGIA when both exist.
        var discountColumn = HasColumn(conn, "TDONHANG", "GIAMGIA") ? "GIAMGIA"
                           : HasColumn(conn, "TDONHANG", "TONGGIAMGIA") ? "TONGGIAMGIA" : null;

        var completedAtColumn = FirstExistingColumn(conn, "TDONHANG", "KETTHUC", "GIORA", "THOIGIANRA", "THOIGIANTHANHTOAN");
        var businessDateColumn = FirstExistingColumn(conn, "TDONHANG", "NGAY");
        var paidByColumn = FirstExistingColumn(conn, "TDONHANG", "USERTHANHTOANID");
        var createdByColumn = FirstExistingColumn(conn, "TDONHANG", "USERCREATEDID");

        // A single timestamp feeds both the completion time and the business date, which is
        // truncated to midnight, so the two always fall on the same day.
        var now = DateTime.Now;

        var setParts = new List<string> { $"{orderSchema.PaidColumn} = @status" };
        if (orderSchema.TotalColumn is not null)
            setParts.Add($"{orderSchema.TotalColumn} = @total");
        if (methodColumn is not null)
            setParts.Add($"{methodColumn} = @method");
        if (discountColumn is not null)
            setParts.Add($"{discountColumn} = @discount");
        if (completedAtColumn is not null)
            setParts.Add($"{completedAtColumn} = @completedAt");
        if (businessDateColumn is not null)
            setParts.Add($"{businessDateColumn} = @businessDate");
        // Fills the payer column from the creator column only where the payer is NULL or empty,
        // and keeps an existing payer. NULLIF turns '' into NULL so COALESCE can fall through.
        // This happens only when both columns exist.
        if (paidByColumn is not null && createdByColumn is not null)
            setParts.Add($"{paidByColumn} = COALESCE(NULLIF({paidByColumn}, ''), {createdByColumn})");

        using var cmd  = conn.CreateCommand();
        cmd.CommandText = $"""
            UPDATE TDONHANG
            SET {string.Join(", ", setParts)}
            WHERE CAST({orderSchema.IdColumn} AS VARCHAR(100)) = @id
            """;
        // Each optional parameter is added under the same condition as its SET part, so every
        // placeholder has exactly one binding; the payer assignment needs none because it is pure
        // SQL.
        cmd.Parameters.Add("@status", FbDbType.Integer).Value    = 30;
        if (orderSchema.TotalColumn is not null)
            cmd.Parameters.Add("@total", FbDbType.Decimal).Value = finalTotal;
        if (methodColumn is not null)
            cmd.Parameters.Add("@method", FbDbType.Integer).Value = (int)method;
        if (discountColumn is not null)
            cmd.Parameters.Add("@discount", FbDbType.Decimal).Value = discountAmount;
        if (completedAtColumn is not null)
            cmd.Parameters.Add("@completedAt", FbDbType.TimeStamp).Value = now;
        if (businessDateColumn is not null)
            cmd.Parameters.Add("@businessDate", FbDbType.TimeStamp).Value = now.Date;
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value        = orderId;
        cmd.ExecuteNonQuery();

    }

    /// <summary>
    /// Writes one income row into TTHUCHI only when the table has both SOTIEN and MATHUCHI;
    /// otherwise it returns without writing. Each further column is included only when present,
    /// with LOAI and LAPHIEUTHU set to 1 and STATUS set to 30. The row id is a new uppercase GUID.
    /// </summary>
    public void RecordIncome(string description, decimal amount, int userId)
    {
        using var conn = _factory.CreateConnection();
        if (!HasColumn(conn, "TTHUCHI", "SOTIEN"))
            return;

        using var cmd = conn.CreateCommand();

        if (HasColumn(conn, "TTHUCHI", "MATHUCHI"))
        {
            var cols = new List<string> { "MATHUCHI", "SOTIEN" };
            var vals = new List<string> { "@id", "@amount" };
            // The same HasColumn conditions are checked again below when binding, so the two
            // blocks must stay in step whenever a column is added or removed.
            if (HasColumn(conn, "TTHUCHI", "NOIDUNG")) { cols.Add("NOIDUNG"); vals.Add("@desc"); }
            if (HasColumn(conn, "TTHUCHI", "DIENGIAI")) { cols.Add("DIENGIAI"); vals.Add("@desc2"); }
            if (HasColumn(conn, "TTHUCHI", "LOAI")) { cols.Add("LOAI"); vals.Add("1"); }
            if (HasColumn(conn, "TTHUCHI", "LAPHIEUTHU")) { cols.Add("LAPHIEUTHU"); vals.Add("1"); }
            if (HasColumn(conn, "TTHUCHI", "NGAYTHU")) { cols.Add("NGAYTHU"); vals.Add("@now"); }
            if (HasColumn(conn, "TTHUCHI", "NGAY")) { cols.Add("NGAY"); vals.Add("@now2"); }
            if (HasColumn(conn, "TTHUCHI", "MANGUOIDUNG")) { cols.Add("MANGUOIDUNG"); vals.Add("@userId"); }
            if (HasColumn(conn, "TTHUCHI", "STATUS")) { cols.Add("STATUS"); vals.Add("30"); }

            cmd.CommandText = $"INSERT INTO TTHUCHI ({string.Join(", ", cols)}) VALUES ({string.Join(", ", vals)})";

            cmd.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpper();
            cmd.Parameters.Add("@amount", FbDbType.Decimal).Value = amount;
            if (HasColumn(conn, "TTHUCHI", "NOIDUNG"))
                cmd.Parameters.Add("@desc", FbDbType.VarChar).Value = description;
            if (HasColumn(conn, "TTHUCHI", "DIENGIAI"))
                cmd.Parameters.Add("@desc2", FbDbType.VarChar).Value = description;
            if (HasColumn(conn, "TTHUCHI", "NGAYTHU"))
                cmd.Parameters.Add("@now", FbDbType.TimeStamp).Value = DateTime.Now;
            if (HasColumn(conn, "TTHUCHI", "NGAY"))
                cmd.Parameters.Add("@now2", FbDbType.TimeStamp).Value = DateTime.Now;
            if (HasColumn(conn, "TTHUCHI", "MANGUOIDUNG"))
                cmd.Parameters.Add("@userId", FbDbType.Integer).Value = userId;

            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Column names resolved for TDONHANG on one connection. Null members are optional columns that
    /// the SQL omits, and the bool flags tell whether a key column is text so values are bound with
    /// the matching type.
    /// </summary>
    private readonly record struct OrderSchema(
        string IdColumn,
        string PaidColumn,
        string CreatedAtColumn,
        string TableFkColumn,
        bool TableFkIsText,
        string? TotalColumn,
        string? StatusColumn,
        string? UserIdColumn,
        bool UserIdIsText,
        string? NoteColumn);

    /// <summary>
    /// Column names resolved for TDONHANGCHITIET, with the same convention: null means the optional
    /// column is absent, and the flags mark which key columns are text.
    /// </summary>
    private readonly record struct DetailSchema(
        string IdColumn,
        string OrderIdColumn,
        string ProductIdColumn,
        string ProductNameColumn,
        string QuantityColumn,
        string UnitPriceColumn,
        string? LineTotalColumn,
        string? NoteColumn,
        string? StatusColumn,
        string? UserIdColumn,
        bool UserIdIsText,
        bool OrderIdIsText,
        bool ProductIdIsText);

    /// <summary>
    /// Picks the first present candidate for each role, in the listed order. Required roles fall
    /// back to their first candidate name even when none exists, so SQL is still built and the
    /// database reports the problem when the statement runs. Every public method calls this again,
    /// with each lookup going through FirebirdMetadataCache.
    /// </summary>
    private static OrderSchema ResolveOrderSchema(FbConnection conn)
    {
        var idColumn = FirstExistingColumn(conn, "TDONHANG", "MADONHANG", "AUTOID", "ID") ?? "MADONHANG";
        var paidColumn = FirstExistingColumn(conn, "TDONHANG", "DATHANHTOAN", "TRANGTHAI") ?? "DATHANHTOAN";
        var createdAtColumn = FirstExistingColumn(conn, "TDONHANG", "BATDAU", "THOIGIANDEN", "NGAYTAO", "NGAY") ?? "BATDAU";
        var tableFkColumn = FirstExistingColumn(conn, "TDONHANG", "DBANID", "MABAN", "BANID") ?? "DBANID";
        var totalColumn = FirstExistingColumn(conn, "TDONHANG", "TONGCONG", "TONGTIEN", "TIENBAN");
        var statusColumn = FirstExistingColumn(conn, "TDONHANG", "STATUS");
        // Candidate order sets priority, so USERCREATEDID wins whenever it exists, even if later
        // names are also present.
        var userIdColumn = FirstExistingColumn(conn, "TDONHANG",
            "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "USERMODIFIEDID");
        var noteColumn = FirstExistingColumn(conn, "TDONHANG", "GHICHU", "NOTE", "NOIDUNG");
        var tableFkIsText = IsTextColumn(conn, "TDONHANG", tableFkColumn);
        var userIdIsText = userIdColumn is not null && IsTextColumn(conn, "TDONHANG", userIdColumn);

        return new OrderSchema(
            idColumn,
            paidColumn,
            createdAtColumn,
            tableFkColumn,
            tableFkIsText,
            totalColumn,
            statusColumn,
            userIdColumn,
            userIdIsText,
            noteColumn);
    }

    /// <summary>
    /// Resolves the detail columns the same way and also validates the quantity column. Every line
    /// operation, RemoveLine included, therefore throws InvalidOperationException on a database
    /// whose quantity column is not a scaled NUMERIC.
    /// </summary>
    private static DetailSchema ResolveDetailSchema(FbConnection conn)
    {
        var idColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "MACHITIET", "AUTOID", "ID") ?? "MACHITIET";
        var orderIdColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "TDONHANGID", "MADONHANG", "DONHANGID") ?? "TDONHANGID";
        var productIdColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID") ?? "DMATHANGID";
        var nameColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "TENHANG", "TENMATHANG", "TENMON", "NAME") ?? "TENHANG";
        var qtyColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "SOLUONG", "SL") ?? "SOLUONG";
        // Validation runs on whatever name was chosen, including the fallback; if that column is
        // missing, the metadata query returns no row and validation passes.
        ValidateDecimalQuantityColumn(conn, "TDONHANGCHITIET", qtyColumn);
        var priceColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "DONGIA", "GIA") ?? "DONGIA";
        var lineTotalColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "THANHTIEN", "LINETOTAL");
        var noteColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "GHICHU", "NOTE");
        var statusColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "STATUS");
        var userIdColumn = FirstExistingColumn(conn, "TDONHANGCHITIET",
            "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "USERMODIFIEDID");
        var userIdIsText = userIdColumn is not null && IsTextColumn(conn, "TDONHANGCHITIET", userIdColumn);
        var orderIdIsText = IsTextColumn(conn, "TDONHANGCHITIET", orderIdColumn);
        var productIdIsText = IsTextColumn(conn, "TDONHANGCHITIET", productIdColumn);

        return new DetailSchema(
            idColumn,
            orderIdColumn,
            productIdColumn,
            nameColumn,
            qtyColumn,
            priceColumn,
            lineTotalColumn,
            noteColumn,
            statusColumn,
            userIdColumn,
            userIdIsText,
            orderIdIsText,
            productIdIsText);
    }

    /// <summary>
    /// Returns the order's user value as trimmed text, or empty when there is no user column, no
    /// matching order, or a NULL user. It resolves the order schema again on the caller's
    /// connection.
    /// </summary>
    private static string ResolveOrderUserId(FbConnection conn, string orderId)
    {
        var order = ResolveOrderSchema(conn);
        if (order.UserIdColumn is null)
            return string.Empty;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT CAST({order.UserIdColumn} AS VARCHAR(100))
            FROM TDONHANG
            WHERE CAST({order.IdColumn} AS VARCHAR(100)) = @id
            """;
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;

        var value = cmd.ExecuteScalar();
        return value is null || value is DBNull ? string.Empty : Convert.ToString(value)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Candidate order is priority; returns null when no candidate exists or none is given.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] columnCandidates)
    {
        foreach (var candidate in columnCandidates)
        {
            if (HasColumn(conn, table, candidate))
                return candidate;
        }

        return null;
    }

    private static bool HasColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.HasColumn(conn, table, column);
    }

    /// <summary>
    /// Reads the column's type from the Firebird system tables RDB$RELATION_FIELDS and RDB$FIELDS.
    /// Names are upper-cased to match how unquoted identifiers are stored there. A column with no
    /// metadata row returns without throwing.
    /// </summary>
    private static void ValidateDecimalQuantityColumn(FbConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT f.RDB$FIELD_TYPE, f.RDB$FIELD_SUB_TYPE, f.RDB$FIELD_SCALE, f.RDB$FIELD_PRECISION
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE rf.RDB$RELATION_NAME = @table
              AND rf.RDB$FIELD_NAME = @column
            """;
        cmd.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.Char).Value = column.ToUpperInvariant();

        using var r = cmd.ExecuteReader();
        if (!r.Read())
            return;

        var fieldType = Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
        var subType = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture);
        var scale = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture);
        _ = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3), CultureInfo.InvariantCulture);

        // Accepts only a NUMERIC or DECIMAL, stored as Firebird field type 7, 8 or 16 with sub-type
        // 1 or 2, with a scale of -2 or lower, so a quantity column holds at least two decimal
        // places. For example, NUMERIC(9,3) has scale -3 and passes, while a plain integer column
        // fails.
        var isSupportedNumeric = (fieldType is 7 or 8 or 16 && subType is 1 or 2) && scale <= -2;
        if (isSupportedNumeric)
            return;

        // The message names the table and column. The throw aborts whichever repository call
        // triggered schema resolution.
        throw new InvalidOperationException(
            $"DB không đúng phiên bản: cột {table}.{column} phải là NUMERIC hỗ trợ số lẻ. Vui lòng dùng DB Retail đã chuẩn bị sẵn.");
    }

    /// <summary>
    /// Binds an integer only when the column is not text and the value parses as an invariant int.
    /// For example, "12" on an INTEGER column binds 12, while "T12" stays VARCHAR and leaves any
    /// conversion to the database.
    /// </summary>
    private static void AddTypedParameter(
        FbCommand cmd,
        FbConnection conn,
        string table,
        string column,
        string parameterName,
        string value)
    {
        if (IsTextColumn(conn, table, column))
        {
            cmd.Parameters.Add(parameterName, FbDbType.VarChar).Value = value;
            return;
        }

        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
        {
            cmd.Parameters.Add(parameterName, FbDbType.VarChar).Value = value;
            return;
        }

        cmd.Parameters.Add(parameterName, FbDbType.Integer).Value = numeric;
    }

    private static bool IsTextColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.IsTextColumn(conn, table, column);
    }

    /// <summary>
    /// Maps a reader value to int: int and short pass through, long is cast, numeric strings are
    /// parsed, other strings become a non-negative value from the string's hash code, and any other
    /// type yields 0.
    /// </summary>
    private static int ConvertToInt(object? value)
    {
        return value switch
        {
            int i => i,
            long l => (int)l,
            short s => s,
            string str when int.TryParse(str, out var parsed) => parsed,
            string str => Math.Abs(str.GetHashCode() & int.MaxValue),
            _ => 0
        };
    }
}
