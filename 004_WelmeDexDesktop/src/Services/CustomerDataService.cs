/*
 * Reads and writes customer groups and customers in two Firebird tables without ever deleting a
 * row: removing sets STATUS to the removed value, and every read filters on the active one. Each
 * public method runs EnsureSchema first and then opens its own connection from the factory.
 * Commands are built through Command, which binds @active whenever the SQL names it, and text goes
 * through Add, which stores blank values as NULL. RequireText and Optional trim and length-check
 * input before it reaches SQL, and group names must be unique among active groups, ignoring case.
 */
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Customer groups and customers of the retail edition, kept like suppliers: text ids, a status
/// (30 active, 0 removed) and a sort order for groups. <see cref="EnsureSchema"/> checks the tables.
/// </summary>
public sealed class CustomerDataService
{
    private const string CustomerGroupTable = "WELMEDEX_RETAIL_CUSTOMER_GROUP";
    private const string CustomerTable = "WELMEDEX_RETAIL_CUSTOMER";
    private const int ActiveStatus = 30;
    private const int RemovedStatus = 0;

    private readonly DbConnectionFactory _factory;

    public CustomerDataService(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Hands the table and column checks to RetailSchemaUpdateGuard.RunOnce under this class's
    /// name; every read and write here calls it before touching the tables.
    /// </summary>
    public void EnsureSchema() => RetailSchemaUpdateGuard.RunOnce(_factory, nameof(CustomerDataService), connection =>
    {
        RetailSchemaUpdateGuard.RequireTable(connection, CustomerGroupTable);
        foreach (var column in new[] { "ID", "NAME", "NOTE", "SORT_ORDER", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, CustomerGroupTable, column);

        RetailSchemaUpdateGuard.RequireTable(connection, CustomerTable);
        foreach (var column in new[] { "ID", "GROUP_ID", "NAME", "PHONE", "ADDRESS", "NOTE", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, CustomerTable, column);
    });

    public IReadOnlyList<CustomerGroupRecord> GetGroups()
    {
        EnsureSchema();
        var groups = new List<CustomerGroupRecord>();
        using var connection = _factory.CreateConnection();
        // Groups come in the order SaveGroupOrder stored, with ties broken by name; a NULL
        // SORT_ORDER reads as 0.
        using var command = Command(connection, "SELECT ID, NAME, NOTE, SORT_ORDER FROM WELMEDEX_RETAIL_CUSTOMER_GROUP WHERE STATUS = @active ORDER BY SORT_ORDER, NAME");
        using var reader = command.ExecuteReader();
        while (reader.Read())
            groups.Add(new CustomerGroupRecord { Id = Text(reader, 0), Name = Text(reader, 1), Note = Text(reader, 2), SortOrder = reader.IsDBNull(3) ? 0 : reader.GetInt32(3) });
        return groups;
    }

    public IReadOnlyList<CustomerRecord> GetCustomers()
    {
        EnsureSchema();
        var customers = new List<CustomerRecord>();
        using var connection = _factory.CreateConnection();
        // The LEFT JOIN keeps customers whose group id is NULL or matches no row, giving them an
        // empty group name. The join does not filter on group status, so a removed group's name
        // still shows.
        using var command = Command(connection, """
            SELECT c.ID, c.NAME, c.PHONE, c.ADDRESS, c.NOTE, c.GROUP_ID, COALESCE(g.NAME, '')
            FROM WELMEDEX_RETAIL_CUSTOMER c
            LEFT JOIN WELMEDEX_RETAIL_CUSTOMER_GROUP g ON g.ID = c.GROUP_ID
            WHERE c.STATUS = @active
            ORDER BY c.NAME
            """);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            customers.Add(ReadCustomer(reader));
        return customers;
    }

    public string AddGroup(CustomerGroupRecord group)
    {
        EnsureSchema();
        var name = RequireText(group.Name, "Tên nhóm khách hàng", 200);
        using var connection = _factory.CreateConnection();
        EnsureGroupNameAvailable(connection, name, null);
        var id = NewId();
        // The new group goes last: the subquery takes the highest SORT_ORDER over all rows,
        // removed ones included, and adds one. Orders 1, 2 and 5 give 6, and an empty table gives
        // 1.
        using var command = Command(connection, """
            INSERT INTO WELMEDEX_RETAIL_CUSTOMER_GROUP (ID, NAME, NOTE, SORT_ORDER, STATUS, CREATED_AT, UPDATED_AT)
            VALUES (@id, @name, @note, (SELECT COALESCE(MAX(SORT_ORDER), 0) + 1 FROM WELMEDEX_RETAIL_CUSTOMER_GROUP), @active, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
            """);
        Add(command, "@id", id);
        Add(command, "@name", name);
        Add(command, "@note", Optional(group.Note, 500, "Ghi chú"));
        command.ExecuteNonQuery();
        return id;
    }

    public void UpdateGroup(CustomerGroupRecord group)
    {
        EnsureSchema();
        var id = RequireText(group.Id, "Mã nhóm khách hàng", 36);
        var name = RequireText(group.Name, "Tên nhóm khách hàng", 200);
        using var connection = _factory.CreateConnection();
        // Passing this group's own id lets it keep its name, or change only its case, without
        // clashing with itself.
        EnsureGroupNameAvailable(connection, name, id);
        using var command = Command(connection, "UPDATE WELMEDEX_RETAIL_CUSTOMER_GROUP SET NAME = @name, NOTE = @note, UPDATED_AT = CURRENT_TIMESTAMP WHERE ID = @id AND STATUS = @active");
        Add(command, "@id", id);
        Add(command, "@name", name);
        Add(command, "@note", Optional(group.Note, 500, "Ghi chú"));
        // No row is updated when the id is unknown or the group was removed, and that is reported
        // as an error rather than ignored.
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Không tìm thấy nhóm khách hàng cần sửa.");
    }

    public bool GroupHasCustomers(string groupId)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = Command(connection, "SELECT FIRST 1 1 FROM WELMEDEX_RETAIL_CUSTOMER WHERE GROUP_ID = @id AND STATUS = @active");
        Add(command, "@id", groupId);
        // FIRST 1 1 yields a single 1 when a matching row exists and no row otherwise, so
        // ExecuteScalar is null exactly when the group has no active customers.
        return command.ExecuteScalar() is not null;
    }

    public void DeleteGroup(string groupId)
    {
        // A group that still has active customers cannot be removed; customers already removed do
        // not block it.
        if (GroupHasCustomers(groupId))
            throw new InvalidOperationException("Nhóm khách hàng còn khách hàng, không thể xóa.");
        SetStatus(CustomerGroupTable, groupId);
    }

    /// <summary>Stores the given order of the groups: the first id gets sort order 1.</summary>
    public void SaveGroupOrder(IReadOnlyList<string> groupIds)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        // All updates share one transaction, so the new order is stored whole, or not at all if an
        // update throws before Commit.
        using var transaction = connection.BeginTransaction();
        for (var index = 0; index < groupIds.Count; index++)
        {
            using var command = Command(connection, "UPDATE WELMEDEX_RETAIL_CUSTOMER_GROUP SET SORT_ORDER = @order, UPDATED_AT = CURRENT_TIMESTAMP WHERE ID = @id", transaction);
            Add(command, "@id", groupIds[index]);
            // Positions count from 1: ids [B, A] give B order 1 and A order 2.
            command.Parameters.Add("@order", FbDbType.Integer).Value = index + 1;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public string AddCustomer(CustomerRecord customer)
    {
        // The id is made here and written back onto the passed record, so the caller's object
        // carries the stored id.
        customer.Id = NewId();
        WriteCustomer(customer, insert: true);
        return customer.Id;
    }

    public void UpdateCustomer(CustomerRecord customer) => WriteCustomer(customer, insert: false);

    public void DeleteCustomer(string customerId) => SetStatus(CustomerTable, customerId);

    /// <summary>
    /// The customer a sale names: the active customer with this phone (or, without a phone, this
    /// name) gets the details typed at the till; otherwise a new customer is added to the first group,
    /// the default one, as a supplier without a group is.
    /// </summary>
    public CustomerRecord SaveCustomerProfile(string name, string? phone, string? address, string? note)
    {
        // With a phone, the match is on the trimmed phone alone, ignoring case. Without one, only
        // customers that also lack a phone are compared, by name, ignoring case in the current
        // culture.
        var existing = GetCustomers().FirstOrDefault(customer => string.IsNullOrWhiteSpace(phone)
            ? string.IsNullOrWhiteSpace(customer.Phone) && customer.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase)
            : customer.Phone.Equals(phone.Trim(), StringComparison.OrdinalIgnoreCase));
        // A new customer takes the id of the first group in display order, or an empty id when no
        // group exists; Add stores that empty id as NULL.
        var record = existing ?? new CustomerRecord { GroupId = GetGroups().FirstOrDefault()?.Id ?? string.Empty };
        record.Name = name.Trim();
        record.Phone = phone?.Trim() ?? string.Empty;
        // A blank address or note keeps the stored value instead of erasing it; for a new record,
        // the kept value is the empty default.
        record.Address = string.IsNullOrWhiteSpace(address) ? record.Address : address.Trim();
        record.Note = string.IsNullOrWhiteSpace(note) ? record.Note : note.Trim();
        if (existing is null)
            AddCustomer(record);
        else
            UpdateCustomer(record);
        return record;
    }

    private void WriteCustomer(CustomerRecord customer, bool insert)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = Command(connection, insert
            ? """
              INSERT INTO WELMEDEX_RETAIL_CUSTOMER (ID, GROUP_ID, NAME, PHONE, ADDRESS, NOTE, STATUS, CREATED_AT, UPDATED_AT)
              VALUES (@id, @groupId, @name, @phone, @address, @note, @active, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
              """
            : """
              UPDATE WELMEDEX_RETAIL_CUSTOMER
              SET GROUP_ID = @groupId, NAME = @name, PHONE = @phone, ADDRESS = @address, NOTE = @note, UPDATED_AT = CURRENT_TIMESTAMP
              WHERE ID = @id AND STATUS = @active
              """);
        // Each value is trimmed and length-checked before binding, so a missing required value or
        // a too-long value throws before anything is written.
        Add(command, "@id", RequireText(customer.Id, "Mã khách hàng", 36));
        Add(command, "@groupId", Optional(customer.GroupId, 36, "Mã nhóm khách hàng"));
        Add(command, "@name", RequireText(customer.Name, "Tên khách hàng", 200));
        Add(command, "@phone", Optional(customer.Phone, 30, "Số điện thoại"));
        Add(command, "@address", Optional(customer.Address, 500, "Địa chỉ"));
        Add(command, "@note", Optional(customer.Note, 1000, "Ghi chú"));
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Không tìm thấy khách hàng cần sửa.");
    }

    private void SetStatus(string table, string id)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        // The table name is put straight into the SQL. It is always one of the two table
        // constants, because DeleteGroup and DeleteCustomer are its only callers.
        using var command = Command(connection, $"UPDATE {table} SET STATUS = @removed, UPDATED_AT = CURRENT_TIMESTAMP WHERE ID = @id");
        Add(command, "@id", RequireText(id, "Mã", 36));
        command.Parameters.Add("@removed", FbDbType.Integer).Value = RemovedStatus;
        command.ExecuteNonQuery();
    }

