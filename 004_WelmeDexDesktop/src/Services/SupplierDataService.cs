/*
 * Reads and writes suppliers and supplier groups in a Firebird database, where each supplier
 * points at one group through GROUP_ID. Every public method apart from EnsureSchema calls
 * EnsureSchema first, then opens its own connection from the factory and disposes it before
 * returning. Groups are never physically deleted: removal sets STATUS to the inactive value, and
 * reads filter on the active value. Multi-step writes (Save, DeleteGroup, SaveGroupOrder) run
 * their checks and their final statement inside one transaction and roll it back on any exception.
 * Text input is trimmed and length-checked by RequireText and NormalizeOptional before it reaches
 * SQL.
 */
using System.Data;
using System.Globalization;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Desktop.Services;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Supplier DAO. Owns supplier groups and suppliers with a clean one-to-many
/// relationship; <see cref="EnsureSchema"/> verifies the required tables and columns.
/// </summary>
public sealed class SupplierDataService
{
    /// <summary>
    /// These names are only used by the schema check; the SQL strings below spell the table names
    /// out, so renaming a table means editing both places.
    /// </summary>
    private const string SupplierGroupTable = "WELMEDEX_RETAIL_SUPPLIER_GROUP";
    private const string SupplierTable = "WELMEDEX_RETAIL_SUPPLIER";
    /// <summary>
    /// A row counts as active only when STATUS equals this value; GetSuppliers sorts by STATUS
    /// descending, so active rows (30) come before inactive ones (0).
    /// </summary>
    private const int ActiveStatus = 30;
    private const int InactiveStatus = 0;

    /// <summary>
    /// Used to open a fresh connection for every call; no connection is kept between methods.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public SupplierDataService(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Hands the table and column checks to RetailSchemaUpdateGuard.RunOnce under this class's
    /// name. It only checks that tables and columns exist and creates nothing; each column list
    /// must cover every column the queries in this class read or write.
    /// </summary>
    public void EnsureSchema() => RetailSchemaUpdateGuard.RunOnce(_factory, nameof(SupplierDataService), connection =>
    {
        RetailSchemaUpdateGuard.RequireTable(connection, SupplierGroupTable);
        foreach (var column in new[] { "ID", "NAME", "NOTE", "SORT_ORDER", "STATUS", "CREATED_AT", "UPDATED_AT" })
        {
            RetailSchemaUpdateGuard.RequireColumn(connection, SupplierGroupTable, column);
        }

        RetailSchemaUpdateGuard.RequireTable(connection, SupplierTable);
        foreach (var column in new[] { "ID", "GROUP_ID", "CODE", "NAME", "CONTACT_NAME", "PHONE", "EMAIL", "TAX_CODE", "ADDRESS", "NOTE", "STATUS", "CREATED_AT", "UPDATED_AT" })
        {
            RetailSchemaUpdateGuard.RequireColumn(connection, SupplierTable, column);
        }
    });

