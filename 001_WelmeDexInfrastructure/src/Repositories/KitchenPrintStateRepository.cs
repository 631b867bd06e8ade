/*
 * Keeps a running record of how much of each order line has been printed for the kitchen, by
 * appending rows to TINCHEBIEN and netting them back per line. The write methods filter the
 * records and verify the schema. They take the order's next LANIN run number, insert one row per
 * record (status 30 for prints, 40 for cancellations) and then stamp the order's modified time in
 * TDONHANG. The read method sums those rows per order line. The overload taking a connection and
 * transaction runs every statement inside the caller's transaction, while the other methods open
 * their own connection through the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Repositories;

public sealed class KitchenPrintStateRepository : IKitchenPrintStateRepository
{
    private const string TableName = "TINCHEBIEN";
    private readonly DbConnectionFactory _factory;

    public KitchenPrintStateRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns net printed quantity per order line for one order, keyed case-insensitively by
    /// trimmed line id; a blank order id returns an empty map without touching the database.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> GetPrintedQuantities(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            return new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        }

        using var conn = _factory.CreateConnection();
        EnsureSchema(conn);

        using var cmd = conn.CreateCommand();
        // Only rows with DAIN = 1 count, and a NULL STATUS is treated as 30. Status 30 rows add
        // their quantity and status 40 rows subtract it, so rows of 3 and 2 at status 30 plus 1 at
        // status 40 give 4.
        cmd.CommandText = """
SELECT
    TDONHANGCHITIETID,
    SUM(CASE
        WHEN COALESCE(STATUS, 30) = 40 THEN -COALESCE(SOLUONG, 0)
        ELSE COALESCE(SOLUONG, 0)
    END)
FROM TINCHEBIEN
WHERE TDONHANGID = @orderId
  AND COALESCE(STATUS, 30) IN (30, 40)
  AND COALESCE(DAIN, 0) = 1
GROUP BY TDONHANGCHITIETID
""";
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;

        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows without a line id are grouped together under NULL and skipped, since they
            // cannot be keyed.
            if (reader.IsDBNull(0))
            {
                continue;
            }

            var orderLineId = reader.GetString(0).Trim();
            var quantity = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1));
            // Clamps at zero, so a line with more status 40 quantity than status 30 (e.g. 2 − 5)
            // reports 0 rather than −3.
            result[orderLineId] = Math.Max(0m, quantity);
        }

        return result;
    }

    public void RecordPrinted(IReadOnlyList<KitchenPrintRecord> records)
    {
        // Drops records with a blank order id, a blank line id or a non-positive quantity; if
        // nothing is left, no connection is opened and nothing is written.
        var validRecords = GetValidRecords(records);
        if (validRecords.Count == 0)
        {
            return;
        }

        using var conn = _factory.CreateConnection();
        EnsureSchema(conn);
        RecordCore(conn, null, validRecords, status: 30);
    }

    /// <summary>
    /// Same as the other RecordPrinted, but the schema checks, inserts and order update all use the
    /// given transaction, so they commit or roll back with the caller's work.
    /// </summary>
    public void RecordPrinted(FbConnection conn, FbTransaction transaction, IReadOnlyList<KitchenPrintRecord> records)
    {
        var validRecords = GetValidRecords(records);
        if (validRecords.Count == 0)
        {
            return;
        }

        EnsureSchema(conn, transaction);
        RecordCore(conn, transaction, validRecords, status: 30);
    }

    public void RecordCancelled(IReadOnlyList<KitchenPrintRecord> records)
    {
        var validRecords = GetValidRecords(records);
        if (validRecords.Count == 0)
        {
            return;
        }

        using var conn = _factory.CreateConnection();
        EnsureSchema(conn);
        // Cancellations are stored as new status 40 rows rather than by changing earlier rows,
        // which is why GetPrintedQuantities subtracts them.
        RecordCore(conn, null, validRecords, status: 40);
    }

    private static List<KitchenPrintRecord> GetValidRecords(IReadOnlyList<KitchenPrintRecord> records)
    {
        return records
            .Where(record =>
                !string.IsNullOrWhiteSpace(record.OrderId) &&
                !string.IsNullOrWhiteSpace(record.OrderLineId) &&
                record.Quantity > 0)
            .ToList();
    }

    /// <summary>
    /// The run number and the TDONHANG update both come from the first record's order id, while
    /// each inserted row uses its own record's OrderId. Every row in one call shares the same run
    /// number and timestamp.
    /// </summary>
    private static void RecordCore(FbConnection conn, FbTransaction? transaction, List<KitchenPrintRecord> validRecords, int status)
    {
        var orderId = validRecords[0].OrderId;
        var printRun = GetNextPrintRun(conn, transaction, orderId);
        var now = DateTime.Now;

        foreach (var record in validRecords)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
INSERT INTO TINCHEBIEN
    (ID, STATUS, USERMODIFIEDID, TIMEMODIFIED, TIMECREATED, SORTORDER, USERCREATEDID,
     DMATHANGID, SOLUONG, LANIN, TDONHANGID, THOIGIANIN, SUSERID, DAIN, NOTE, TDONHANGCHITIETID)
VALUES
    (@id, @status, @userId, @now, @now, @sortOrder, @userId,
     @productId, @qty, @printRun, @orderId, @now, @userId, 1, @note, @lineId)
""";
            // A blank user id falls back to Guid.Empty in upper-case "D" format and is written to
            // all three user columns.
            var userId = string.IsNullOrWhiteSpace(record.UserExternalId) ? Guid.Empty.ToString("D").ToUpperInvariant() : record.UserExternalId;
            cmd.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
            cmd.Parameters.Add("@status", FbDbType.Integer).Value = status;
            cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
            cmd.Parameters.Add("@now", FbDbType.TimeStamp).Value = now;
            // SORTORDER receives the same value as LANIN.
            cmd.Parameters.Add("@sortOrder", FbDbType.Integer).Value = printRun;
            cmd.Parameters.Add("@productId", FbDbType.VarChar).Value = record.ProductId;
            cmd.Parameters.Add("@qty", FbDbType.Decimal).Value = record.Quantity;
            cmd.Parameters.Add("@printRun", FbDbType.Integer).Value = printRun;
            cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = record.OrderId;
            cmd.Parameters.Add("@note", FbDbType.VarChar).Value = (object?)record.Note ?? DBNull.Value;
            cmd.Parameters.Add("@lineId", FbDbType.VarChar).Value = record.OrderLineId;
            cmd.ExecuteNonQuery();
        }

        // Runs after the inserts, so the order's modified time is updated only if every insert
        // succeeded.
        TouchOrderVersion(conn, transaction, orderId, now);
    }

    /// <summary>
    /// Returns one more than the highest LANIN across all of the order's rows, whatever their
    /// status or DAIN value, so runs 1 and 2 give 3 and an order with no rows gives 1.
    /// </summary>
    private static int GetNextPrintRun(FbConnection conn, FbTransaction? transaction, string orderId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
SELECT COALESCE(MAX(LANIN), 0) + 1
FROM TINCHEBIEN
WHERE TDONHANGID = @orderId
""";
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
    }

    /// <summary>
    /// Creates nothing; it only confirms that the table and each listed column exist, throwing
    /// InvalidOperationException at the first one missing. The definition strings are passed along
    /// but not used.
    /// </summary>
    private static void EnsureSchema(FbConnection conn, FbTransaction? transaction = null)
    {
        if (!TableExists(conn, TableName, transaction))
        {
            throw new InvalidOperationException("DB khong dung phien ban: thieu bang TINCHEBIEN.");
        }

        EnsureColumn(conn, "STATUS", "INTEGER DEFAULT 30", transaction);
        EnsureColumn(conn, "USERMODIFIEDID", "VARCHAR(144)", transaction);
        EnsureColumn(conn, "TIMEMODIFIED", "TIMESTAMP", transaction);
        EnsureColumn(conn, "TIMECREATED", "TIMESTAMP", transaction);
        EnsureColumn(conn, "SORTORDER", "INTEGER", transaction);
        EnsureColumn(conn, "USERCREATEDID", "VARCHAR(144)", transaction);
        EnsureColumn(conn, "DMATHANGID", "VARCHAR(144)", transaction);
        EnsureColumn(conn, "SOLUONG", "NUMERIC(18, 2)", transaction);
        EnsureColumn(conn, "LANIN", "INTEGER", transaction);
        EnsureColumn(conn, "TDONHANGID", "VARCHAR(144)", transaction);
        EnsureColumn(conn, "THOIGIANIN", "TIMESTAMP", transaction);
        EnsureColumn(conn, "SUSERID", "VARCHAR(144)", transaction);
        EnsureColumn(conn, "DAIN", "INTEGER", transaction);
        EnsureColumn(conn, "NOTE", "VARCHAR(1020)", transaction);
        EnsureColumn(conn, "TDONHANGCHITIETID", "VARCHAR(144)", transaction);
    }

    private static void EnsureColumn(FbConnection conn, string column, string definition, FbTransaction? transaction = null)
    {
        if (!ColumnExists(conn, TableName, column, transaction))
        {
            throw new InvalidOperationException($"DB khong dung phien ban: thieu cot {TableName}.{column}.");
        }
    }

    /// <summary>
    /// Firebird stores unquoted names in upper case, padded, in the RDB$ system tables, hence the
    /// TRIM here and the upper-casing of the parameter. System tables are excluded by the flag
    /// check.
    /// </summary>
    private static bool TableExists(FbConnection conn, string table, FbTransaction? transaction = null)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
SELECT FIRST 1 1
FROM RDB$RELATIONS
WHERE TRIM(RDB$RELATION_NAME) = @name
  AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
""";
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = table.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    private static bool ColumnExists(FbConnection conn, string table, string column, FbTransaction? transaction = null)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
SELECT FIRST 1 1
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @table
  AND TRIM(RDB$FIELD_NAME) = @column
""";
        cmd.Parameters.Add("@table", FbDbType.VarChar).Value = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.VarChar).Value = column.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    private static void TouchOrderVersion(FbConnection conn, FbTransaction? transaction, string orderId, DateTime now)
    {
        // Picks the first of MADONHANG, AUTOID or ID that exists on TDONHANG, defaulting to
        // MADONHANG when none is found.
        var idColumn = FirstExistingColumn(conn, "TDONHANG", transaction, "MADONHANG", "AUTOID", "ID") ?? "MADONHANG";
        var modifiedColumn = FirstExistingColumn(conn, "TDONHANG", transaction, "TIMEMODIFIED", "MODIFIEDAT", "UPDATEDAT", "NGAYSUA");
        // When TDONHANG has none of the candidate timestamp columns, the update is skipped without
        // error.
        if (modifiedColumn is null)
        {
            return;
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        // Column names cannot be parameters, so they are interpolated from the fixed candidate
        // lists. The id is cast to VARCHAR so numeric and text keys can both be compared with the
        // string order id.
        cmd.CommandText = $"UPDATE TDONHANG SET {modifiedColumn} = @now WHERE CAST({idColumn} AS VARCHAR(100)) = @orderId";
        cmd.Parameters.Add("@now", FbDbType.TimeStamp).Value = now;
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Tries candidates in the order given, issuing one ColumnExists query each until one matches;
    /// returns null if none exists.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, FbTransaction? transaction, params string[] columnCandidates)
    {
        return columnCandidates.FirstOrDefault(candidate => ColumnExists(conn, table, candidate, transaction));
    }
}
