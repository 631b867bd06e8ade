using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Data;

/// <summary>
/// Caches table-existence and column-existence probes so production code can
/// avoid repeatedly hitting Firebird system tables for the same schema check.
///
/// WHAT: Wraps single-value queries (HasTable, HasColumn, IsTextColumn) in
///       process-wide ConcurrentDictionaries keyed by "database|Table|Column".
///       HasTable only caches positive results.
///
/// HOW: GetOrAdd race on first miss may run the delegate on more than one thread
///      before the value is stored. The cost is one extra round-trip per key,
///      bounded by the number of distinct (database, table, column) tuples
///      in the process — never per call.
///
/// NOTE: If schema is changed at runtime (DDL run outside this process), the
///      cached value will be stale until process restart. InvalidateColumn
///      removes the cached column entries for a single (database, table, column).
/// </summary>
internal static class FirebirdMetadataCache
{
    private static readonly ConcurrentDictionary<string, bool> TableCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, bool> ColumnCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, bool> TextColumnCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only a true result is stored: a table found missing is queried again on each call, so a
    /// table created later is seen without invalidation, but a dropped table keeps reporting true.
    /// </summary>
    public static bool HasTable(FbConnection connection, string table)
    {
        var key = BuildKey(connection, table);
        if (TableCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Runs outside any explicit transaction, so a table created in an uncommitted transaction
        // may not be visible here.
        var value = QueryHasTable(connection, table, transaction: null);
        if (value)
        {
            TableCache.TryAdd(key, true);
        }
        return value;
    }

    /// <summary>
    /// The key ignores the transaction, so a positive result seen inside one transaction is
    /// returned to all callers, even if that transaction later rolls back.
    /// </summary>
    public static bool HasTable(FbConnection connection, FbTransaction transaction, string table)
    {
        var key = BuildKey(connection, table);
        if (TableCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var value = QueryHasTable(connection, table, transaction);
        if (value)
        {
            TableCache.TryAdd(key, true);
        }
        return value;
    }

    public static bool HasColumn(FbConnection connection, string table, string column)
    {
        var key = BuildKey(connection, table, column);
        // Both true and false are cached, so a column added after a false result stays missing
        // until InvalidateColumn is called for this key.
        return ColumnCache.GetOrAdd(key, _ => QueryHasColumn(connection, table, column, transaction: null));
    }

    public static bool HasColumn(FbConnection connection, FbTransaction transaction, string table, string column)
    {
        var key = BuildKey(connection, table, column);
        return ColumnCache.GetOrAdd(key, _ => QueryHasColumn(connection, table, column, transaction));
    }

    public static bool IsTextColumn(FbConnection connection, string table, string column)
    {
        var key = BuildKey(connection, table, column);
        return TextColumnCache.GetOrAdd(key, _ => QueryIsTextColumn(connection, table, column, transaction: null));
    }

    public static bool IsTextColumn(FbConnection connection, FbTransaction transaction, string table, string column)
    {
        var key = BuildKey(connection, table, column);
        return TextColumnCache.GetOrAdd(key, _ => QueryIsTextColumn(connection, table, column, transaction));
    }

    /// <summary>
    /// Removes both column caches but not the table cache.
    /// </summary>
    public static void InvalidateColumn(FbConnection connection, string table, string column)
    {
        var key = BuildKey(connection, table, column);
        ColumnCache.TryRemove(key, out _);
        TextColumnCache.TryRemove(key, out _);
    }

    private static bool QueryHasTable(FbConnection connection, string table, FbTransaction? transaction)
    {
        using var cmd = connection.CreateCommand();
        if (transaction is not null)
        {
            cmd.Transaction = transaction;
        }
        cmd.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATIONS
            WHERE RDB$RELATION_NAME = @table
              AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            """;
        // Char parameters are compared against the blank-padded CHAR system columns, so no TRIM is
        // needed; names are upper-cased, so quoted mixed-case identifiers will not match.
        cmd.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    private static bool QueryHasColumn(FbConnection connection, string table, string column, FbTransaction? transaction)
    {
        using var cmd = connection.CreateCommand();
        if (transaction is not null)
        {
            cmd.Transaction = transaction;
        }
        // Unlike the table probe there is no system flag filter, so system relations' columns also
        // match.
        cmd.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME = @table
              AND RDB$FIELD_NAME    = @column
            """;
        cmd.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.Char).Value = column.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    private static bool QueryIsTextColumn(FbConnection connection, string table, string column, FbTransaction? transaction)
    {
        using var cmd = connection.CreateCommand();
        if (transaction is not null)
        {
            cmd.Transaction = transaction;
        }
        cmd.CommandText = """
            SELECT f.RDB$FIELD_TYPE
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE rf.RDB$RELATION_NAME = @table
              AND rf.RDB$FIELD_NAME    = @column
            """;
        cmd.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.Char).Value = column.ToUpperInvariant();

        var scalar = cmd.ExecuteScalar();
        // No matching row gives null, so a missing column reports as not text.
        if (scalar is null or DBNull)
        {
            return false;
        }

        var fieldType = Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
        // Blob text (261 with sub-type 1) is not counted as text here.
        return fieldType is 14 or 37; // CHAR, VARCHAR
    }

    private static string BuildKey(FbConnection connection, params string[] parts)
    {
        // An empty Database falls back to the full connection string, so keys still separate
        // databases, e.g. "C:\DB\POS.FDB|ORDERS|NOTE".
        var dbKey = string.IsNullOrWhiteSpace(connection.Database) ? connection.ConnectionString : connection.Database;
        // The whole key is upper-cased, matching the case-insensitive dictionaries and the
        // upper-cased query parameters.
        return string.Join("|", new[] { dbKey }.Concat(parts)).ToUpperInvariant();
    }
}
