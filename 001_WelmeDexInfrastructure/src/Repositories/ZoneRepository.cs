/*
 * Reads and writes zone rows in the Firebird table DKHUVUC, fitting each statement to whichever
 * columns the database actually has. Each public method opens its own connection and calls
 * ResolveZoneSchema to pick column names from candidate lists. It then builds SQL from those names
 * and binds values with a type that matches the column. Zones carry an int Id: numeric keys pass
 * through unchanged, while text keys are turned into an int by ConvertToInt and mapped back to the
 * stored key by ResolveIdValueByHash, which Update, Delete and HasTables rely on. SaveZoneOrder
 * works with the raw key text kept in ExternalId instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Repositories;

public sealed class ZoneRepository : IZoneRepository
{
    /// <summary>
    /// Source of a fresh connection for each public call; each method disposes its connection when
    /// it returns.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public ZoneRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns zones in display order, limited to rows that pass the optional status and item-type
    /// filters.
    /// </summary>
    public IReadOnlyList<Zone> GetAll()
    {
        using var conn = _factory.CreateConnection();
        var zoneSchema = ResolveZoneSchema(conn);

        using var cmd = conn.CreateCommand();

        var whereClauses = new List<string>();
        // Each filter is added only when its column exists: with both columns the clause becomes
        // "WHERE STATUS = 30 AND ITEMTYPE = 0", and with neither every row is returned.
        if (zoneSchema.StatusColumn is not null)
            whereClauses.Add($"{zoneSchema.StatusColumn} = 30");
        if (zoneSchema.ItemTypeColumn is not null)
            whereClauses.Add($"{zoneSchema.ItemTypeColumn} = 0");

        var whereClause = whereClauses.Count > 0
            ? "WHERE " + string.Join(" AND ", whereClauses)
            : string.Empty;

        // A text sort column holds zero-padded positions and a numeric one is ordered as a number;
        // rows with no value sort after the others as 999999, and ties fall back to the name.
        var orderClause = zoneSchema.SortOrderColumn is not null
            ? (IsTextColumn(conn, "DKHUVUC", zoneSchema.SortOrderColumn)
                ? $"COALESCE(TRIM(CAST({zoneSchema.SortOrderColumn} AS VARCHAR(100))), '999999'), {zoneSchema.NameColumn}"
                : $"COALESCE({zoneSchema.SortOrderColumn}, 999999), {zoneSchema.NameColumn}")
            : zoneSchema.NameColumn;

        // Only column names chosen by ResolveZoneSchema from fixed candidate lists are
        // interpolated here.
        cmd.CommandText = $"""
            SELECT {zoneSchema.IdColumn}, {zoneSchema.NameColumn}
            FROM DKHUVUC
            {whereClause}
            ORDER BY {orderClause}
            """;

        var list = new List<Zone>();
        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            // Id and ExternalId come from the same key. Padded text is trimmed before ConvertToInt
            // so the int matches what ResolveIdValueByHash computes for the same key, e.g. "12  "
            // gives Id 12 and ExternalId "12", while a non-numeric key gets a hashed Id.
            list.Add(new Zone
            {
                Id = reader.IsDBNull(0) ? 0 : ConvertToInt(reader.GetValue(0) is string idText ? idText.Trim() : reader.GetValue(0)),
                ExternalId = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0))?.Trim() ?? string.Empty,
                Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim()
            });
        }

        return list;
    }

    /// <summary>
    /// Inserts a zone with a newly generated key. The zone's own Id is ignored.
    /// </summary>
    public void AddZone(Zone zone)
    {
        using var conn = _factory.CreateConnection();
        var zoneSchema = ResolveZoneSchema(conn);

        // A text key column gets a new GUID string. A numeric one gets the next value from the
        // first generator that exists, or MAX+1 when none does.
        var newIdText = IsTextColumn(conn, "DKHUVUC", zoneSchema.IdColumn)
            ? Guid.NewGuid().ToString("D")
            : GetNextIntId(
                    conn,
                    "DKHUVUC",
                    zoneSchema.IdColumn,
                    "GEN_MAKHUVUC",
                    "GEN_DKHUVUC",
                    "GEN_DKHUVUC_ID")
                .ToString(CultureInfo.InvariantCulture);

        using var cmd = conn.CreateCommand();
        var insertColumns = new List<string> { zoneSchema.IdColumn, zoneSchema.NameColumn };
        var insertValues = new List<string> { "@id", "@name" };

        // Status 30 and item type 0 are the same values GetAll filters on, so a new zone is listed
        // by GetAll.
        if (zoneSchema.StatusColumn is not null)
        {
            insertColumns.Add(zoneSchema.StatusColumn);
            insertValues.Add("30");
        }

        if (zoneSchema.ItemTypeColumn is not null)
        {
            insertColumns.Add(zoneSchema.ItemTypeColumn);
            insertValues.Add("0");
        }

        if (zoneSchema.UserCreatedIdColumn is not null)
        {
            insertColumns.Add(zoneSchema.UserCreatedIdColumn);
            insertValues.Add("@userCreatedId");
        }

        cmd.CommandText = $"""
            INSERT INTO DKHUVUC ({string.Join(", ", insertColumns)})
            VALUES ({string.Join(", ", insertValues)})
            """;
        // The key is bound as text or integer to match the column, so a GUID string is never
        // parsed as a number.
        AddTypedParameter(cmd, conn, "DKHUVUC", zoneSchema.IdColumn, "@id", newIdText);
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = zone.Name.Trim();
        if (zoneSchema.UserCreatedIdColumn is not null)
        {
            AddTypedParameter(
                cmd,
                conn,
                "DKHUVUC",
                zoneSchema.UserCreatedIdColumn!,
                "@userCreatedId",
                ResolveDefaultUserKeyForWrite(conn, "DKHUVUC", zoneSchema.UserCreatedIdColumn!));
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Renames the zone whose Id maps to a stored key. It throws InvalidOperationException when no
    /// key matches.
    /// </summary>
    public void UpdateZone(Zone zone)
    {
        using var conn = _factory.CreateConnection();
        var zoneSchema = ResolveZoneSchema(conn);
        // Turns the int Id back into the stored key value. A text key needs a table scan here.
        var zoneIdForSql = ResolveIdValueByHash(conn, "DKHUVUC", zoneSchema.IdColumn, zone.Id)
                           ?? throw new InvalidOperationException("Không tìm thấy khu vực cần cập nhật.");

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            UPDATE DKHUVUC
            SET {zoneSchema.NameColumn} = @name
            WHERE {zoneSchema.IdColumn} = @id
            """;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = zone.Name.Trim();
        AddTypedParameter(cmd, conn, "DKHUVUC", zoneSchema.IdColumn, "@id", zoneIdForSql);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes a zone by its int Id and throws InvalidOperationException when no key matches.
    /// </summary>
    public void DeleteZone(int zoneId)
    {
        using var conn = _factory.CreateConnection();
        var zoneSchema = ResolveZoneSchema(conn);
        var zoneIdForSql = ResolveIdValueByHash(conn, "DKHUVUC", zoneSchema.IdColumn, zoneId)
                           ?? throw new InvalidOperationException("Không tìm thấy khu vực cần xóa.");

        using var cmd = conn.CreateCommand();
        // When a status column exists, the zone is deleted softly by setting its status to 0,
        // which drops it from GetAll's status = 30 filter. Otherwise the row is physically
        // deleted.
        if (zoneSchema.StatusColumn is null)
        {
            cmd.CommandText = $"DELETE FROM DKHUVUC WHERE {zoneSchema.IdColumn} = @id";
        }
        else
        {
            cmd.CommandText = $"""
                UPDATE DKHUVUC SET {zoneSchema.StatusColumn} = 0
                WHERE {zoneSchema.IdColumn} = @id
                """;
        }
        AddTypedParameter(cmd, conn, "DKHUVUC", zoneSchema.IdColumn, "@id", zoneIdForSql);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reports whether any row in DBAN references the zone, counting only rows with status 30 when
    /// DBAN has a status column.
    /// </summary>
    public bool HasTables(int zoneId)
    {
        using var conn = _factory.CreateConnection();
        var zoneSchema = ResolveZoneSchema(conn);
        // If no candidate column exists, MAKHUVUC is assumed anyway.
        var fkInDban = FirstExistingColumn(
            conn,
            "DBAN",
            "DKHUVUCID",
            "MAKHUVUC",
            "ZONEID",
            "KHUVUCID") ?? "MAKHUVUC";
        var dbanStatusColumn = FirstExistingColumn(
            conn,
            "DBAN",
            "STATUS",
            "TRANGTHAI");
        // If no stored key matches, or the Id is 0 or negative, the Id's decimal text is used as
        // the key.
        var zoneIdForSql = ResolveIdValueByHash(conn, "DKHUVUC", zoneSchema.IdColumn, zoneId)
                           ?? zoneId.ToString(CultureInfo.InvariantCulture);

        using var cmd = conn.CreateCommand();
        var statusFilter = dbanStatusColumn is null
            ? string.Empty
            : $"AND {dbanStatusColumn} = 30";
        cmd.CommandText = $"""
            SELECT FIRST 1 1
            FROM DBAN
            WHERE {fkInDban} = @id
              {statusFilter}
            """;
        AddTypedParameter(cmd, conn, "DBAN", fkInDban, "@id", zoneIdForSql);
        // SELECT FIRST 1 1 yields a value only when at least one row matches, so a null scalar
        // means no rows reference the zone.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Writes positions 1..n into the sort column, in list order, for the zones identified by their
    /// ExternalId. Nothing happens for a null or empty list, or when the table has no sort column.
    /// </summary>
    public void SaveZoneOrder(IReadOnlyList<string> zoneExternalIdsInOrder)
    {
        if (zoneExternalIdsInOrder == null || zoneExternalIdsInOrder.Count == 0)
            return;

        using var conn = _factory.CreateConnection();
        var zoneSchema = ResolveZoneSchema(conn);
        if (zoneSchema.SortOrderColumn is null)
            return;

        // The column types are read before the transaction opens: once it is open, this connection
        // refuses a metadata query outside it.
        IsTextColumn(conn, "DKHUVUC", zoneSchema.SortOrderColumn);
        IsTextColumn(conn, "DKHUVUC", zoneSchema.IdColumn);

        using var tx = conn.BeginTransaction();
        // Positions come from the list index, so skipped entries leave gaps: ["A", " ", "B"]
        // writes A=1 and B=3.
        for (var i = 0; i < zoneExternalIdsInOrder.Count; i++)
        {
            // Null or blank entries are skipped. Other entries are matched as raw key text, not
            // through the hashed Id.
            var rawId = zoneExternalIdsInOrder[i]?.Trim();
            if (string.IsNullOrWhiteSpace(rawId))
                continue;

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"""
                UPDATE DKHUVUC
                SET {zoneSchema.SortOrderColumn} = @sortOrder
                WHERE {zoneSchema.IdColumn} = @id
                """;
            AddSortOrderParameter(cmd, conn, "DKHUVUC", zoneSchema.SortOrderColumn!, "@sortOrder", i + 1);
            AddTypedParameter(cmd, conn, "DKHUVUC", zoneSchema.IdColumn, "@id", rawId);
            cmd.ExecuteNonQuery();
        }

        // All updates commit together. An exception before this line leaves none of them
        // committed.
        tx.Commit();
    }

    /// <summary>
    /// Chooses the column names used by the public methods. The key and name columns are required
    /// and the others may be null.
    /// </summary>
    private static ZoneSchema ResolveZoneSchema(FbConnection conn)
    {
        var zoneFkInDban = FirstExistingColumn(
            conn,
            "DBAN",
            "DKHUVUCID",
            "MAKHUVUC",
            "ZONEID",
            "KHUVUCID");

        // When the zone reference in DBAN is a text column, text-style keys such as ID are tried
        // first. Otherwise MAKHUVUC is tried first.
        var zoneIdColumn = zoneFkInDban is not null && IsTextColumn(conn, "DBAN", zoneFkInDban)
            ? FirstExistingColumn(
                conn,
                "DKHUVUC",
                "ID",
                "AUTOID",
                "IDKHUVUC",
                "MAKHUVUC")
            : FirstExistingColumn(
                conn,
                "DKHUVUC",
                "MAKHUVUC",
                "AUTOID",
                "IDKHUVUC",
                "ID");

        // This fallback only runs when the chosen candidate list found nothing.
        zoneIdColumn ??= FirstExistingColumn(
            conn,
            "DKHUVUC",
            "MAKHUVUC",
            "AUTOID",
            "ID",
            "IDKHUVUC");
        if (zoneIdColumn is null)
            throw new InvalidOperationException("Khong tim thay cot ma khu vuc trong DKHUVUC.");

        // A name column is required: without one, this throws InvalidOperationException and no
        // public method can run.
        var zoneNameColumn = FirstExistingColumn(
            conn,
            "DKHUVUC",
            "TENKHUVUC",
            "TEN",
            "NAME")
            ?? throw new InvalidOperationException("Khong tim thay cot ten khu vuc trong DKHUVUC.");

        var zoneStatusColumn = FirstExistingColumn(
            conn,
            "DKHUVUC",
            "STATUS",
            "TRANGTHAI");

        var zoneItemTypeColumn = FirstExistingColumn(
            conn,
            "DKHUVUC",
            "ITEMTYPE",
            "LOAI");

        var zoneSortColumn = FirstExistingColumn(
            conn,
            "DKHUVUC",
            "SORTORDER",
            "THUTU",
            "STT",
            "ORDERNO");

        // This column is only used by AddZone to record a creating user.
        var zoneUserCreatedIdColumn = FirstExistingColumn(
            conn,
            "DKHUVUC",
            "USERCREATEDID",
            "MANGUOIDUNG",
            "MANHANVIEN",
            "USERID",
            "CNHANVIENID",
            "CREATEDBY",
            "CREATEDUSERID");

        return new ZoneSchema(
            zoneIdColumn,
            zoneNameColumn,
            zoneStatusColumn,
            zoneItemTypeColumn,
            zoneSortColumn,
            zoneUserCreatedIdColumn);
    }

    /// <summary>
    /// Column names resolved for DKHUVUC. The nullable members are null when the table lacks every
    /// candidate for that role.
    /// </summary>
    private readonly record struct ZoneSchema(
        string IdColumn,
        string NameColumn,
        string? StatusColumn,
        string? ItemTypeColumn,
        string? SortOrderColumn,
        string? UserCreatedIdColumn);

    /// <summary>
    /// Gets the next integer key. The first existing generator wins, and GEN_ID advances it by 1
    /// even if the insert later fails.
    /// </summary>
    private static int GetNextIntId(FbConnection conn, string tableName, string idColumn, params string[] generatorCandidates)
    {
        foreach (var generatorName in generatorCandidates)
        {
            if (!GeneratorExists(conn, generatorName))
                continue;

            using var genCmd = conn.CreateCommand();
            // RDB$DATABASE has exactly one row, so this returns a single value.
            genCmd.CommandText = $"SELECT GEN_ID({generatorName}, 1) FROM RDB$DATABASE";
            var genScalar = genCmd.ExecuteScalar();
            if (genScalar is not null)
                return Convert.ToInt32(genScalar, CultureInfo.InvariantCulture);
        }

        using var cmd = conn.CreateCommand();
        // Used only when no candidate generator exists. An empty table yields 1.
        cmd.CommandText = $"SELECT COALESCE(MAX({idColumn}), 0) + 1 FROM {tableName}";
        var scalar = cmd.ExecuteScalar();
        return scalar is null ? 1 : Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Looks up the generator in the system table by its upper-cased name.
    /// </summary>
    private static bool GeneratorExists(FbConnection conn, string generatorName)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$GENERATORS
            WHERE TRIM(RDB$GENERATOR_NAME) = @name
            """;
        // Firebird stores unquoted identifiers in upper case and pads RDB$GENERATOR_NAME with
        // spaces, hence the upper-casing here and the TRIM in the query.
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = generatorName.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Returns the first candidate the table has, in argument order, or null when there is none.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] columnCandidates)
    {
        foreach (var column in columnCandidates)
        {
            if (HasColumn(conn, table, column))
                return column;
        }

        return null;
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
    /// Binds a text value with the type of the target column. Text columns get VarChar; other
    /// columns get Integer when the value parses as an int.
    /// </summary>
    private static void AddTypedParameter(FbCommand cmd, FbConnection conn, string table, string column, string parameterName, string value)
    {
        if (IsTextColumn(conn, table, column))
        {
            cmd.Parameters.Add(parameterName, FbDbType.VarChar).Value = value;
            return;
        }

        // A value that does not parse, such as a GUID bound to a numeric column, is still sent as
        // VarChar.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
        {
            cmd.Parameters.Add(parameterName, FbDbType.VarChar).Value = value;
            return;
        }

        cmd.Parameters.Add(parameterName, FbDbType.Integer).Value = intValue;
    }

    /// <summary>
    /// Binds a sort position so that ordering by the column gives numeric order whether the column
    /// is text or numeric.
    /// </summary>
    private static void AddSortOrderParameter(
        FbCommand cmd,
        FbConnection conn,
        string table,
        string sortColumn,
        string parameterName,
        int order)
    {
        if (IsTextColumn(conn, table, sortColumn))
        {
            // Zero-padding keeps text order equal to number order: 7 becomes "000007", which sorts
            // before "000012".
            cmd.Parameters.Add(parameterName, FbDbType.VarChar).Value = order.ToString("D6", CultureInfo.InvariantCulture);
            return;
        }

        cmd.Parameters.Add(parameterName, FbDbType.Integer).Value = order;
    }

    private static bool IsTextColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.IsTextColumn(conn, table, column);
    }

    /// <summary>
    /// Chooses the value written to the creating-user column. It prefers the first user found in
    /// SUSER, then falls back to "SYSTEM" for a text column or "1" otherwise.
    /// </summary>
    private static string? ResolveDefaultUserKeyForWrite(FbConnection conn, string table, string userColumn)
    {
        var activeUserId = TryGetFirstActiveUserId(conn);
        if (!string.IsNullOrWhiteSpace(activeUserId))
            return activeUserId;

        // Fallback for environments without SUSER seed data.
        return IsTextColumn(conn, table, userColumn) ? "SYSTEM" : "1";
    }

    /// <summary>
    /// Returns the smallest user key in SUSER, limited to status 30 when a status column exists. It
    /// returns null when the table, its key column or a matching row is missing.
    /// </summary>
    private static string? TryGetFirstActiveUserId(FbConnection conn)
    {
        if (!HasTable(conn, "SUSER"))
            return null;

        var userIdColumn = FirstExistingColumn(
            conn,
            "SUSER",
            "MANHANVIEN",
            "MANGUOIDUNG",
            "ID",
            "AUTOID");
        if (userIdColumn is null)
            return null;

        var userStatusColumn = FirstExistingColumn(
            conn,
            "SUSER",
            "STATUS",
            "TRANGTHAI");

        var whereStatus = userStatusColumn is null
            ? string.Empty
            : $"WHERE {userStatusColumn} = 30";

        using var cmd = conn.CreateCommand();
        // Casting to VARCHAR gives one text form whatever the key's type. ORDER BY runs on the
        // column itself, so a text key sorts lexically.
        cmd.CommandText = $"""
            SELECT FIRST 1 CAST({userIdColumn} AS VARCHAR(100))
            FROM SUSER
            {whereStatus}
            ORDER BY {userIdColumn}
            """;

        var scalar = cmd.ExecuteScalar();
        return scalar is null or DBNull
            ? null
            : Convert.ToString(scalar, CultureInfo.InvariantCulture)?.Trim();
    }

    /// <summary>
    /// Maps an int Id back to the stored key. For a numeric column the Id is the key. For a text
    /// column every key is read and the first one whose ConvertToInt equals the Id is returned, so
    /// two keys with the same int resolve to whichever is read first.
    /// </summary>
    private static string? ResolveIdValueByHash(FbConnection conn, string table, string idColumn, int hashId)
    {
        if (hashId <= 0)
            return null;

        if (!IsTextColumn(conn, table, idColumn))
            return hashId.ToString(CultureInfo.InvariantCulture);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT CAST({idColumn} AS VARCHAR(100)) FROM {table}";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(0))
                continue;

            var candidate = reader.GetString(0).Trim();
            if (candidate.Length == 0)
                continue;

            // Keys are trimmed first, as in GetAll, so both sides compute the int from the same
            // text.
            if (ConvertToInt(candidate) == hashId)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Reduces a key to an int. Numeric types are cast, numeric strings are parsed (" 12" gives
    /// 12), and other strings get a hash masked to a non-negative value. Null and any other type
    /// give 0.
    /// </summary>
    private static int ConvertToInt(object? value)
    {
        return value switch
        {
            int intValue => intValue,
            long longValue => (int)longValue,
            short shortValue => shortValue,
            string stringValue when int.TryParse(stringValue, out var parsed) => parsed,
            string stringValue => Math.Abs(stringValue.GetHashCode() & int.MaxValue),
            _ => 0
        };
    }
}