    public IReadOnlyList<SupplierGroupRecord> GetGroups()
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT ID, NAME, NOTE, SORT_ORDER
            FROM WELMEDEX_RETAIL_SUPPLIER_GROUP
            WHERE STATUS = @activeStatus
            ORDER BY SORT_ORDER, NAME
            """;
        // Only active groups are returned, in the same SORT_ORDER, NAME order GetDefaultGroupId
        // uses, so the default group is the first one in this list.
        command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;

        var groups = new List<SupplierGroupRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            groups.Add(new SupplierGroupRecord
            {
                Id = ReadText(reader, 0),
                Name = ReadText(reader, 1),
                Note = ReadText(reader, 2),
                SortOrder = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture)
            });
        }

        return groups;
    }

    public IReadOnlyList<SupplierRecord> GetSuppliers(bool includeInactive = false)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        // The group status filter sits in the ON clause rather than WHERE, so a supplier whose
        // group is inactive or missing is still returned, with an empty group name from COALESCE.
        command.CommandText = """
            SELECT s.ID, s.GROUP_ID, COALESCE(g.NAME, ''), s.CODE, s.NAME, s.CONTACT_NAME,
                   s.PHONE, s.EMAIL, s.TAX_CODE, s.ADDRESS, s.NOTE, s.STATUS
            FROM WELMEDEX_RETAIL_SUPPLIER s
            LEFT JOIN WELMEDEX_RETAIL_SUPPLIER_GROUP g ON g.ID = s.GROUP_ID AND g.STATUS = @activeStatus
            WHERE (@includeInactive = 1 OR s.STATUS = @activeStatus)
            ORDER BY s.STATUS DESC, s.NAME, s.CODE
            """;
        // The flag goes in as 1 or 0 so the SQL can test it; with 1 the status filter is bypassed
        // and inactive suppliers come back after the active ones.
        command.Parameters.Add("@includeInactive", FbDbType.Integer).Value = includeInactive ? 1 : 0;
        command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;

        var suppliers = new List<SupplierRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // ReadSupplier reads by ordinal, so its column order must match this SELECT list.
            suppliers.Add(ReadSupplier(reader));
        }

        return suppliers;
    }

    public SupplierRecord? GetSupplier(string supplierId)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        // Unlike GetSuppliers, the join here does not filter on group status, so the group name is
        // filled in even when that group has been deactivated.
        command.CommandText = """
            SELECT s.ID, s.GROUP_ID, COALESCE(g.NAME, ''), s.CODE, s.NAME, s.CONTACT_NAME,
                   s.PHONE, s.EMAIL, s.TAX_CODE, s.ADDRESS, s.NOTE, s.STATUS
            FROM WELMEDEX_RETAIL_SUPPLIER s
            LEFT JOIN WELMEDEX_RETAIL_SUPPLIER_GROUP g ON g.ID = s.GROUP_ID
            WHERE s.ID = @id
            """;
        // A blank id throws before any query runs; no length limit is applied here.
        command.Parameters.Add("@id", FbDbType.VarChar).Value = RequireText(supplierId, "Mã nhà cung cấp");
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadSupplier(reader) : null;
    }

    /// <summary>
    /// Generates the next code from a tolerant parse of existing NCC codes.
    /// </summary>
    public string GetNextCode()
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        // Only codes starting with NCC are considered; codes in any other format do not affect the
        // next number.
        command.CommandText = "SELECT CODE FROM WELMEDEX_RETAIL_SUPPLIER WHERE CODE STARTING WITH 'NCC'";

        var maxNumber = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var code = ReadText(reader, 0);
            // A bare "NCC" has no number part and is skipped.
            if (code.Length <= 3) continue;
            var suffix = code[3..];
            // NumberStyles.None rejects signs, spaces and separators, so "NCC-3" or "NCC 12" are
            // ignored. For example, NCC00007, NCC12 and NCCX give a maximum of 12.
            if (int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                maxNumber = Math.Max(maxNumber, value);
            }
        }

        // Pads to at least five digits: a maximum of 12 yields "NCC00013", an empty table yields
        // "NCC00001", and past 99999 the number simply grows longer, e.g. "NCC100000".
        return $"NCC{maxNumber + 1:00000}";
    }

    public SupplierRecord Save(SupplierRecord supplier)
    {
        ArgumentNullException.ThrowIfNull(supplier);
        EnsureSchema();

        // A blank Id means a new supplier and gets an upper-case GUID; a supplied Id that does not
        // exist in the table is inserted under that Id, because the exists check below decides
        // between UPDATE and INSERT.
        var id = string.IsNullOrWhiteSpace(supplier.Id)
            ? Guid.NewGuid().ToString("D").ToUpperInvariant()
            : supplier.Id.Trim();
        // Every field is validated before any connection is opened, so invalid input never touches
        // the database. The code is upper-cased after trimming, so "ncc00001 " is stored as
        // "NCC00001".
        var code = RequireText(supplier.Code, "Mã nhà cung cấp", 20).ToUpperInvariant();
        var name = RequireText(supplier.Name, "Tên nhà cung cấp", 200);
        var contactName = NormalizeOptional(supplier.ContactName, 150, "Người liên hệ");
        var phone = NormalizeOptional(supplier.Phone, 30, "Số điện thoại");
        var email = NormalizeOptional(supplier.Email, 150, "Email");
        var taxCode = NormalizeOptional(supplier.TaxCode, 30, "Mã số thuế");
        var address = NormalizeOptional(supplier.Address, 500, "Địa chỉ");
        var note = NormalizeOptional(supplier.Note, 1000, "Ghi chú");

        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // A blank group falls back to the first active group, which throws if none exists;
            // either way the group must be active or the save is rejected.
            var groupId = string.IsNullOrWhiteSpace(supplier.GroupId)
                ? GetDefaultGroupId(connection, transaction)
                : supplier.GroupId.Trim();
            EnsureActiveGroup(connection, transaction, groupId);

            using (var duplicateCommand = connection.CreateCommand())
            {
                duplicateCommand.Transaction = transaction;
                // The comparison ignores case and excludes this supplier's own row, so re-saving a
                // supplier with its unchanged code does not trip the check.
                duplicateCommand.CommandText = """
                    SELECT FIRST 1 1
                    FROM WELMEDEX_RETAIL_SUPPLIER
                    WHERE UPPER(CODE) = UPPER(@code) AND ID <> @id
                    """;
                duplicateCommand.Parameters.Add("@code", FbDbType.VarChar).Value = code;
                duplicateCommand.Parameters.Add("@id", FbDbType.VarChar).Value = id;
                if (duplicateCommand.ExecuteScalar() != null)
                {
                    throw new InvalidOperationException($"Mã nhà cung cấp {code} đã tồn tại.");
                }
            }

            using var existsCommand = connection.CreateCommand();
            existsCommand.Transaction = transaction;
            existsCommand.CommandText = "SELECT FIRST 1 1 FROM WELMEDEX_RETAIL_SUPPLIER WHERE ID = @id";
            existsCommand.Parameters.Add("@id", FbDbType.VarChar).Value = id;
            // This check and the write share the transaction, so the UPDATE or INSERT choice sees
            // the same state as the duplicate test.
            var exists = existsCommand.ExecuteScalar() != null;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = exists
                ? """
                    UPDATE WELMEDEX_RETAIL_SUPPLIER
                    SET GROUP_ID = @groupId, CODE = @code, NAME = @name, CONTACT_NAME = @contactName, PHONE = @phone,
                        EMAIL = @email, TAX_CODE = @taxCode, ADDRESS = @address, NOTE = @note,
                        STATUS = @status, UPDATED_AT = CURRENT_TIMESTAMP
                    WHERE ID = @id
                    """
                : """
                    INSERT INTO WELMEDEX_RETAIL_SUPPLIER
                        (ID, GROUP_ID, CODE, NAME, CONTACT_NAME, PHONE, EMAIL, TAX_CODE, ADDRESS, NOTE,
                         STATUS, CREATED_AT, UPDATED_AT)
                    VALUES
                        (@id, @groupId, @code, @name, @contactName, @phone, @email, @taxCode, @address, @note,
                         @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
                    """;
            command.Parameters.Add("@id", FbDbType.VarChar).Value = id;
            command.Parameters.Add("@groupId", FbDbType.VarChar).Value = groupId;
            command.Parameters.Add("@code", FbDbType.VarChar).Value = code;
            command.Parameters.Add("@name", FbDbType.VarChar).Value = name;
            // NormalizeOptional already turns blank values into null; ToDb then maps null to
            // DBNull so empty optional fields are stored as NULL.
            command.Parameters.Add("@contactName", FbDbType.VarChar).Value = ToDb(contactName);
            command.Parameters.Add("@phone", FbDbType.VarChar).Value = ToDb(phone);
            command.Parameters.Add("@email", FbDbType.VarChar).Value = ToDb(email);
            command.Parameters.Add("@taxCode", FbDbType.VarChar).Value = ToDb(taxCode);
            command.Parameters.Add("@address", FbDbType.VarChar).Value = ToDb(address);
            command.Parameters.Add("@note", FbDbType.VarChar).Value = ToDb(note);
            // IsActive maps onto the two status values; saving with IsActive false is another way
            // to deactivate a supplier.
            command.Parameters.Add("@status", FbDbType.Integer).Value = supplier.IsActive ? ActiveStatus : InactiveStatus;
            command.ExecuteNonQuery();
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }

        // The saved row is read back through GetSupplier on a new connection, so the returned
        // record carries the stored, normalised values and the group name.
        return GetSupplier(id) ?? throw new InvalidOperationException("Không thể đọc lại nhà cung cấp vừa lưu.");
    }

    public string AddGroup(SupplierGroupRecord group)
    {
        ArgumentNullException.ThrowIfNull(group);
        EnsureSchema();
        var id = Guid.NewGuid().ToString("D").ToUpperInvariant();
        using var connection = _factory.CreateConnection();
        // Passes a null transaction because this insert runs without one; the name check also
        // rejects a blank or over-long name before the insert is built.
        EnsureGroupNameAvailable(connection, null, group.Name);
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO WELMEDEX_RETAIL_SUPPLIER_GROUP
                (ID, NAME, NOTE, SORT_ORDER, STATUS, CREATED_AT, UPDATED_AT)
            VALUES
                (@id, @name, @note, @sortOrder, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
            """;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = id;
        command.Parameters.Add("@name", FbDbType.VarChar).Value = RequireText(group.Name, "Tên danh mục nhà cung cấp", 200);
        command.Parameters.Add("@note", FbDbType.VarChar).Value = ToDb(NormalizeOptional(group.Note, 500, "Ghi chú"));
        // A new group is placed after every existing group, inactive ones included.
        command.Parameters.Add("@sortOrder", FbDbType.Integer).Value = GetNextGroupSortOrder(connection);
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        command.ExecuteNonQuery();
        return id;
    }