    private static void EnsureGroupNameAvailable(FbConnection connection, string name, string? exceptId)
    {
        // The id test leaves out the group being renamed. The excluded id is bound directly rather
        // than through Add, because Add would turn the empty string into NULL. ID <> NULL is never
        // true, so the check would then find nothing.
        using var command = Command(connection, "SELECT FIRST 1 1 FROM WELMEDEX_RETAIL_CUSTOMER_GROUP WHERE STATUS = @active AND UPPER(NAME) = UPPER(@name) AND ID <> @id");
        Add(command, "@name", name);
        command.Parameters.Add("@id", FbDbType.VarChar).Value = exceptId ?? string.Empty;
        if (command.ExecuteScalar() is not null)
            throw new InvalidOperationException($"Nhóm khách hàng {name} đã tồn tại.");
    }

    private static FbCommand Command(FbConnection connection, string sql, FbTransaction? transaction = null)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Only commands whose SQL names @active get it bound, to the active status value, so
        // callers never add it themselves.
        if (sql.Contains("@active", StringComparison.Ordinal))
            command.Parameters.Add("@active", FbDbType.Integer).Value = ActiveStatus;
        return command;
    }

    private static void Add(FbCommand command, string name, string? value) =>
        command.Parameters.Add(name, FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;

    private static CustomerRecord ReadCustomer(FbDataReader reader) => new()
    {
        Id = Text(reader, 0),
        Name = Text(reader, 1),
        Phone = Text(reader, 2),
        Address = Text(reader, 3),
        Note = Text(reader, 4),
        GroupId = Text(reader, 5),
        GroupName = Text(reader, 6),
    };

    /// <summary>
    /// NULL reads as an empty string and other values are trimmed at both ends, so records never
    /// hold null text.
    /// </summary>
    private static string Text(FbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal).Trim();

    /// <summary>
    /// Format D gives the 36-character hyphenated form, which is exactly the length RequireText
    /// allows for ids.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    private static string RequireText(string? value, string fieldName, int maxLength) =>
        Optional(value, maxLength, fieldName) ?? throw new InvalidOperationException($"{fieldName} không được để trống.");

    private static string? Optional(string? value, int maxLength, string fieldName)
    {
        // Blank input becomes null before the length test. The limit counts trimmed characters, so
        // "  Ana  " with a limit of 3 passes as "Ana".
        var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return trimmed?.Length > maxLength
            ? throw new InvalidOperationException($"{fieldName} không được vượt quá {maxLength} ký tự.")
            : trimmed;
    }
}
