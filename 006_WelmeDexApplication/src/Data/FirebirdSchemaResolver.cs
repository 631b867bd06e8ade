/*
 * Finds which column names a Firebird database uses for its order, order-line and table data by
 * querying the system tables, so other code can build SQL against differing layouts. Each Resolve
 * method tries candidate names in priority order through FirstExistingColumn, which calls
 * HasColumn for each candidate. It also asks IsTextColumn whether key columns have a character
 * type. Both lookups go through process-wide static caches keyed by database, table and column, so
 * each key is queried once and later schema changes are not seen. The results come back as
 * immutable schema records.
 */
using System.Collections.Concurrent;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Application.Data;

public sealed class FirebirdSchemaResolver
{
    /// <summary>
    /// These caches are static, so every resolver instance and connection shares them. Negative
    /// answers are cached too, so a missing column stays missing for the life of the process. The
    /// comparer and the uppercased keys from BuildKey make lookups case-insensitive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> ColumnCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, bool> TextColumnCache = new(StringComparer.OrdinalIgnoreCase);

    public ResolvedOrderSchema ResolveOrder(FbConnection connection)
    {
        // Columns with a ?? fallback are never null in the result, even when no candidate exists.
        // Nullable columns stay null when absent. Candidate order is priority: a table with both
        // AUTOID and ID but no MADONHANG yields AUTOID.
        var idColumn       = FirstExistingColumn(connection, "TDONHANG", "MADONHANG", "AUTOID", "ID") ?? "MADONHANG";
        var paidColumn     = FirstExistingColumn(connection, "TDONHANG", "DATHANHTOAN", "TRANGTHAI") ?? "DATHANHTOAN";
        var createdColumn  = FirstExistingColumn(connection, "TDONHANG", "BATDAU", "THOIGIANDEN", "NGAYTAO", "NGAY") ?? "BATDAU";
        var tableFkColumn  = FirstExistingColumn(connection, "TDONHANG", "DBANID", "MABAN", "BANID") ?? "DBANID";
        var userIdColumn   = FirstExistingColumn(connection, "TDONHANG",
            "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "USERMODIFIEDID");

        // Each IsText flag queries the resolved name. For a fallback name that does not exist, the
        // type query finds no row and the flag is false. UserIdIsText short-circuits because the
        // user id has no fallback and may be null.
        return new ResolvedOrderSchema(
            IdColumn:             idColumn,
            PaidColumn:           paidColumn,
            CreatedAtColumn:      createdColumn,
            TableFkColumn:        tableFkColumn,
            TableFkIsText:        IsTextColumn(connection, "TDONHANG", tableFkColumn),
            TotalColumn:          FirstExistingColumn(connection, "TDONHANG", "TONGCONG", "TONGTIEN", "TIENBAN"),
            StatusColumn:         FirstExistingColumn(connection, "TDONHANG", "STATUS"),
            UserIdColumn:         userIdColumn,
            UserIdIsText:         userIdColumn != null && IsTextColumn(connection, "TDONHANG", userIdColumn),
            NoteColumn:           FirstExistingColumn(connection, "TDONHANG", "GHICHU", "NOTE", "NOIDUNG"),
            ModifiedColumn:       FirstExistingColumn(connection, "TDONHANG", "TIMEMODIFIED", "MODIFIEDAT", "UPDATEDAT", "NGAYSUA"),
            PaymentMethodColumn:  FirstExistingColumn(connection, "TDONHANG", "PHUONGTHUCTHANHTOAN"),
            DiscountColumn:       FirstExistingColumn(connection, "TDONHANG", "GIAMGIA", "TONGGIAMGIA"),
            CompletedAtColumn:    FirstExistingColumn(connection, "TDONHANG", "KETTHUC", "GIORA", "THOIGIANRA", "THOIGIANTHANHTOAN"),
            BusinessDateColumn:   FirstExistingColumn(connection, "TDONHANG", "NGAY"),
            CashierColumn:        FirstExistingColumn(connection, "TDONHANG", "USERTHANHTOANID"),
            CreatedByColumn:      FirstExistingColumn(connection, "TDONHANG", "USERCREATEDID"),
            IdIsText:             IsTextColumn(connection, "TDONHANG", idColumn));
    }

    public ResolvedOrderDetailSchema ResolveOrderDetail(FbConnection connection)
    {
        var userIdCol   = FirstExistingColumn(connection, "TDONHANGCHITIET",
            "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "USERMODIFIEDID");
        var qtyColumn   = FirstExistingColumn(connection, "TDONHANGCHITIET", "SOLUONG", "SL") ?? "SOLUONG";
        // This runs before the record is built, so a wrong quantity type throws at once. If the
        // fallback SOLUONG does not exist, the check finds no row and passes silently.
        ValidateDecimalQuantityColumn(connection, "TDONHANGCHITIET", qtyColumn);

        // The id, order and product lookups are repeated for their IsText flags. The cache makes
        // the repeats cost nothing after the first query, but a change to any candidate list must
        // be made in both places.
        return new ResolvedOrderDetailSchema(
            IdColumn:          FirstExistingColumn(connection, "TDONHANGCHITIET", "MACHITIET", "AUTOID", "ID") ?? "MACHITIET",
            OrderIdColumn:     FirstExistingColumn(connection, "TDONHANGCHITIET", "TDONHANGID", "MADONHANG", "DONHANGID") ?? "TDONHANGID",
            ProductIdColumn:   FirstExistingColumn(connection, "TDONHANGCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID") ?? "DMATHANGID",
            ProductNameColumn: FirstExistingColumn(connection, "TDONHANGCHITIET", "TENHANG", "TENMATHANG", "TENMON", "NAME") ?? "TENHANG",
            QuantityColumn:    qtyColumn,
            UnitPriceColumn:   FirstExistingColumn(connection, "TDONHANGCHITIET", "DONGIA", "GIA") ?? "DONGIA",
            LineTotalColumn:   FirstExistingColumn(connection, "TDONHANGCHITIET", "THANHTIEN", "LINETOTAL"),
            NoteColumn:        FirstExistingColumn(connection, "TDONHANGCHITIET", "GHICHU", "NOTE"),
            StatusColumn:      FirstExistingColumn(connection, "TDONHANGCHITIET", "STATUS"),
            UserIdColumn:      userIdCol,
            UserIdIsText:      userIdCol != null && IsTextColumn(connection, "TDONHANGCHITIET", userIdCol),
            IdIsText:          IsTextColumn(connection, "TDONHANGCHITIET",
                FirstExistingColumn(connection, "TDONHANGCHITIET", "MACHITIET", "AUTOID", "ID") ?? "MACHITIET"),
            OrderIdIsText:     IsTextColumn(connection, "TDONHANGCHITIET",
                FirstExistingColumn(connection, "TDONHANGCHITIET", "TDONHANGID", "MADONHANG", "DONHANGID") ?? "TDONHANGID"),
            ProductIdIsText:   IsTextColumn(connection, "TDONHANGCHITIET",
                FirstExistingColumn(connection, "TDONHANGCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID") ?? "DMATHANGID"));
    }

    public ResolvedTableSchema ResolveTable(FbConnection connection)
    {
        // Unlike the order resolvers, the table id, zone and name have no fallback, so a database
        // lacking every candidate fails fast with InvalidOperationException. Id and zone are
        // resolved first, so their errors come before the name error.
        var idColumn   = FirstExistingColumn(connection, "DBAN", "MABAN", "AUTOID", "ID", "IDBAN")
            ?? throw new InvalidOperationException("Cannot resolve DBAN id column.");
        var zoneColumn = FirstExistingColumn(connection, "DBAN", "DKHUVUCID", "MAKHUVUC", "ZONEID", "KHUVUCID")
            ?? throw new InvalidOperationException("Cannot resolve DBAN zone column.");

        return new ResolvedTableSchema(
            IdColumn:          idColumn,
            NameColumn:        FirstExistingColumn(connection, "DBAN", "TENBAN", "TEN", "NAME")
                               ?? throw new InvalidOperationException("Cannot resolve DBAN name column."),
            ZoneFkColumn:      zoneColumn,
            IdIsText:          IsTextColumn(connection, "DBAN", idColumn),
            ZoneFkIsText:      IsTextColumn(connection, "DBAN", zoneColumn),
            StatusColumn:      FirstExistingColumn(connection, "DBAN", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// Returns the first candidate present in the table. Returns null when none is present or when
    /// no candidates are given.
    /// </summary>
    public string? FirstExistingColumn(FbConnection connection, string table, params string[] columnCandidates)
    {
        foreach (var column in columnCandidates)
        {
            if (HasColumn(connection, table, column))
                return column;
        }
        return null;
    }

    public bool HasColumn(FbConnection connection, string table, string column)
    {
        var key = BuildKey(connection, table, column);
        // GetOrAdd may run the factory more than once on concurrent first access, which only costs
        // an extra query. The connection must already be open, because the factory runs a command
        // on it.
        return ColumnCache.GetOrAdd(key, _ => QueryHasColumn(connection, table, column));
    }

    public bool IsTextColumn(FbConnection connection, string table, string column)
    {
        var key = BuildKey(connection, table, column);
        // A missing column is cached as not text, the same as a numeric one.
        return TextColumnCache.GetOrAdd(key, _ => QueryIsTextColumn(connection, table, column));
    }

    private static bool QueryHasColumn(FbConnection connection, string table, string column)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME = @table
              AND RDB$FIELD_NAME    = @column
            """;
        // System tables hold unquoted identifiers in upper case, so both names are uppercased to
        // match them.
        cmd.Parameters.Add("@table", FbDbType.Char).Value  = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.Char).Value = column.ToUpperInvariant();
        // ExecuteScalar yields null when no row matches, and FIRST 1 stops after the first hit.
        return cmd.ExecuteScalar() is not null;
    }

    private static bool QueryIsTextColumn(FbConnection connection, string table, string column)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT f.RDB$FIELD_TYPE
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE rf.RDB$RELATION_NAME = @table
              AND rf.RDB$FIELD_NAME    = @column
            """;
        cmd.Parameters.Add("@table", FbDbType.Char).Value  = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.Char).Value = column.ToUpperInvariant();

        var result = cmd.ExecuteScalar();
        // No row means the column does not exist, which is reported as false rather than thrown.
        if (result is null or DBNull) return false;

        var fieldType = Convert.ToInt32(result, System.Globalization.CultureInfo.InvariantCulture);
        return fieldType is 14 or 37; // CHAR=14, VARCHAR=37
    }

    private static void ValidateDecimalQuantityColumn(FbConnection connection, string table, string column)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT f.RDB$FIELD_TYPE, f.RDB$FIELD_SUB_TYPE, f.RDB$FIELD_SCALE, f.RDB$FIELD_PRECISION
            FROM RDB$RELATION_FIELDS rf
            JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
            WHERE rf.RDB$RELATION_NAME = @table
              AND rf.RDB$FIELD_NAME = @column
            """;
        cmd.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.Char).Value = column.ToUpperInvariant();
        using var reader = cmd.ExecuteReader();
        // A missing column returns without error, so any later SQL that uses it fails there
        // instead.
        if (!reader.Read()) return;

        var fieldType = Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
        // A null subtype or scale counts as 0, which makes the column fail the check below.
        int subType       = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture);
        int scale         = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture);
        if (!reader.IsDBNull(3)) _ = Convert.ToInt32(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture);

        // NUMERIC and DECIMAL are stored as 16-, 32- or 64-bit integers (types 7, 8 and 16) by
        // precision. Scale is stored as a negative count of decimal places. A column with three
        // decimal places has scale -3 and passes, while a whole-number column has scale 0 and is
        // rejected.
        var numericLike = fieldType is 7 or 8 or 16 && subType is 1 or 2;
        // At least two decimal places are required: scale -2, as in NUMERIC(15,2), passes, while
        // scale -1 is rejected.
        if (numericLike && scale <= -2)
            return;

        // The message, meant for the end user, names the table and column and points to the
        // prepared database.
        throw new InvalidOperationException(
            $"DB không đúng phiên bản: cột {table}.{column} phải là NUMERIC hỗ trợ số lẻ. Vui lòng dùng DB Retail đã chuẩn bị sẵn.");
    }

    private static string BuildKey(FbConnection connection, params string[] parts)
    {
        // Putting the database, or the connection string when Database is blank, into the key
        // keeps cached answers for different databases apart. For example, database DB, table
        // TDONHANG and column note give the key DB|TDONHANG|NOTE.
        var db = string.IsNullOrWhiteSpace(connection.Database) ? connection.ConnectionString : connection.Database;
        return string.Join("|", new[] { db }.Concat(parts)).ToUpperInvariant();
    }
}

/// <summary>
/// Holds the resolved column names for the order table. Non-nullable names may come from a fallback
/// that names a column that does not exist. Nullable names are null when no candidate was found and
/// must be checked before use in SQL. The IsText flags tell callers whether to bind the id, table
/// and user keys as strings.
/// </summary>
public sealed record ResolvedOrderSchema(
    string IdColumn,
    string PaidColumn,
    string CreatedAtColumn,
    string TableFkColumn,
    bool   TableFkIsText,
    string? TotalColumn,
    string? StatusColumn,
    string? UserIdColumn,
    bool   UserIdIsText,
    string? NoteColumn,
    string? ModifiedColumn,
    string? PaymentMethodColumn,
    string? DiscountColumn,
    string? CompletedAtColumn,
    string? BusinessDateColumn,
    string? CashierColumn,
    string? CreatedByColumn,
    bool    IdIsText);
