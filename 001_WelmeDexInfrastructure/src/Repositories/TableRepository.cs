/*
 * Reads and writes the rows of DBAN, each linked to a zone in DKHUVUC and checked against orders
 * in TDONHANG, on Firebird schemas whose column names vary. Every public method opens its own
 * connection and first resolves the real column names by probing candidate lists in priority
 * order. Keys may be integer or text columns. Reads turn each key into an int through
 * ConvertToInt, and writes map that int back to the stored key through ResolveIdValueByHash before
 * binding it with a parameter type that matches the column. Where a status column exists, reads
 * keep only rows holding 30, inserts write 30 and deletes write 0.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Infrastructure.Repositories;

/// <summary>
/// Holds no state besides the connection factory, so no connection or transaction spans two method
/// calls.
/// </summary>
public sealed class TableRepository : ITableRepository
{
    private readonly DbConnectionFactory _factory;

    public TableRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    public IReadOnlyList<Table> GetByZone(int zoneId)
    {
        // The schema lookups, the query and the reader all share this connection, which is
        // disposed when the method returns.
        using var conn = _factory.CreateConnection();
        var schema = ResolveTableSchema(conn);

        // When the zone key is text, the int zoneId cannot be compared to it in SQL. All rows are
        // fetched instead and compared after conversion, in the loop below.
        var zoneFkIsText = IsTextColumn(conn, "DBAN", schema.ZoneFkColumn);

        using var cmd = conn.CreateCommand();
        var statusFilter = schema.StatusColumn is null
            ? string.Empty
            : $"AND b.{schema.StatusColumn} = 30";
        // With zoneId 5 and an integer key, SQL filters on @zone = 5. With zoneId 0 or below,
        // every zone is returned. With zoneId 5 and a text key, every row is read and filtered in
        // memory.
        var canProbeNumericZone = zoneId > 0 && !zoneFkIsText;

        if (canProbeNumericZone)
        {
            cmd.CommandText =
                $"""
                SELECT b.{schema.IdColumn}, b.{schema.NameColumn}, b.{schema.ZoneFkColumn}
                FROM DBAN b
                WHERE 1=1 {statusFilter}
                  AND b.{schema.ZoneFkColumn} = @zone
                ORDER BY b.{schema.NameColumn}
                """;
            cmd.Parameters.Add("@zone", FbDbType.Integer).Value = zoneId;
        }
        else
        {
            cmd.CommandText =
                $"""
                SELECT b.{schema.IdColumn}, b.{schema.NameColumn}, b.{schema.ZoneFkColumn}
                FROM DBAN b
                WHERE 1=1 {statusFilter}
                ORDER BY b.{schema.NameColumn}
                """;
        }

        var list = new List<Table>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Text keys are trimmed before conversion, so a padded "12  " still parses to 12. A
            // null zone key becomes 0.
            var zoneKeyRaw = reader.IsDBNull(2) ? null : reader.GetValue(2) is string zoneText ? zoneText.Trim() : reader.GetValue(2);
            var actualZoneId = ConvertToInt(zoneKeyRaw);
            // A row is kept when SQL already filtered it, when no zone was requested, or when the
            // converted key equals zoneId. For a non-numeric key such as "K01", that means zoneId
            // must be the same hashed int a previous read produced.
            if (!(canProbeNumericZone || zoneId <= 0 || actualZoneId == zoneId))
            {
                continue;
            }

            // The id goes through the same trim and ConvertToInt path as the zone key, so numeric
            // text parses, other text is hashed and NULL becomes 0.
            list.Add(new Table
            {
                Id = reader.IsDBNull(0) ? 0 : ConvertToInt(reader.GetValue(0) is string idText ? idText.Trim() : reader.GetValue(0)),
                Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                ZoneId = actualZoneId
            });
        }

        return list;
    }

    /// <summary>
    /// The LEFT JOIN keeps tables that have no unpaid order, with a null order id, a null occupancy
    /// time and totals of 0. A table joined to two unpaid orders appears twice.
    /// </summary>
    public IReadOnlyList<TableSummary> GetSummariesByZone(string? zoneExternalId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveTableSchema(conn);
        // These columns fall back to a default name when no candidate exists, so a missing column
        // fails when the SQL runs. The two status columns have no default and simply drop their
        // filter when absent.
        var orderIdColumn = FirstExistingColumn(conn, "TDONHANG", "MADONHANG", "AUTOID", "ID") ?? "MADONHANG";
        var paymentColumn = FirstExistingColumn(conn, "TDONHANG", "DATHANHTOAN", "TRANGTHAI") ?? "DATHANHTOAN";
        var occupiedAtColumn = FirstExistingColumn(conn, "TDONHANG", "BATDAU", "THOIGIANDEN", "NGAYTAO") ?? "BATDAU";
        var tableRefColumn = FirstExistingColumn(conn, "TDONHANG", "DBANID", "MABAN", "BANID") ?? "DBANID";

        var orderStatusColumn = FirstExistingColumn(conn, "TDONHANG", "STATUS");
        var detailOrderRef = FirstExistingColumn(conn, "TDONHANGCHITIET", "TDONHANGID", "MADONHANG", "DONHANGID") ?? "TDONHANGID";
        var qtyColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "SOLUONG", "SL") ?? "SOLUONG";
        var priceColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "DONGIA", "GIA") ?? "DONGIA";
        var detailStatusColumn = FirstExistingColumn(conn, "TDONHANGCHITIET", "STATUS");
        var detailStatusFilter = detailStatusColumn is null ? string.Empty : $"AND ct.{detailStatusColumn} = 30";
        var orderStatusFilter = orderStatusColumn is null ? string.Empty : $"AND dh.{orderStatusColumn} = 30";
        var useZoneFilter = !string.IsNullOrWhiteSpace(zoneExternalId);
        var zoneFilter = useZoneFilter ? $"AND b.{schema.ZoneFkColumn} = @zone" : string.Empty;
        var statusFilter = schema.StatusColumn is null
            ? string.Empty
            : $"AND b.{schema.StatusColumn} = 30";

        using var cmd = conn.CreateCommand();
        // Keys are cast to VARCHAR(100) so GetString works whether the columns are integer or
        // text. Each total is a correlated sum over the order's detail rows. For details 2 × 15000
        // and 1 × 20000, Total is 50000 and ItemQuantity is 3. COALESCE turns a missing order into
        // 0.
        cmd.CommandText =
            $"""
            SELECT
                CAST(b.{schema.IdColumn} AS VARCHAR(100)),
                b.{schema.NameColumn},
                CAST(b.{schema.ZoneFkColumn} AS VARCHAR(100)),
                CAST(dh.{orderIdColumn} AS VARCHAR(100)),
                dh.{occupiedAtColumn},
                COALESCE((
                    SELECT SUM(ct.{qtyColumn} * ct.{priceColumn})
                    FROM TDONHANGCHITIET ct
                    WHERE ct.{detailOrderRef} = dh.{orderIdColumn}
                    {detailStatusFilter}
                ), 0) AS TONGTIEN,
                COALESCE((
                    SELECT SUM(ct.{qtyColumn})
                    FROM TDONHANGCHITIET ct
                    WHERE ct.{detailOrderRef} = dh.{orderIdColumn}
                    {detailStatusFilter}
                ), 0) AS TONGSOLUONG
            FROM DBAN b
            LEFT JOIN TDONHANG dh
                ON dh.{tableRefColumn} = b.{schema.IdColumn}
               AND dh.{paymentColumn}  = 0
               {orderStatusFilter}
            WHERE 1=1
              {statusFilter}
              {zoneFilter}
            ORDER BY b.{schema.ZoneFkColumn}, b.{schema.NameColumn}
            """;

        // zoneExternalId is the raw stored key rather than a hashed int. It is bound as Integer
        // only when the key column is numeric and the text parses.
        if (useZoneFilter)
        {
            AddTypedParameter(cmd, conn, "DBAN", schema.ZoneFkColumn, "@zone", zoneExternalId!);
        }

        var list = new List<TableSummary>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // TableId and ZoneId come from the trimmed text via ConvertToInt, while the external
            // ids keep the raw text for later lookups. An order id that is blank after trimming
            // becomes null.
            var tableExternalId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
            var zoneExternalIdValue = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();
            var orderId = reader.IsDBNull(3) ? null : reader.GetString(3).Trim();
            list.Add(new TableSummary
            {
                TableId = ConvertToInt(tableExternalId),
                TableExternalId = tableExternalId,
                TableName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                ZoneId = ConvertToInt(zoneExternalIdValue),
                ZoneExternalId = zoneExternalIdValue,
                OrderId = string.IsNullOrWhiteSpace(orderId) ? null : orderId,
                OccupiedAt = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                Total = reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture),
                ItemQuantity = reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetValue(6), CultureInfo.InvariantCulture)
            });
        }

        return list;
    }

    /// <summary>
    /// The int zone id is mapped back to the stored DKHUVUC key, and the method throws before
    /// inserting if no zone matches. A text id column gets a fresh GUID, and an integer one gets
    /// the next generator or MAX+1 value.
    /// </summary>
    public void AddTable(Table table)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveTableSchema(conn);
        var idIsText = IsTextColumn(conn, "DBAN", schema.IdColumn);
        var zoneIdColumn = ResolveZoneIdColumnForTable(conn, schema.ZoneFkColumn);
        var zoneIdValue = ResolveIdValueByHash(conn, "DKHUVUC", zoneIdColumn, table.ZoneId)
                          ?? throw new InvalidOperationException("Không tìm thấy khu vực tương ứng để thêm bàn.");

        var idValue = idIsText
            ? Guid.NewGuid().ToString("D")
            : GetNextIntId(conn, "DBAN", schema.IdColumn, "GEN_MABAN", "GEN_DBAN", "GEN_DBAN_ID").ToString(CultureInfo.InvariantCulture);

        // The two lists are index-aligned, so each column must be added together with its
        // placeholder. The status column gets a literal 30 rather than a parameter.
        var insertColumns = new List<string> { schema.IdColumn, schema.NameColumn, schema.ZoneFkColumn };
        var insertValues = new List<string> { "@id", "@name", "@zoneId" };

        if (schema.StatusColumn is not null)
        {
            insertColumns.Add(schema.StatusColumn);
            insertValues.Add("30");
        }

        if (schema.UserCreatedIdColumn is not null)
        {
            insertColumns.Add(schema.UserCreatedIdColumn);
            insertValues.Add("@userCreatedId");
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"INSERT INTO DBAN ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", insertValues)})";

        // For a numeric id column, the string from GetNextIntId parses back to an int and is bound
        // as Integer.
        AddTypedParameter(cmd, conn, "DBAN", schema.IdColumn, "@id", idValue);
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = table.Name.Trim();
        AddTypedParameter(cmd, conn, "DBAN", schema.ZoneFkColumn, "@zoneId", zoneIdValue);

        if (schema.UserCreatedIdColumn is not null)
        {
            // The creator column is filled with the first active user's key, or with a fallback
            // when no such user is found.
            AddTypedParameter(cmd, conn, "DBAN", schema.UserCreatedIdColumn, "@userCreatedId", ResolveDefaultUserKeyForWrite(conn, "DBAN", schema.UserCreatedIdColumn));
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Both the zone and the table are resolved from their int forms, and an unknown one throws
    /// before any SQL runs. Only the name and the zone change; the status column is left untouched.
    /// </summary>
    public void UpdateTable(Table table)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveTableSchema(conn);
        var zoneIdColumn = ResolveZoneIdColumnForTable(conn, schema.ZoneFkColumn);
        var zoneIdValue = ResolveIdValueByHash(conn, "DKHUVUC", zoneIdColumn, table.ZoneId)
                          ?? throw new InvalidOperationException("Không tìm thấy khu vực tương ứng để cập nhật bàn.");
        var tableIdValue = ResolveIdValueByHash(conn, "DBAN", schema.IdColumn, table.Id)
                           ?? throw new InvalidOperationException("Không tìm thấy bàn cần cập nhật.");

        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"""
            UPDATE DBAN
            SET {schema.NameColumn} = @name,
                {schema.ZoneFkColumn} = @zoneId
            WHERE {schema.IdColumn} = @id
            """;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = table.Name.Trim();
        AddTypedParameter(cmd, conn, "DBAN", schema.ZoneFkColumn, "@zoneId", zoneIdValue);
        AddTypedParameter(cmd, conn, "DBAN", schema.IdColumn, "@id", tableIdValue);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// With a status column, deletion sets the status to 0, which hides the row from every read
    /// filtering on 30. Without one, the row is removed outright.
    /// </summary>
    public void DeleteTable(int tableId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveTableSchema(conn);
        var tableIdValue = ResolveIdValueByHash(conn, "DBAN", schema.IdColumn, tableId)
                           ?? throw new InvalidOperationException("Không tìm thấy bàn cần xóa.");

        using var cmd = conn.CreateCommand();
        if (schema.StatusColumn is null)
        {
            cmd.CommandText = $"DELETE FROM DBAN WHERE {schema.IdColumn} = @id";
        }
        else
        {
            cmd.CommandText = $"UPDATE DBAN SET {schema.StatusColumn} = 0 WHERE {schema.IdColumn} = @id";
        }

        AddTypedParameter(cmd, conn, "DBAN", schema.IdColumn, "@id", tableIdValue);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// If the table key cannot be resolved, the int itself is used as the key text so the query
    /// still runs. An order counts as open when its payment column is 0.
    /// </summary>
    public bool HasOpenOrder(int tableId)
    {
        using var conn = _factory.CreateConnection();
        var schema = ResolveTableSchema(conn);
        var tableRefColumn = FirstExistingColumn(conn, "TDONHANG", "DBANID", "MABAN", "BANID") ?? "DBANID";
        var paymentColumn = FirstExistingColumn(conn, "TDONHANG", "DATHANHTOAN", "TRANGTHAI") ?? "DATHANHTOAN";
        var orderStatusColumn = FirstExistingColumn(conn, "TDONHANG", "STATUS");
        var tableIdValue = ResolveIdValueByHash(conn, "DBAN", schema.IdColumn, tableId) ?? tableId.ToString(CultureInfo.InvariantCulture);

        using var cmd = conn.CreateCommand();
        var orderStatusFilter = orderStatusColumn is null ? string.Empty : $"AND {orderStatusColumn} = 30";
        cmd.CommandText =
            $"""
            SELECT FIRST 1 1
            FROM TDONHANG
            WHERE {tableRefColumn} = @id
              AND {paymentColumn} = 0
              {orderStatusFilter}
            """;
        AddTypedParameter(cmd, conn, "TDONHANG", tableRefColumn, "@id", tableIdValue);
        // FIRST 1 1 returns one row or none, and ExecuteScalar gives null when there is no row.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// The id, name and zone columns are required and throw when absent. The status and creator
    /// columns are optional and yield null. Candidate order decides ties, so a DBAN holding both
    /// MABAN and ID uses MABAN.
    /// </summary>
    private static TableSchema ResolveTableSchema(FbConnection conn)
    {
        var idColumn = FirstExistingColumn(conn, "DBAN", "MABAN", "AUTOID", "ID", "IDBAN")
                       ?? throw new InvalidOperationException("Không tìm thấy cột mã bàn trong DBAN.");
        var nameColumn = FirstExistingColumn(conn, "DBAN", "TENBAN", "TEN", "NAME")
                         ?? throw new InvalidOperationException("Không tìm thấy cột tên bàn trong DBAN.");
        var zoneFkColumn = FirstExistingColumn(conn, "DBAN", "DKHUVUCID", "MAKHUVUC", "ZONEID", "KHUVUCID")
                           ?? throw new InvalidOperationException("Không tìm thấy cột khu vực trong DBAN.");
        var statusColumn = FirstExistingColumn(conn, "DBAN", "STATUS", "TRANGTHAI");
        var userCreatedIdColumn = FirstExistingColumn(conn, "DBAN", "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "CREATEDBY", "CREATEDUSERID");

        return new TableSchema(idColumn, nameColumn, zoneFkColumn, statusColumn, userCreatedIdColumn);
    }

    /// <summary>
    /// Generators are tried in the given order. The first one that exists supplies the id, and
    /// MAX+1 is used only when none exists.
    /// </summary>
    private static int GetNextIntId(FbConnection conn, string tableName, string idColumn, params string[] generatorCandidates)
    {
        foreach (var generatorName in generatorCandidates)
        {
            if (!GeneratorExists(conn, generatorName))
            {
                continue;
            }

            using var genCmd = conn.CreateCommand();
            // GEN_ID with step 1 advances the generator and returns its new value. The name is
            // spliced into the SQL only after GeneratorExists has matched it in the system table.
            genCmd.CommandText = $"SELECT GEN_ID({generatorName}, 1) FROM RDB$DATABASE";
            var genScalar = genCmd.ExecuteScalar();
            if (genScalar is not null)
            {
                return Convert.ToInt32(genScalar, CultureInfo.InvariantCulture);
            }
        }

        using var cmd = conn.CreateCommand();
        // If MAX is 12, the result is 13. For an empty table, COALESCE yields 0, so the result is
        // 1.
        cmd.CommandText = $"SELECT COALESCE(MAX({idColumn}), 0) + 1 FROM {tableName}";
        var scalar = cmd.ExecuteScalar();
        return scalar is null ? 1 : Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// RDB$GENERATOR_NAME is a space-padded CHAR column, hence the TRIM. Unquoted Firebird
    /// identifiers are stored in uppercase, hence ToUpperInvariant.
    /// </summary>
    private static bool GeneratorExists(FbConnection conn, string generatorName)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            SELECT FIRST 1 1
            FROM RDB$GENERATORS
            WHERE TRIM(RDB$GENERATOR_NAME) = @name
            """;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = generatorName.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Returns the first candidate the table has, or null when none match or the list is empty.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] columnCandidates)
    {
        foreach (var candidate in columnCandidates)
        {
            if (HasColumn(conn, table, candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Picks the DKHUVUC key column whose type should line up with DBAN's zone key. A text key in
    /// DBAN prefers ID and AUTOID, while a numeric one prefers MAKHUVUC. The method throws when
    /// DKHUVUC has none of the candidates.
    /// </summary>
    private static string ResolveZoneIdColumnForTable(FbConnection conn, string tableZoneFkColumn)
    {
        string? idColumn;
        if (IsTextColumn(conn, "DBAN", tableZoneFkColumn))
        {
            idColumn = FirstExistingColumn(conn, "DKHUVUC", "ID", "AUTOID", "IDKHUVUC", "MAKHUVUC");
        }
        else
        {
            idColumn = FirstExistingColumn(conn, "DKHUVUC", "MAKHUVUC", "AUTOID", "IDKHUVUC", "ID");
        }

        idColumn ??= FirstExistingColumn(conn, "DKHUVUC", "MAKHUVUC", "AUTOID", "ID", "IDKHUVUC");
        return idColumn ?? throw new InvalidOperationException("Khong tim thay cot khoa khu vuc trong DKHUVUC.");
    }

    private static bool HasTable(FbConnection conn, string table)
    {
        return FirebirdMetadataCache.HasTable(conn, table);
    }

    private static bool HasColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.HasColumn(conn, table, column);
    }

    /// <summary>
    /// A text column receives the string as VarChar. A numeric column receives an Integer when the
    /// string parses, so "42" becomes 42. Otherwise the string is sent as VarChar, so "abc" stays
    /// text.
    /// </summary>
    private static void AddTypedParameter(FbCommand cmd, FbConnection conn, string table, string column, string parameterName, string value)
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

    /// <summary>
    /// For an integer column, the number is returned as text without checking that a row exists.
    /// For a text column, every row is scanned and the first raw key whose ConvertToInt equals
    /// hashId is returned, so "K01" is found by passing the hash a read produced for it. Zero,
    /// negative values and no match all give null.
    /// </summary>
    private static string? ResolveIdValueByHash(FbConnection conn, string table, string idColumn, int hashId)
    {
        if (hashId <= 0)
        {
            return null;
        }

        if (!IsTextColumn(conn, table, idColumn))
        {
            return hashId.ToString(CultureInfo.InvariantCulture);
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT CAST({idColumn} AS VARCHAR(100)) FROM {table}";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }

            var raw = reader.GetString(0).Trim();
            if (raw.Length == 0)
            {
                continue;
            }

            if (ConvertToInt(raw) == hashId)
            {
                return raw;
            }
        }

        return null;
    }

    private static bool IsTextColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.IsTextColumn(conn, table, column);
    }

    /// <summary>
    /// Uses the first active user's key when there is one. Otherwise it returns "1" for a numeric
    /// creator column and "SYSTEM" for a text one.
    /// </summary>
    private static string ResolveDefaultUserKeyForWrite(FbConnection conn, string table, string userColumn)
    {
        var userId = TryGetFirstActiveUserId(conn);
        if (!string.IsNullOrWhiteSpace(userId))
        {
            return userId!;
        }

        if (!IsTextColumn(conn, table, userColumn))
        {
            return "1";
        }

        return "SYSTEM";
    }

    /// <summary>
    /// Returns null when SUSER or a usable key column is absent. Otherwise it returns the lowest
    /// key, taken from active rows when a status column exists.
    /// </summary>
    private static string? TryGetFirstActiveUserId(FbConnection conn)
    {
        if (!HasTable(conn, "SUSER"))
        {
            return null;
        }

        var idColumn = FirstExistingColumn(conn, "SUSER", "MANHANVIEN", "MANGUOIDUNG", "ID", "AUTOID");
        if (idColumn is null)
        {
            return null;
        }

        var statusColumn = FirstExistingColumn(conn, "SUSER", "STATUS", "TRANGTHAI");
        var statusWhere = statusColumn is null ? string.Empty : $"WHERE {statusColumn} = 30";

        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"""
            SELECT FIRST 1 CAST({idColumn} AS VARCHAR(100))
            FROM SUSER
            {statusWhere}
            ORDER BY {idColumn}
            """;
        var result = cmd.ExecuteScalar();
        // ExecuteScalar returns DBNull for a SQL NULL key and null when no row matches, and both
        // map to null here.
        return result is null or DBNull ? null : Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
    }

    /// <summary>
    /// Integer types pass through, and parsable strings become their number, so "15" gives 15.
    /// Other strings give their hash code masked to a non-negative value. Every other type,
    /// including decimal and null, gives 0.
    /// </summary>
    private static int ConvertToInt(object? value)
    {
        return value switch
        {
            int i => i,
            long l => (int)l,
            short s => s,
            string text when int.TryParse(text, out var parsed) => parsed,
            string text => Math.Abs(text.GetHashCode() & int.MaxValue),
            _ => 0
        };
    }

    /// <summary>
    /// The column names resolved for DBAN. A null StatusColumn or UserCreatedIdColumn turns off
    /// status filtering and soft delete, or creator stamping, respectively.
    /// </summary>
    private readonly record struct TableSchema(string IdColumn, string NameColumn, string ZoneFkColumn, string? StatusColumn, string? UserCreatedIdColumn);
}