    public void UpdateGroup(SupplierGroupRecord group)
    {
        ArgumentNullException.ThrowIfNull(group);
        EnsureSchema();
        var groupId = RequireText(group.Id, "Mã danh mục nhà cung cấp", 36);
        using var connection = _factory.CreateConnection();
        // The group's own id is excluded from the name check, so a group can be renamed to a
        // different casing of its current name.
        EnsureGroupNameAvailable(connection, null, group.Name, groupId);
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE WELMEDEX_RETAIL_SUPPLIER_GROUP
            SET NAME = @name, NOTE = @note, UPDATED_AT = CURRENT_TIMESTAMP
            WHERE ID = @id AND STATUS = @activeStatus
            """;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = groupId;
        command.Parameters.Add("@name", FbDbType.VarChar).Value = RequireText(group.Name, "Tên danh mục nhà cung cấp", 200);
        command.Parameters.Add("@note", FbDbType.VarChar).Value = ToDb(NormalizeOptional(group.Note, 500, "Ghi chú"));
        command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;
        // Zero affected rows means the id does not exist or the group is already inactive; both
        // are reported as not found.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Không tìm thấy danh mục nhà cung cấp cần sửa.");
        }
    }

    public void DeleteGroup(string groupId)
    {
        EnsureSchema();
        groupId = RequireText(groupId, "Mã danh mục nhà cung cấp", 36);
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // Only active suppliers block removal; a group holding nothing but inactive suppliers
            // can be deactivated.
            if (GroupHasSuppliers(connection, transaction, groupId))
            {
                throw new InvalidOperationException("Danh mục vẫn còn nhà cung cấp nên không thể xóa.");
            }

            using (var countCommand = connection.CreateCommand())
            {
                countCommand.Transaction = transaction;
                countCommand.CommandText = "SELECT COUNT(*) FROM WELMEDEX_RETAIL_SUPPLIER_GROUP WHERE STATUS = @activeStatus";
                countCommand.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;
                // At least one active group must remain, since Save falls back to a default group.
                // With two active groups the removal goes ahead and leaves one; with one it
                // throws.
                if (Convert.ToInt32(countCommand.ExecuteScalar(), CultureInfo.InvariantCulture) <= 1)
                {
                    throw new InvalidOperationException("Phải giữ lại ít nhất một danh mục nhà cung cấp.");
                }
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // This is a soft delete: the row stays and only its status changes. Suppliers that
            // still point at it keep their GROUP_ID.
            command.CommandText = """
                UPDATE WELMEDEX_RETAIL_SUPPLIER_GROUP
                SET STATUS = @inactiveStatus, UPDATED_AT = CURRENT_TIMESTAMP
                WHERE ID = @id AND STATUS = @activeStatus
                """;
            command.Parameters.Add("@id", FbDbType.VarChar).Value = groupId;
            command.Parameters.Add("@inactiveStatus", FbDbType.Integer).Value = InactiveStatus;
            command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;
            command.ExecuteNonQuery();
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    public bool GroupHasSuppliers(string groupId)
    {
        EnsureSchema();
        groupId = RequireText(groupId, "Mã danh mục nhà cung cấp", 36);
        using var connection = _factory.CreateConnection();
        return GroupHasSuppliers(connection, null, groupId);
    }

    public void SaveGroupOrder(IReadOnlyList<string> groupIdsInOrder)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // The new SORT_ORDER is the 1-based list position. Blank entries are skipped but still
            // use up a position, so ["A", "", "B"] gives A = 1 and B = 3.
            for (var i = 0; i < groupIdsInOrder.Count; i++)
            {
                var groupId = groupIdsInOrder[i]?.Trim();
                if (string.IsNullOrWhiteSpace(groupId)) continue;

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Ids that are unknown or inactive update no rows and raise no error; all updates
                // commit together or not at all.
                command.CommandText = """
                    UPDATE WELMEDEX_RETAIL_SUPPLIER_GROUP
                    SET SORT_ORDER = @sortOrder, UPDATED_AT = CURRENT_TIMESTAMP
                    WHERE ID = @id AND STATUS = @activeStatus
                    """;
                command.Parameters.Add("@sortOrder", FbDbType.Integer).Value = i + 1;
                command.Parameters.Add("@id", FbDbType.VarChar).Value = groupId;
                command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    public void Deactivate(string supplierId)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        // Only the status changes; the row and its code remain, so the code stays taken for the
        // duplicate check in Save.
        command.CommandText = """
            UPDATE WELMEDEX_RETAIL_SUPPLIER
            SET STATUS = @status, UPDATED_AT = CURRENT_TIMESTAMP
            WHERE ID = @id
            """;
        command.Parameters.Add("@status", FbDbType.Integer).Value = InactiveStatus;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = RequireText(supplierId, "Mã nhà cung cấp");
        command.ExecuteNonQuery();
    }

    private static SupplierRecord ReadSupplier(FbDataReader reader)
    {
        return new SupplierRecord
        {
            Id = ReadText(reader, 0),
            GroupId = ReadText(reader, 1),
            GroupName = ReadText(reader, 2),
            Code = ReadText(reader, 3),
            Name = ReadText(reader, 4),
            ContactName = ReadText(reader, 5),
            Phone = ReadText(reader, 6),
            Email = ReadText(reader, 7),
            TaxCode = ReadText(reader, 8),
            Address = ReadText(reader, 9),
            Note = ReadText(reader, 10),
            IsActive = !reader.IsDBNull(11) && Convert.ToInt32(reader.GetValue(11), CultureInfo.InvariantCulture) == ActiveStatus
        };
    }

    private static string GetDefaultGroupId(FbConnection connection, FbTransaction? transaction)
    {
        using var selectCommand = connection.CreateCommand();
        selectCommand.Transaction = transaction;
        selectCommand.CommandText = """
            SELECT FIRST 1 ID
            FROM WELMEDEX_RETAIL_SUPPLIER_GROUP
            WHERE STATUS = @activeStatus
            ORDER BY SORT_ORDER, NAME
            """;
        selectCommand.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;

        // Convert.ToString turns a null or DBNull result into an empty string, so a missing row
        // falls through to the exception below.
        var existing = Convert.ToString(selectCommand.ExecuteScalar(), CultureInfo.InvariantCulture)?.Trim();
        if (!string.IsNullOrWhiteSpace(existing)) return existing;

        throw new InvalidOperationException("DB chưa có danh mục nhà cung cấp mặc định.");
    }

    private static void EnsureActiveGroup(FbConnection connection, FbTransaction? transaction, string groupId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT FIRST 1 1 FROM WELMEDEX_RETAIL_SUPPLIER_GROUP
            WHERE ID = @id AND STATUS = @activeStatus
            """;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = groupId;
        command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;
        // Rejects both unknown ids and groups that have been deactivated.
        if (command.ExecuteScalar() == null)
        {
            throw new InvalidOperationException("Danh mục nhà cung cấp không tồn tại hoặc đã ngừng sử dụng.");
        }
    }

