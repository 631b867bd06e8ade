/*
 * Tracks how many cup labels have been printed for each order line in a Firebird table.
 * RecordPrinted writes one row per printed line, and every row in one call shares a print-run
 * number and timestamp. GetPrintedQuantities sums those rows back up per line for an order. Both
 * public methods open their own connection and call EnsureSchema first. EnsureSchema only checks
 * the table and its columns in the system catalog and throws if any is missing, so no schema is
 * created here.
 */
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Repositories;

/// <summary>
/// Theo dõi phiếu tem ly đã in theo từng line đơn hàng.
/// Dùng bảng WELMEDEX_INTEMLY: TDONHANGCHITIETID + SOLUONG(+DAIN).
/// </summary>
public sealed class CupLabelPrintStateRepository : ICupLabelPrintStateRepository
{
    /// <summary>
    /// Used only by the catalog checks; the SQL statements below write the same table name
    /// literally.
    /// </summary>
    private const string TableName = "WELMEDEX_INTEMLY";

    private readonly DbConnectionFactory _factory;

    public CupLabelPrintStateRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    public IReadOnlyDictionary<string, int> GetPrintedQuantities(string orderId)
    {
        // A blank order id returns an empty case-insensitive dictionary without opening a
        // connection.
        if (string.IsNullOrWhiteSpace(orderId))
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        using var conn = _factory.CreateConnection();
        EnsureSchema(conn);

        using var cmd = conn.CreateCommand();
        // A row with a NULL STATUS counts as status 30, and a NULL DAIN counts as 1, so such rows
        // are included. TDONHANGID is cast to VARCHAR so it can be compared with the string
        // parameter.
        cmd.CommandText = """
            SELECT TDONHANGCHITIETID, SUM(COALESCE(SOLUONG, 0))
            FROM WELMEDEX_INTEMLY
            WHERE CAST(TDONHANGID AS VARCHAR(100)) = @orderId
              AND COALESCE(STATUS, 30) = 30
              AND COALESCE(DAIN, 1) = 1
            GROUP BY TDONHANGCHITIETID
            """;
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;

        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows grouped under a NULL line id are skipped, so they never appear as a key.
            if (reader.IsDBNull(0)) continue;
            // Keys are trimmed and compared case-insensitively, so padded or differently cased
            // line ids map to the same entry.
            var lineId = reader.GetString(0).Trim();
            var sum = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1));
            // The decimal sum is rounded half away from zero and clamped at zero. For example, 2.5
            // becomes 3, and -1.2 becomes -1, which is then clamped to 0.
            result[lineId] = Math.Max(0, (int)Math.Round(sum, MidpointRounding.AwayFromZero));
        }
        return result;
    }

    public void RecordPrinted(IReadOnlyList<CupLabelPrintRecord> records)
    {
        // Records with a blank order id, a blank line id or a quantity of zero or less are
        // dropped. If nothing is left, no connection is opened.
        var list = records.Where(r =>
            !string.IsNullOrWhiteSpace(r.OrderId) &&
            !string.IsNullOrWhiteSpace(r.OrderLineId) &&
            r.Quantity > 0).ToList();
        if (list.Count == 0) return;

        using var conn = _factory.CreateConnection();
        EnsureSchema(conn);

        // The print run is looked up once from the first kept record's order id, and every
        // inserted row reuses it along with the same timestamp.
        var orderId = list[0].OrderId;
        var printRun = GetNextPrintRun(conn, orderId);
        var now = DateTime.Now;

        foreach (var record in list)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO WELMEDEX_INTEMLY
                    (ID, STATUS, USERMODIFIEDID, TIMEMODIFIED, TIMECREATED, SORTORDER, USERCREATEDID,
                     TDONHANGID, TDONHANGCHITIETID, DMATHANGID, SOLUONG, LANIN, THOIGIANIN, SUSERID, DAIN, NOTE)
                VALUES
                    (@id, 30, @userId, @now, @now, @sortOrder, @userId,
                     @orderId, @lineId, @productId, @qty, @printRun, @now, @userId, 1, @note)
                """;
            // A blank user id is replaced by Guid.Empty in uppercase "D" format. That value fills
            // USERMODIFIEDID, USERCREATEDID and SUSERID.
            var userId = string.IsNullOrWhiteSpace(record.UserExternalId)
                ? Guid.Empty.ToString("D").ToUpperInvariant()
                : record.UserExternalId;
            // Each row gets a fresh uppercase GUID as its ID.
            cmd.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
            cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
            cmd.Parameters.Add("@now", FbDbType.TimeStamp).Value = now;
            // SORTORDER and LANIN both receive the print-run number.
            cmd.Parameters.Add("@sortOrder", FbDbType.Integer).Value = printRun;
            cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = record.OrderId;
            cmd.Parameters.Add("@lineId", FbDbType.VarChar).Value = record.OrderLineId;
            cmd.Parameters.Add("@productId", FbDbType.VarChar).Value = record.ProductId;
            cmd.Parameters.Add("@qty", FbDbType.Decimal).Value = record.Quantity;
            cmd.Parameters.Add("@printRun", FbDbType.Integer).Value = printRun;
            // A null note is sent as DBNull, so NOTE is stored as NULL.
            cmd.Parameters.Add("@note", FbDbType.VarChar).Value = (object?)record.Note ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns one more than the highest LANIN stored for the order. If the highest is 3, the
    /// result is 4; if the order has no rows, COALESCE yields 0 and the result is 1.
    /// </summary>
    private static int GetNextPrintRun(FbConnection conn, string orderId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT COALESCE(MAX(LANIN), 0) + 1
            FROM WELMEDEX_INTEMLY
            WHERE CAST(TDONHANGID AS VARCHAR(100)) = @orderId
            """;
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
    }

    /// <summary>
    /// Runs several catalog queries on every call and throws InvalidOperationException at the first
    /// missing table or column.
    /// </summary>
    private static void EnsureSchema(FbConnection conn)
    {
        if (!TableExists(conn, TableName))
            throw new InvalidOperationException($"DB không đúng phiên bản: thiếu bảng {TableName}.");

        EnsureColumn(conn, "STATUS", "INTEGER DEFAULT 30");
        EnsureColumn(conn, "USERMODIFIEDID", "VARCHAR(144)");
        EnsureColumn(conn, "TIMEMODIFIED", "TIMESTAMP");
        EnsureColumn(conn, "TIMECREATED", "TIMESTAMP");
        EnsureColumn(conn, "SORTORDER", "INTEGER");
        EnsureColumn(conn, "USERCREATEDID", "VARCHAR(144)");
        EnsureColumn(conn, "TDONHANGID", "VARCHAR(144)");
        EnsureColumn(conn, "TDONHANGCHITIETID", "VARCHAR(144)");
        EnsureColumn(conn, "DMATHANGID", "VARCHAR(144)");
        EnsureColumn(conn, "SOLUONG", "NUMERIC(18, 2)");
        EnsureColumn(conn, "LANIN", "INTEGER");
        EnsureColumn(conn, "THOIGIANIN", "TIMESTAMP");
        EnsureColumn(conn, "SUSERID", "VARCHAR(144)");
        EnsureColumn(conn, "DAIN", "INTEGER");
        EnsureColumn(conn, "NOTE", "VARCHAR(1020)");
    }

    /// <summary>
    /// Throws when the named column is not found for TableName in RDB$RELATION_FIELDS.
    /// </summary>
    private static void EnsureColumn(FbConnection conn, string column, string definition)
    {
        if (!ColumnExists(conn, TableName, column))
            throw new InvalidOperationException($"DB không đúng phiên bản: thiếu cột {TableName}.{column}.");
    }

    private static bool TableExists(FbConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        // Relation names in the catalog are padded, so they are trimmed before comparison. Rows
        // whose system flag is nonzero are excluded, so only user tables match.
        cmd.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATIONS
            WHERE TRIM(RDB$RELATION_NAME) = @name
              AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            """;
        // Upper-cased to match how unquoted identifiers are stored in the catalog.
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = table.ToUpperInvariant();
        return cmd.ExecuteScalar() != null;
    }

    private static bool ColumnExists(FbConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATION_FIELDS
            WHERE TRIM(RDB$RELATION_NAME) = @table
              AND TRIM(RDB$FIELD_NAME) = @column
            """;
        // Both names are upper-cased for the same reason as in TableExists.
        cmd.Parameters.Add("@table", FbDbType.VarChar).Value = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.VarChar).Value = column.ToUpperInvariant();
        return cmd.ExecuteScalar() != null;
    }
}
