/*
 * Recreates the schema of one Firebird database in another by reading metadata from the RDB$
 * system tables on the source and running CREATE GENERATOR and CREATE TABLE statements on the
 * destination. CloneSchema drives the work: it creates the generators first, then for each user
 * table it gathers column and primary-key metadata and passes it to BuildCreateTableDdl.
 * BuildCreateTableDdl turns each column into a DDL keyword through MapType. Only structure is
 * copied: no rows, generator values, secondary indexes or foreign keys are written. Both
 * connections must already be open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Data;

/// <summary>
/// Copies all user-defined tables and generators from a source Firebird connection
/// into a destination connection using CREATE DDL derived from RDB$ system tables.
/// No external Firebird tools (gbak, isql) are required.
///
/// Column types are translated back to DDL keywords in MapType(). Unrecognised
/// field types fall back to VARCHAR(255).
/// </summary>
internal static class DatabaseSchemaCloner
{
    /// <summary>
    /// Nothing here catches exceptions, so an error from any statement leaves the objects already
    /// created in dest in place.
    /// </summary>
    internal static void CloneSchema(FbConnection source, FbConnection dest)
    {
        // 1. Clone user-defined generators
        var generators = GetUserGenerators(source);
        foreach (var gen in generators)
        {
            // Only the generator name is reproduced, so the new generator starts from the server
            // default rather than from the source's current value.
            Execute(dest, $"CREATE GENERATOR {gen}");
        }

        // 2. Clone user-defined tables
        var tables = GetUserTables(source);
        foreach (var table in tables)
        {
            // Skip the config table
            if (table.Equals("TCAFEPOS_CONFIG", StringComparison.OrdinalIgnoreCase))
                continue;

            // Each table costs two metadata queries against source, one for columns and one for
            // primary-key columns.
            var columns    = GetColumns(source, table);
            var primaryKeys = GetPrimaryKeys(source, table);

            // A table with no user columns is skipped, because CREATE TABLE with an empty column
            // list is not valid DDL.
            if (columns.Count == 0) continue;

            var ddl = BuildCreateTableDdl(table, columns, primaryKeys);
            Execute(dest, ddl);
        }
    }

    // -------------------------------------------------------------------------
    // RDB$ queries
    // -------------------------------------------------------------------------

    private static List<string> GetUserTables(FbConnection conn)
    {
        var result = new List<string>();
        using var cmd = conn.CreateCommand();
        // A system flag of 0 keeps only user relations, and a null RDB$VIEW_BLR drops views, so
        // only real tables are returned, sorted by name.
        cmd.CommandText = """
            SELECT TRIM(RDB$RELATION_NAME)
            FROM RDB$RELATIONS
            WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0
              AND RDB$VIEW_BLR IS NULL
            ORDER BY RDB$RELATION_NAME
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result.Add(reader.GetString(0).Trim());
        return result;
    }

    /// <summary>
    /// Works the same way as GetUserTables, but reads RDB$GENERATORS, so only user-defined
    /// generators are returned.
    /// </summary>
    private static List<string> GetUserGenerators(FbConnection conn)
    {
        var result = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT TRIM(RDB$GENERATOR_NAME)
            FROM RDB$GENERATORS
            WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            ORDER BY RDB$GENERATOR_NAME
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result.Add(reader.GetString(0).Trim());
        return result;
    }

    /// <summary>
    /// Holds the raw RDB$FIELDS codes for one column; MapType turns them into a type keyword and
    /// BuildCreateTableDdl adds the default and NOT NULL parts.
    /// </summary>
    private record ColumnDef(
        string  Name,
        short   FieldType,
        short   SubType,
        short   Scale,
        short   Precision,
        int     CharLength,
        bool    IsNotNull,
        string? DefaultSource);

    private static List<ColumnDef> GetColumns(FbConnection conn, string tableName)
    {
        var result = new List<ColumnDef>();
        using var cmd = conn.CreateCommand();
        // The join through RDB$FIELD_SOURCE takes the type from the column's domain. The character
        // length is used when it is present and the stored field length otherwise. Ordering by
        // RDB$FIELD_POSITION keeps the column order of the source table.
        cmd.CommandText = """
            SELECT
                TRIM(f.RDB$FIELD_NAME),
                tp.RDB$FIELD_TYPE,
                COALESCE(tp.RDB$FIELD_SUB_TYPE, 0),
                COALESCE(tp.RDB$FIELD_SCALE,    0),
                COALESCE(tp.RDB$FIELD_PRECISION, 0),
                COALESCE(tp.RDB$CHARACTER_LENGTH, tp.RDB$FIELD_LENGTH),
                COALESCE(f.RDB$NULL_FLAG, 0),
                f.RDB$DEFAULT_SOURCE
            FROM RDB$RELATION_FIELDS f
            JOIN RDB$FIELDS tp ON tp.RDB$FIELD_NAME = f.RDB$FIELD_SOURCE
            WHERE TRIM(f.RDB$RELATION_NAME) = @tbl
              AND COALESCE(f.RDB$SYSTEM_FLAG, 0) = 0
            ORDER BY f.RDB$FIELD_POSITION
            """;
        // The name is upper-cased so that it matches the trimmed relation name stored in the
        // system table.
        cmd.Parameters.Add("@tbl", FbDbType.VarChar).Value = tableName.ToUpperInvariant();

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A null type code becomes 37, so MapType emits VARCHAR. Convert.ToInt16/ToInt32
            // accept whatever integer type the provider returns. IsNotNull is true only for a
            // non-null, non-zero flag.
            result.Add(new ColumnDef(
                Name:          reader.GetString(0).Trim(),
                FieldType:     reader.IsDBNull(1)  ? (short)37 : Convert.ToInt16(reader.GetValue(1)),   // 37 = VARCHAR
                SubType:       reader.IsDBNull(2)  ? (short)0  : Convert.ToInt16(reader.GetValue(2)),
                Scale:         reader.IsDBNull(3)  ? (short)0  : Convert.ToInt16(reader.GetValue(3)),
                Precision:     reader.IsDBNull(4)  ? (short)0  : Convert.ToInt16(reader.GetValue(4)),
                CharLength:    reader.IsDBNull(5)  ? 0 : Convert.ToInt32(reader.GetValue(5)),
                IsNotNull:     !reader.IsDBNull(6)  && Convert.ToInt16(reader.GetValue(6)) != 0,
                DefaultSource: reader.IsDBNull(7)  ? null : TryReadBlobString(reader, 7)));
        }
        return result;
    }

    /// <summary>
    /// Reads the index segments behind the PRIMARY KEY constraint in segment order, so a composite
    /// key keeps its column order. A table without a primary key yields an empty list.
    /// </summary>
    private static List<string> GetPrimaryKeys(FbConnection conn, string tableName)
    {
        var result = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT TRIM(s.RDB$FIELD_NAME)
            FROM RDB$RELATION_CONSTRAINTS c
            JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = c.RDB$INDEX_NAME
            WHERE TRIM(c.RDB$RELATION_NAME)   = @tbl
              AND TRIM(c.RDB$CONSTRAINT_TYPE) = 'PRIMARY KEY'
            ORDER BY s.RDB$FIELD_POSITION
            """;
        cmd.Parameters.Add("@tbl", FbDbType.VarChar).Value = tableName.ToUpperInvariant();

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result.Add(reader.GetString(0).Trim());
        return result;
    }

    // -------------------------------------------------------------------------
    // DDL builder
    // -------------------------------------------------------------------------

    private static string BuildCreateTableDdl(string tableName, List<ColumnDef> columns, List<string> pks)
    {
        // Worked example: columns ID (type 8, not null) and NAME (type 37, length 40) with primary
        // key [ID] produce "CREATE TABLE T (", then "ID INTEGER NOT NULL,", "NAME VARCHAR(40),",
        // "PRIMARY KEY (ID)" and ")".
        var sb = new StringBuilder();
        sb.AppendLine($"CREATE TABLE {tableName} (");

        for (int i = 0; i < columns.Count; i++)
        {
            var col     = columns[i];
            var type    = MapType(col);
            var notNull = col.IsNotNull ? " NOT NULL" : string.Empty;
            // DefaultSource already holds the full "DEFAULT ..." clause text, so it is appended as
            // is before the NOT NULL part, as Firebird's column syntax requires.
            var def     = col.DefaultSource != null ? " " + col.DefaultSource : string.Empty;
            // Every column except the last gets a comma. The last one also gets a comma when a
            // PRIMARY KEY clause will follow it.
            var comma   = (i < columns.Count - 1 || pks.Count > 0) ? "," : string.Empty;

            sb.AppendLine($"    {col.Name} {type}{def}{notNull}{comma}");
        }

        if (pks.Count > 0)
            sb.AppendLine($"    PRIMARY KEY ({string.Join(", ", pks)})");

        // No trailing semicolon is added, because the text runs as a single statement through
        // Execute.
        sb.Append(")");
        return sb.ToString();
    }

    /// <summary>
    /// Maps a RDB$ field type code to a Firebird SQL type keyword.
    /// Unrecognised field types fall back to VARCHAR(255).
    /// </summary>
    private static string MapType(ColumnDef c) => c.FieldType switch
    {
        // SMALLINT
        // Firebird stores NUMERIC(x,y) and DECIMAL(x,y) as SMALLINT/INTEGER/BIGINT
        // with NUMERIC_SUBTYPE (1) or DECIMAL_SUBTYPE (2).
        7 when c.SubType is 1 or 2 && c.Scale < 0 => $"NUMERIC({(c.Precision > 0 ? c.Precision : 4)}, {-c.Scale})",
        7                                          => "SMALLINT",

        // INTEGER (same NUMERIC/DECIMAL pattern as SMALLINT above)
        8 when c.SubType is 1 or 2 && c.Scale < 0 => $"NUMERIC({(c.Precision > 0 ? c.Precision : 9)}, {-c.Scale})",
        8                                          => "INTEGER",

        // BIGINT
        16 when c.SubType is 1 or 2 && c.Scale < 0 => $"NUMERIC({(c.Precision > 0 ? c.Precision : 18)}, {-c.Scale})",
        16                                          => "BIGINT",

        // Floating types
        10 => "FLOAT",
        27 => "DOUBLE PRECISION",

        // Date / Time
        12 => "DATE",
        13 => "TIME",
        35 => "TIMESTAMP",

        // CHAR / VARCHAR
        14 => $"CHAR({Math.Max(c.CharLength, 1)})",
        37 => $"VARCHAR({Math.Max(c.CharLength, 1)})",

        // BLOB — sub-type 1 is a text blob, anything else is created as a plain BLOB.
        261 => c.SubType == 1 ? "BLOB SUB_TYPE 1" : "BLOB",

        // Unknown
        _ => "VARCHAR(255)",
    };

    // -------------------------------------------------------------------------
    // Utilities
    // -------------------------------------------------------------------------

    private static string? TryReadBlobString(FbDataReader reader, int ordinal)
    {
        // When the blob text cannot be read, the exception is swallowed and null is returned, so
        // that column is created without a DEFAULT clause.
        try { return reader.GetString(ordinal)?.Trim(); }
        catch { return null; }
    }

    private static void Execute(FbConnection conn, string sql)
    {
        // No transaction is assigned to the command, so each statement runs on its own.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