    private static bool GroupHasSuppliers(FbConnection connection, FbTransaction? transaction, string groupId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Inactive suppliers are not counted, matching the rule DeleteGroup enforces.
        command.CommandText = "SELECT FIRST 1 1 FROM WELMEDEX_RETAIL_SUPPLIER WHERE GROUP_ID = @groupId AND STATUS = @activeStatus";
        command.Parameters.Add("@groupId", FbDbType.VarChar).Value = groupId;
        command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;
        return command.ExecuteScalar() != null;
    }

    private static int GetNextGroupSortOrder(FbConnection connection)
    {
        using var command = connection.CreateCommand();
        // MAX covers all groups including inactive ones, so numbers are never reused: a highest
        // value of 4 gives 5, and an empty table gives 1.
        command.CommandText = "SELECT COALESCE(MAX(SORT_ORDER), 0) + 1 FROM WELMEDEX_RETAIL_SUPPLIER_GROUP";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static void EnsureGroupNameAvailable(FbConnection connection, FbTransaction? transaction, string? name, string? excludedId = null)
    {
        // Validates the name itself, so callers get the blank and length errors before any query
        // runs.
        name = RequireText(name, "Tên danh mục nhà cung cấp", 200);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Names are compared case-insensitively against active groups only, so an inactive group
        // does not block a new group with the same name. A null excludedId becomes an empty
        // string, which disables the ID filter.
        command.CommandText = """
            SELECT FIRST 1 1
            FROM WELMEDEX_RETAIL_SUPPLIER_GROUP
            WHERE UPPER(NAME) = UPPER(@name)
              AND STATUS = @activeStatus
              AND (@excludedId = '' OR ID <> @excludedId)
            """;
        command.Parameters.Add("@name", FbDbType.VarChar).Value = name;
        command.Parameters.Add("@activeStatus", FbDbType.Integer).Value = ActiveStatus;
        command.Parameters.Add("@excludedId", FbDbType.VarChar).Value = excludedId?.Trim() ?? string.Empty;
        if (command.ExecuteScalar() != null)
        {
            throw new InvalidOperationException($"Danh mục nhà cung cấp '{name}' đã tồn tại.");
        }
    }

    private static string ReadText(FbDataReader reader, int ordinal)
    {
        // NULL reads as an empty string and values are trimmed, so callers never receive null for
        // these text fields.
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal).Trim();
    }

    private static object ToDb(string? value)
    {
        // Blank or whitespace-only values become DBNull so the column holds NULL rather than an
        // empty string.
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    }

    private static string? NormalizeOptional(string? value, int maxLength, string fieldName)
    {
        // Trimming happens before the length check, so surrounding spaces do not count against the
        // limit; a blank value returns null rather than throwing.
        var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (trimmed?.Length > maxLength)
        {
            throw new InvalidOperationException($"{fieldName} không được vượt quá {maxLength} ký tự.");
        }

        return trimmed;
    }

    /// <summary>
    /// The default limit of int.MaxValue means callers that pass no limit get only the emptiness
    /// check.
    /// </summary>
    private static string RequireText(string? value, string fieldName, int maxLength = int.MaxValue)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (trimmed is null)
        {
            throw new InvalidOperationException($"{fieldName} không được để trống.");
        }

        if (trimmed.Length > maxLength)
        {
            throw new InvalidOperationException($"{fieldName} không được vượt quá {maxLength} ký tự.");
        }

        return trimmed;
    }
}
