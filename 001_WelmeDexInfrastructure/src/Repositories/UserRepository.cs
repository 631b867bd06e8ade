/*
 * Reads and writes login accounts in a Firebird SUSER table whose column names differ between
 * schemas, and stores WelmeDex permission keys in the SFUNCTION, SGROUPUSER and SGROUPROLE tables
 * when they exist. Each public method opens its own connection and resolves the SUSER columns from
 * fixed candidate lists. It then builds its SQL from the columns found, adding optional columns
 * only when the metadata cache reports them. Authenticate, GetAll, AddUser and UpdateUser first
 * call EnsurePermissionDefaults, which creates missing function rows and seeds three groups into
 * an empty group table. Passwords are written as salted PBKDF2 strings, while older MD5 hex values
 * are still accepted at login and then rewritten.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Core.Security;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Repositories;

public sealed class UserRepository : IUserRepository
{
    /// <summary>
    /// PasswordMatches checks any stored value that lacks this exact prefix as MD5 hex, and
    /// Authenticate rewrites such a value after a successful login.
    /// </summary>
    private const string PasswordHashPrefix = "PBKDF2$";
    /// <summary>
    /// The count is written into each new hash string, and verification reads it back from there,
    /// so changing this constant affects only hashes created afterwards.
    /// </summary>
    private const int PasswordHashIterations = 600_000;
    /// <summary>
    /// 16 bytes become 24 Base64 characters in the stored string.
    /// </summary>
    private const int PasswordSaltBytes = 16;
    /// <summary>
    /// 32 bytes become 44 Base64 characters. Verification takes the length from the stored hash,
    /// not from this constant.
    /// </summary>
    private const int PasswordHashBytes = 32;

    /// <summary>
    /// Each public method creates a connection from this factory and disposes it before returning.
    /// </summary>
    private readonly DbConnectionFactory _factory;

    public UserRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns null when no row matches the username or when the password check fails. Otherwise it
    /// builds the user from the first matching row and loads that user's permissions.
    /// </summary>
    public AppUser? Authenticate(string username, string password)
    {
        // A null password is treated as empty, and PasswordMatches accepts an empty password only
        // when the stored value is empty or whitespace.
        var normalizedPassword = password ?? string.Empty;
        using var conn = _factory.CreateConnection();
        var columns = ResolveColumns(conn);
        EnsurePermissionDefaults(conn, columns);
        using var cmd = conn.CreateCommand();
        // The literal placeholders keep five columns in the select list when the role or group
        // column is missing, so ordinals 2 and 4 below stay valid. The '' group gives an empty
        // GroupExternalId, and LoadUserPermissions turns that into cashier defaults.
        var roleSelect = columns.RoleColumn is null ? "0" : columns.RoleColumn;
        var groupSelect = columns.GroupUserColumn is null ? "''" : columns.GroupUserColumn;
        // When a STATUS column exists, only rows holding 30 can log in. DeleteUser writes 0 there,
        // which removes an account from this query.
        var statusFilter = columns.StatusColumn is null ? string.Empty : $" AND {columns.StatusColumn} = 30";
        cmd.CommandText = $"""
            SELECT {columns.IdColumn}, {columns.DisplayNameColumn}, {roleSelect}, {columns.PasswordColumn}, {groupSelect}
            FROM SUSER
            WHERE UPPER({columns.UsernameColumn}) = UPPER(@u)
              {statusFilter}
            """;
        // The username is compared through UPPER on both sides, so "Cashier1" and "CASHIER1" find
        // the same row.
        cmd.Parameters.Add("@u", FbDbType.VarChar).Value = username;
        using var reader = cmd.ExecuteReader();
        // If several rows differ only in username case, only the first row read is checked.
        if (!reader.Read())
        {
            return null;
        }

        // The trim removes padding that would otherwise break the prefix test and the MD5 hex
        // comparison.
        var storedPassword = reader.IsDBNull(3) ? string.Empty : reader.GetString(3).Trim();
        if (!PasswordMatches(storedPassword, normalizedPassword))
        {
            return null;
        }

        // Id is the integer form of the key, while ExternalId keeps the key's raw text so later
        // updates can match it exactly. Username is the text as typed, not the stored casing.
        var user = new AppUser
        {
            Id = ConvertToInt(reader.GetValue(0)),
            ExternalId = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0))?.Trim() ?? string.Empty,
            DisplayName = reader.IsDBNull(1) ? username : reader.GetString(1).Trim(),
            Username = username,
            PasswordHash = storedPassword,
            IsAdmin = !reader.IsDBNull(2) && ConvertToInt(reader.GetValue(2)) != 0,
            GroupExternalId = reader.IsDBNull(4) ? string.Empty : Convert.ToString(reader.GetValue(4))?.Trim() ?? string.Empty
        };

        // Permissions are loaded before the rehash below, and the rehash opens its own connection
        // through ChangePassword.
        LoadUserPermissions(conn, user);
        // A password still stored as unsalted MD5 is stored again salted once it has matched.
        if (storedPassword.Length > 0 && !storedPassword.StartsWith(PasswordHashPrefix, StringComparison.Ordinal))
            ChangePassword(user.Id, normalizedPassword);
        return user;
    }

    /// <summary>
    /// Lists accounts that pass the STATUS filter, ordered by username, and loads each account's
    /// permissions. PasswordHash is left unset on these objects.
    /// </summary>
    public IReadOnlyList<AppUser> GetAll()
    {
        using var conn = _factory.CreateConnection();
        var columns = ResolveColumns(conn);
        EnsurePermissionDefaults(conn, columns);
        using var cmd = conn.CreateCommand();
        var roleSelect = columns.RoleColumn is null ? "0" : columns.RoleColumn;
        var groupSelect = columns.GroupUserColumn is null ? "''" : columns.GroupUserColumn;
        // Here the filter starts with WHERE because it is the only condition, unlike the AND
        // clause in Authenticate.
        var statusFilter = columns.StatusColumn is null ? string.Empty : $"WHERE {columns.StatusColumn} = 30";
        cmd.CommandText = $"""
            SELECT {columns.IdColumn}, {columns.UsernameColumn}, {columns.DisplayNameColumn}, {roleSelect}, {groupSelect}
            FROM SUSER
            {statusFilter}
            ORDER BY {columns.UsernameColumn}
            """;

        var users = new List<AppUser>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var user = new AppUser
            {
                Id = ConvertToInt(reader.GetValue(0)),
                ExternalId = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0))?.Trim() ?? string.Empty,
                Username = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                DisplayName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim(),
                IsAdmin = !reader.IsDBNull(3) && ConvertToInt(reader.GetValue(3)) != 0,
                GroupExternalId = reader.IsDBNull(4) ? string.Empty : Convert.ToString(reader.GetValue(4))?.Trim() ?? string.Empty
            };
            // Each row triggers its own permission queries, so the number of statements grows with
            // the number of users.
            LoadUserPermissions(conn, user);
            users.Add(user);
        }

        return users;
    }

    public void AddUser(AppUser user, string plainPassword)
    {
        using var conn = _factory.CreateConnection();
        var columns = ResolveColumns(conn);
        EnsurePermissionDefaults(conn, columns);

        // The comparison trims and ignores case, so " ADMIN " is refused as well.
        if (string.Equals(user.Username.Trim(), "admin", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Tên đăng nhập admin được dành riêng cho tài khoản quản trị mặc định.");
        }

        // Admins get no group. Other users get a group named after the username, found or created
        // before the insert so its id can be written to the new row.
        var groupId = user.IsAdmin ? string.Empty : ResolveUserPermissionGroupId(conn, columns, user, null);
        // The key is a new GUID string for a text key column, or MAX+1 for a numeric one; for
        // example, a highest key of 41 gives 42.
        var id = CreateIdValue(conn, "SUSER", columns.IdColumn);
        using var cmd = conn.CreateCommand();
        // Each optional column below is added together with its value name, which keeps
        // columnNames and valueNames aligned position by position.
        var columnNames = new List<string> { columns.IdColumn, columns.UsernameColumn, columns.DisplayNameColumn, columns.PasswordColumn };
        var valueNames = new List<string> { "@id", "@username", "@name", "@password" };

        if (columns.RoleColumn is not null)
        {
            columnNames.Add(columns.RoleColumn);
            valueNames.Add("@role");
        }

        if (columns.GroupUserColumn is not null)
        {
            columnNames.Add(columns.GroupUserColumn);
            valueNames.Add("@groupId");
        }

        if (columns.StatusColumn is not null)
        {
            columnNames.Add(columns.StatusColumn);
            valueNames.Add("@status");
        }

        // CURRENT_TIMESTAMP is put into the SQL text itself, so this column needs no parameter.
        if (HasColumn(conn, "SUSER", "TIMECREATED"))
        {
            columnNames.Add("TIMECREATED");
            valueNames.Add("CURRENT_TIMESTAMP");
        }

        if (HasColumn(conn, "SUSER", "USERCREATEDID"))
        {
            columnNames.Add("USERCREATEDID");
            valueNames.Add("@userCreatedId");
        }

        cmd.CommandText = $"INSERT INTO SUSER ({string.Join(", ", columnNames)}) VALUES ({string.Join(", ", valueNames)})";
        // Going through AddColumnParameter keeps a GUID key as text and sends an integer key as
        // Integer.
        AddColumnParameter(cmd, conn, "SUSER", columns.IdColumn, "@id", id);
        cmd.Parameters.Add("@username", FbDbType.VarChar).Value = user.Username.Trim();
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = user.DisplayName.Trim();
        // Only the PBKDF2 string is stored, never the plain password.
        cmd.Parameters.Add("@password", FbDbType.VarChar).Value = HashPassword(plainPassword);
        if (columns.RoleColumn is not null)
        {
            cmd.Parameters.Add("@role", FbDbType.Integer).Value = user.IsAdmin ? 1 : 0;
        }
        if (columns.GroupUserColumn is not null)
        {
            cmd.Parameters.Add("@groupId", FbDbType.VarChar).Value = groupId;
        }

        if (columns.StatusColumn is not null)
        {
            // New accounts get STATUS 30, the value that Authenticate and GetAll filter on.
            cmd.Parameters.Add("@status", FbDbType.Integer).Value = 30;
        }

        // The creator recorded here is the admin-like row found by ResolveSystemUserId, not the
        // caller.
        if (columnNames.Contains("USERCREATEDID"))
        {
            AddColumnParameter(cmd, conn, "SUSER", "USERCREATEDID", "@userCreatedId", ResolveSystemUserId(conn));
        }

        cmd.ExecuteNonQuery();

        // A new non-admin user with an empty Permissions set gets CashierDefaults written to the
        // group; a non-empty set is written as given.
        if (!user.IsAdmin && !string.IsNullOrWhiteSpace(groupId))
        {
            SaveGroupPermissions(conn, groupId, user.Permissions.Count > 0 ? user.Permissions : UserPermissionCatalog.CashierDefaults);
        }
    }

    public void UpdateUser(AppUser user)
    {
        using var conn = _factory.CreateConnection();
        var columns = ResolveColumns(conn);
        EnsurePermissionDefaults(conn, columns);
        // When the caller's ExternalId is blank, the key is found by scanning for a row whose
        // integer form equals user.Id.
        var userExternalId = ResolveUserExternalId(conn, columns, user.ExternalId, user.Id);
        var existingUsername = GetUsernameByExternalId(conn, columns, userExternalId);
        // The account stored as admin keeps its name and admin flag whatever the caller passed.
        // Any other account is refused a rename to admin.
        if (string.Equals(existingUsername, "admin", StringComparison.OrdinalIgnoreCase))
        {
            user.Username = existingUsername;
            user.IsAdmin = true;
        }
        else if (string.Equals(user.Username.Trim(), "admin", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Không thể đổi tài khoản khác thành username admin.");
        }

        // The resolved key and any admin override above are written back onto the caller's object.
        user.ExternalId = userExternalId;
        // A user who already has a group keeps it. A user without one gets a "WELMEDEX - username"
        // group, created if needed.
        var groupId = user.IsAdmin ? string.Empty : ResolveUserPermissionGroupId(conn, columns, user, userExternalId);
        using var cmd = conn.CreateCommand();
        var setParts = new List<string>
        {
            columns.UsernameColumn + " = @username",
            columns.DisplayNameColumn + " = @name"
        };

        if (columns.RoleColumn is not null)
        {
            setParts.Add(columns.RoleColumn + " = @role");
        }
        if (columns.GroupUserColumn is not null)
        {
            setParts.Add(columns.GroupUserColumn + " = @groupId");
        }

        if (HasColumn(conn, "SUSER", "TIMEMODIFIED"))
        {
            setParts.Add("TIMEMODIFIED = CURRENT_TIMESTAMP");
        }

        if (HasColumn(conn, "SUSER", "USERMODIFIEDID"))
        {
            setParts.Add("USERMODIFIEDID = @userModifiedId");
        }

        cmd.CommandText = $"""
            UPDATE SUSER
            SET {string.Join(", ", setParts)}
            WHERE CAST({columns.IdColumn} AS VARCHAR(100)) = @id
            """;
        cmd.Parameters.Add("@username", FbDbType.VarChar).Value = user.Username.Trim();
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = user.DisplayName.Trim();
        if (columns.RoleColumn is not null)
        {
            cmd.Parameters.Add("@role", FbDbType.Integer).Value = user.IsAdmin ? 1 : 0;
        }
        if (columns.GroupUserColumn is not null)
        {
            cmd.Parameters.Add("@groupId", FbDbType.VarChar).Value = groupId;
        }

        // The USERMODIFIEDID entry exists in setParts only if the column was found above, so the
        // parameter is added only in that case.
        if (setParts.Any(set => set.StartsWith("USERMODIFIEDID", StringComparison.OrdinalIgnoreCase)))
        {
            AddColumnParameter(cmd, conn, "SUSER", "USERMODIFIEDID", "@userModifiedId", ResolveSystemUserId(conn));
        }
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = userExternalId;
        cmd.ExecuteNonQuery();

        // Unlike AddUser, an empty Permissions set is saved as it is. SaveGroupPermissions then
        // writes MODE 0 role rows, and LoadUserPermissions gives the user no permissions instead
        // of cashier defaults.
        if (!user.IsAdmin && !string.IsNullOrWhiteSpace(groupId))
        {
            SaveGroupPermissions(conn, groupId, user.Permissions);
        }
    }

    /// <summary>
    /// A fresh salt is used on every call, so the same password produces a different stored string
    /// each time. This method skips EnsurePermissionDefaults.
    /// </summary>
    public void ChangePassword(int userId, string newPlainPassword)
    {
        using var conn = _factory.CreateConnection();
        var columns = ResolveColumns(conn);
        using var cmd = conn.CreateCommand();
        // For an unknown userId the fallback key is its decimal text; if no row has that key, the
        // update changes nothing.
        var userExternalId = ResolveUserExternalId(conn, columns, string.Empty, userId);
        cmd.CommandText = $"""
            UPDATE SUSER
            SET {columns.PasswordColumn} = @password
            WHERE CAST({columns.IdColumn} AS VARCHAR(100)) = @id
            """;
        cmd.Parameters.Add("@password", FbDbType.VarChar).Value = HashPassword(newPlainPassword);
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = userExternalId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletion is soft: the row stays and its STATUS becomes 0. It is refused for the admin
    /// account and for a schema without a STATUS column.
    /// </summary>
    public void DeleteUser(int userId)
    {
        using var conn = _factory.CreateConnection();
        var columns = ResolveColumns(conn);
        var userExternalId = ResolveUserExternalId(conn, columns, string.Empty, userId);
        var username = GetUsernameByExternalId(conn, columns, userExternalId);
        if (string.Equals(username, "admin", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Không thể xóa tài khoản admin mặc định.");
        }
        if (columns.StatusColumn is null)
        {
            throw new InvalidOperationException("Schema SUSER khong co cot STATUS de xoa mem.");
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            UPDATE SUSER
            SET {columns.StatusColumn} = 0
            WHERE CAST({columns.IdColumn} AS VARCHAR(100)) = @id
            """;
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = userExternalId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Does nothing unless the group column and all three permission tables exist. Otherwise it
    /// creates any missing catalog function rows on every call.
    /// </summary>
    private static void EnsurePermissionDefaults(FbConnection conn, UserSchemaColumns columns)
    {
        if (!CanUseLegacyPermissions(conn, columns))
        {
            return;
        }

        foreach (var permission in UserPermissionCatalog.All)
        {
            EnsurePermissionFunction(conn, permission);
        }

        // Seeding happens only when SGROUPUSER has no rows at all, counting rows of every status.
        // Once any group exists, this block is skipped.
        if (CountRows(conn, "SGROUPUSER") == 0)
        {
            // Each group is first looked up by trimmed, case-insensitive name, so an existing
            // group with the same name is reused rather than duplicated.
            var cashierGroupId = ResolveOrCreateGroup(conn, "Thu ngân");
            SaveGroupPermissions(conn, cashierGroupId, UserPermissionCatalog.CashierDefaults);

            var managerGroupId = ResolveOrCreateGroup(conn, "Quản lý");
            SaveGroupPermissions(conn, managerGroupId, UserPermissionCatalog.ManagerDefaults);

            var inventoryGroupId = ResolveOrCreateGroup(conn, "Kho");
            SaveGroupPermissions(conn, inventoryGroupId, UserPermissionCatalog.InventoryDefaults);
        }
    }

    private static bool CanUseLegacyPermissions(FbConnection conn, UserSchemaColumns columns)
    {
        return columns.GroupUserColumn is not null
            && HasTable(conn, "SFUNCTION")
            && HasTable(conn, "SGROUPUSER")
            && HasTable(conn, "SGROUPROLE");
    }

    /// <summary>
    /// Steps are tried in order: admins get every catalog key. A missing group, a missing table or
    /// no NOTE column give cashier defaults. Otherwise the keys come from the group's granted
    /// roles.
    /// </summary>
    private static void LoadUserPermissions(FbConnection conn, AppUser user)
    {
        user.Permissions.Clear();
        if (user.IsAdmin)
        {
            user.Permissions.UnionWith(UserPermissionCatalog.AllKeys);
            return;
        }

        if (string.IsNullOrWhiteSpace(user.GroupExternalId) || !HasTable(conn, "SFUNCTION") || !HasTable(conn, "SGROUPROLE"))
        {
            user.Permissions.UnionWith(UserPermissionCatalog.CashierDefaults);
            return;
        }

        // The permission key is read back from SFUNCTION.NOTE, which EnsurePermissionFunction
        // fills, so without that column no key can be read.
        var noteColumn = HasColumn(conn, "SFUNCTION", "NOTE") ? "NOTE" : null;
        if (noteColumn is null)
        {
            user.Permissions.UnionWith(UserPermissionCatalog.CashierDefaults);
            return;
        }

        using var cmd = conn.CreateCommand();
        // Both ids are cast to VARCHAR so integer and text ids compare. A role counts only when
        // MODE is non-zero, and a null STATUS is treated as 30.
        cmd.CommandText = $"""
            SELECT fn.{noteColumn}
            FROM SGROUPROLE gr
            JOIN SFUNCTION fn ON CAST(fn.ID AS VARCHAR(100)) = CAST(gr.SFUNCTIONID AS VARCHAR(100))
            WHERE CAST(gr.SGROUPUSERID AS VARCHAR(100)) = @groupId
              AND COALESCE(gr.STATUS, 30) = 30
              AND COALESCE(gr.MODE, 0) <> 0
              AND COALESCE(fn.STATUS, 30) = 30
            """;
        cmd.Parameters.Add("@groupId", FbDbType.VarChar).Value = user.GroupExternalId.Trim();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var key = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            // NOTE values that are not catalog keys are skipped, so unrelated functions linked to
            // the group add nothing.
            if (UserPermissionCatalog.AllKeys.Contains(key))
            {
                user.Permissions.Add(key);
            }
        }

        // Cashier defaults stand only for a group that has no role of its own for any WelmeDex
        // permission; a group whose WelmeDex roles are all revoked keeps none.
        if (user.Permissions.Count == 0 && !GroupHasPermissionRoles(conn, user.GroupExternalId.Trim()))
        {
            user.Permissions.UnionWith(UserPermissionCatalog.CashierDefaults);
        }
    }

    /// <summary>
    /// True when any catalog permission has both a function row and a role row for this group,
    /// whatever that role's MODE or STATUS. This separates a group that was never configured from
    /// one whose permissions were all revoked.
    /// </summary>
    private static bool GroupHasPermissionRoles(FbConnection conn, string groupId) =>
        UserPermissionCatalog.All.Any(permission =>
            TryResolveFunctionId(conn, permission.Key, permission.Name) is { } functionId
            && TryResolveGroupRoleId(conn, groupId, functionId) is not null);

    /// <summary>
    /// Returns empty when the permission tables are unusable. An update keeps the user's existing
    /// group. Otherwise the group is named "WELMEDEX - " plus the trimmed username, so "cashier1"
    /// and "CASHIER1" would share one group because group names are matched ignoring case.
    /// </summary>
    private static string ResolveUserPermissionGroupId(FbConnection conn, UserSchemaColumns columns, AppUser user, string? existingUserExternalId)
    {
        if (!CanUseLegacyPermissions(conn, columns))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(existingUserExternalId))
        {
            var existingGroupId = GetUserGroupIdByExternalId(conn, columns, existingUserExternalId);
            if (!string.IsNullOrWhiteSpace(existingGroupId))
            {
                return existingGroupId;
            }
        }

        var groupName = $"WELMEDEX - {user.Username.Trim()}";
        return ResolveOrCreateGroup(conn, groupName);
    }

    /// <summary>
    /// A function counts as present when its NAME matches the permission name or its NOTE matches
    /// the key. Only missing functions are inserted, with NAME set to the permission name and NOTE
    /// set to the key.
    /// </summary>
    private static void EnsurePermissionFunction(FbConnection conn, UserPermissionDefinition permission)
    {
        if (TryResolveFunctionId(conn, permission.Key, permission.Name) is not null)
        {
            return;
        }

        var newId = CreateIdValue(conn, "SFUNCTION", "ID");
        var columnNames = new List<string> { "ID", "NAME" };
        var valueNames = new List<string> { "@id", "@name" };
        if (HasColumn(conn, "SFUNCTION", "NOTE"))
        {
            columnNames.Add("NOTE");
            valueNames.Add("@note");
        }

        if (HasColumn(conn, "SFUNCTION", "STATUS"))
        {
            columnNames.Add("STATUS");
            valueNames.Add("@status");
        }

        if (HasColumn(conn, "SFUNCTION", "TIMECREATED"))
        {
            columnNames.Add("TIMECREATED");
            valueNames.Add("CURRENT_TIMESTAMP");
        }

        if (HasColumn(conn, "SFUNCTION", "USERCREATEDID"))
        {
            columnNames.Add("USERCREATEDID");
            valueNames.Add("@userCreatedId");
        }

        if (HasColumn(conn, "SFUNCTION", "SORTORDER"))
        {
            columnNames.Add("SORTORDER");
            valueNames.Add("@sortOrder");
        }

        if (HasColumn(conn, "SFUNCTION", "GROUPNAME"))
        {
            columnNames.Add("GROUPNAME");
            valueNames.Add("@groupName");
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT INTO SFUNCTION ({string.Join(", ", columnNames)}) VALUES ({string.Join(", ", valueNames)})";
        AddColumnParameter(cmd, conn, "SFUNCTION", "ID", "@id", newId);
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = permission.Name;
        if (columnNames.Contains("NOTE"))
        {
            cmd.Parameters.Add("@note", FbDbType.VarChar).Value = permission.Key;
        }

        if (columnNames.Contains("STATUS"))
        {
            AddColumnParameter(cmd, conn, "SFUNCTION", "STATUS", "@status", 30);
        }

        if (columnNames.Contains("USERCREATEDID"))
        {
            AddColumnParameter(cmd, conn, "SFUNCTION", "USERCREATEDID", "@userCreatedId", ResolveSystemUserId(conn));
        }

        if (columnNames.Contains("SORTORDER"))
        {
            // For example, the third catalog entry gets 9002. A key not found gives -1, which
            // Math.Max raises so the value becomes 9000.
            var sortOrder = UserPermissionCatalog.All.ToList().FindIndex(item => string.Equals(item.Key, permission.Key, StringComparison.OrdinalIgnoreCase));
            AddColumnParameter(cmd, conn, "SFUNCTION", "SORTORDER", "@sortOrder", 9000 + Math.Max(0, sortOrder));
        }

        if (columnNames.Contains("GROUPNAME"))
        {
            cmd.Parameters.Add("@groupName", FbDbType.VarChar).Value = permission.GroupName;
        }

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the id text of the first group whose trimmed, case-insensitive name matches and
    /// whose STATUS is 30 or null. Otherwise it inserts a new group and returns the new id.
    /// </summary>
    private static string ResolveOrCreateGroup(FbConnection conn, string name)
    {
        using (var find = conn.CreateCommand())
        {
            find.CommandText = """
                SELECT FIRST 1 CAST(ID AS VARCHAR(100))
                FROM SGROUPUSER
                WHERE UPPER(TRIM(NAME)) = UPPER(TRIM(@name))
                  AND COALESCE(STATUS, 30) = 30
                """;
            find.Parameters.Add("@name", FbDbType.VarChar).Value = name.Trim();
            var existing = find.ExecuteScalar();
            if (existing is not null and not DBNull)
            {
                return Convert.ToString(existing, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            }
        }

        var id = CreateIdValue(conn, "SGROUPUSER", "ID");
        var columnNames = new List<string> { "ID", "NAME" };
        var valueNames = new List<string> { "@id", "@name" };
        if (HasColumn(conn, "SGROUPUSER", "STATUS"))
        {
            columnNames.Add("STATUS");
            valueNames.Add("@status");
        }

        if (HasColumn(conn, "SGROUPUSER", "TIMECREATED"))
        {
            columnNames.Add("TIMECREATED");
            valueNames.Add("CURRENT_TIMESTAMP");
        }

        if (HasColumn(conn, "SGROUPUSER", "USERCREATEDID"))
        {
            columnNames.Add("USERCREATEDID");
            valueNames.Add("@userCreatedId");
        }

        if (HasColumn(conn, "SGROUPUSER", "NOTE"))
        {
            columnNames.Add("NOTE");
            valueNames.Add("@note");
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT INTO SGROUPUSER ({string.Join(", ", columnNames)}) VALUES ({string.Join(", ", valueNames)})";
        AddColumnParameter(cmd, conn, "SGROUPUSER", "ID", "@id", id);
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = name.Trim();
        if (columnNames.Contains("STATUS"))
        {
            AddColumnParameter(cmd, conn, "SGROUPUSER", "STATUS", "@status", 30);
        }

        if (columnNames.Contains("USERCREATEDID"))
        {
            AddColumnParameter(cmd, conn, "SGROUPUSER", "USERCREATEDID", "@userCreatedId", ResolveSystemUserId(conn));
        }

        if (columnNames.Contains("NOTE"))
        {
            cmd.Parameters.Add("@note", FbDbType.VarChar).Value = "WELMEDEX permission group";
        }

        cmd.ExecuteNonQuery();
        // The id returned is either GUID text or the integer from MAX+1, converted to text, and
        // callers pass it on as a string.
        return Convert.ToString(id, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Writes one role row per catalog permission that has a function row. Keys are matched
    /// ignoring case, and nothing happens without a group id or the needed tables.
    /// </summary>
    private static void SaveGroupPermissions(FbConnection conn, string groupId, IEnumerable<string> permissionKeys)
    {
        if (string.IsNullOrWhiteSpace(groupId) || !HasTable(conn, "SGROUPROLE") || !HasTable(conn, "SFUNCTION"))
        {
            return;
        }

        var keySet = permissionKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Catalog permissions with no resolvable function row are dropped here and never get a
        // role.
        var resolved = UserPermissionCatalog.All
            .Select(permission => new
            {
                permission.Key,
                FunctionId = TryResolveFunctionId(conn, permission.Key, permission.Name)
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.FunctionId))
            .ToList();

        foreach (var item in resolved)
        {
            var allow = keySet.Contains(item.Key);
            var existingRoleId = TryResolveGroupRoleId(conn, groupId, item.FunctionId!);
            if (existingRoleId is null)
            {
                // Example with catalog A and B, keys {A} and no existing rows: A is inserted with
                // MODE 1 and B is skipped. With an empty key set, both are inserted with MODE 0.
                if (allow || keySet.Count == 0)
                {
                    InsertGroupRole(conn, groupId, item.FunctionId!, allow);
                }
            }
            else
            {
                // An existing role is always updated, so a key missing from the set revokes that
                // permission.
                UpdateGroupRole(conn, existingRoleId, allow);
            }
        }
    }

    /// <summary>
    /// The MODE value is 1 to grant and 0 to deny. Every id goes through AddColumnParameter, so
    /// each matches its column's type.
    /// </summary>
    private static void InsertGroupRole(FbConnection conn, string groupId, string functionId, bool allow)
    {
        var roleId = CreateIdValue(conn, "SGROUPROLE", "ID");
        var columnNames = new List<string> { "ID", "SGROUPUSERID", "SFUNCTIONID", "MODE" };
        var valueNames = new List<string> { "@id", "@groupId", "@functionId", "@mode" };
        if (HasColumn(conn, "SGROUPROLE", "STATUS"))
        {
            columnNames.Add("STATUS");
            valueNames.Add("@status");
        }
        if (HasColumn(conn, "SGROUPROLE", "TIMECREATED"))
        {
            columnNames.Add("TIMECREATED");
            valueNames.Add("CURRENT_TIMESTAMP");
        }
        if (HasColumn(conn, "SGROUPROLE", "USERCREATEDID"))
        {
            columnNames.Add("USERCREATEDID");
            valueNames.Add("@userCreatedId");
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"INSERT INTO SGROUPROLE ({string.Join(", ", columnNames)}) VALUES ({string.Join(", ", valueNames)})";
        AddColumnParameter(cmd, conn, "SGROUPROLE", "ID", "@id", roleId);
        AddColumnParameter(cmd, conn, "SGROUPROLE", "SGROUPUSERID", "@groupId", groupId);
        AddColumnParameter(cmd, conn, "SGROUPROLE", "SFUNCTIONID", "@functionId", functionId);
        AddColumnParameter(cmd, conn, "SGROUPROLE", "MODE", "@mode", allow ? 1 : 0);
        if (columnNames.Contains("STATUS"))
        {
            AddColumnParameter(cmd, conn, "SGROUPROLE", "STATUS", "@status", 30);
        }
        if (columnNames.Contains("USERCREATEDID"))
        {
            AddColumnParameter(cmd, conn, "SGROUPROLE", "USERCREATEDID", "@userCreatedId", ResolveSystemUserId(conn));
        }
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Besides setting MODE, this resets STATUS to 30 when the column exists, so a role row with
    /// another status becomes readable by LoadUserPermissions again.
    /// </summary>
    private static void UpdateGroupRole(FbConnection conn, string roleId, bool allow)
    {
        var setParts = new List<string> { "MODE = @mode" };
        if (HasColumn(conn, "SGROUPROLE", "STATUS"))
        {
            setParts.Add("STATUS = 30");
        }
        if (HasColumn(conn, "SGROUPROLE", "TIMEMODIFIED"))
        {
            setParts.Add("TIMEMODIFIED = CURRENT_TIMESTAMP");
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE SGROUPROLE SET " + string.Join(", ", setParts) + " WHERE CAST(ID AS VARCHAR(100)) = @id";
        AddColumnParameter(cmd, conn, "SGROUPROLE", "MODE", "@mode", allow ? 1 : 0);
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = roleId;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the id text of the first function with STATUS 30 or null whose NAME matches the
    /// name, or whose NOTE matches the key when NOTE exists. Returns null when none matches.
    /// </summary>
    private static string? TryResolveFunctionId(FbConnection conn, string key, string name)
    {
        using var cmd = conn.CreateCommand();
        var noteCondition = HasColumn(conn, "SFUNCTION", "NOTE")
            ? "OR UPPER(TRIM(NOTE)) = UPPER(TRIM(@key))"
            : string.Empty;
        cmd.CommandText = $"""
            SELECT FIRST 1 CAST(ID AS VARCHAR(100))
            FROM SFUNCTION
            WHERE (UPPER(TRIM(NAME)) = UPPER(TRIM(@name)) {noteCondition})
              AND COALESCE(STATUS, 30) = 30
            """;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = name;
        // The @key parameter is added only when the SQL text contains the NOTE condition.
        if (!string.IsNullOrWhiteSpace(noteCondition))
        {
            cmd.Parameters.Add("@key", FbDbType.VarChar).Value = key;
        }

        var result = cmd.ExecuteScalar();
        return result is null or DBNull ? null : Convert.ToString(result, CultureInfo.InvariantCulture)?.Trim();
    }

    /// <summary>
    /// Looks up a role without any STATUS or MODE filter, so rows with MODE 0 or another status
    /// still count as existing.
    /// </summary>
    private static string? TryResolveGroupRoleId(FbConnection conn, string groupId, string functionId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT FIRST 1 CAST(ID AS VARCHAR(100))
            FROM SGROUPROLE
            WHERE CAST(SGROUPUSERID AS VARCHAR(100)) = @groupId
              AND CAST(SFUNCTIONID AS VARCHAR(100)) = @functionId
            """;
        cmd.Parameters.Add("@groupId", FbDbType.VarChar).Value = groupId;
        cmd.Parameters.Add("@functionId", FbDbType.VarChar).Value = functionId;
        var result = cmd.ExecuteScalar();
        return result is null or DBNull ? null : Convert.ToString(result, CultureInfo.InvariantCulture)?.Trim();
    }

    /// <summary>
    /// Tries the first row with STATUS 30 whose username is ADMIN or whose role is non-zero.
    /// Failing that, it takes the first row with STATUS 30. It returns empty when neither exists or
    /// there is no key column.
    /// </summary>
    private static string ResolveSystemUserId(FbConnection conn)
    {
        var idColumn = FirstExistingColumn(conn, "SUSER", "MANHANVIEN", "MANGUOIDUNG", "ID", "AUTOID");
        if (idColumn is null)
        {
            return string.Empty;
        }

        var usernameColumn = FirstExistingColumn(conn, "SUSER", "TENDANGNHAP", "USERNAME");
        var roleColumn = FirstExistingColumn(conn, "SUSER", "QUYEN", "ROLE", "ISADMIN");
        var statusColumn = FirstExistingColumn(conn, "SUSER", "STATUS");
        var statusFilter = statusColumn is null ? string.Empty : $" AND {statusColumn} = 30";
        var predicates = new List<string>();
        if (usernameColumn is not null)
        {
            // The trim and upper case make " admin " and "Admin" match the literal.
            predicates.Add($"UPPER(TRIM({usernameColumn})) = 'ADMIN'");
        }
        if (roleColumn is not null)
        {
            predicates.Add($"COALESCE({roleColumn}, 0) <> 0");
        }

        if (predicates.Count > 0)
        {
            using var adminCmd = conn.CreateCommand();
            adminCmd.CommandText = $"""
                SELECT FIRST 1 CAST({idColumn} AS VARCHAR(100))
                FROM SUSER
                WHERE ({string.Join(" OR ", predicates)})
                {statusFilter}
                """;
            var adminResult = adminCmd.ExecuteScalar();
            if (adminResult is not null and not DBNull)
            {
                return Convert.ToString(adminResult, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            }
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT FIRST 1 CAST({idColumn} AS VARCHAR(100))
            FROM SUSER
            {(statusColumn is null ? string.Empty : $"WHERE {statusColumn} = 30")}
            """;
        var result = cmd.ExecuteScalar();
        return result is null or DBNull ? string.Empty : Convert.ToString(result, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// A non-blank ExternalId is returned trimmed. Otherwise every key is read and run through
    /// ConvertToInt, and the first whose result equals fallbackId wins.
    /// </summary>
    private static string ResolveUserExternalId(FbConnection conn, UserSchemaColumns columns, string? externalId, int fallbackId)
    {
        if (!string.IsNullOrWhiteSpace(externalId))
        {
            return externalId.Trim();
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {columns.IdColumn} FROM SUSER";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var candidate = reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            // For example, key "007" converts to 7, so a fallbackId of 7 returns "007". If nothing
            // matches, the result is "7".
            if (ConvertToInt(candidate) == fallbackId)
            {
                return candidate;
            }
        }

        return fallbackId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the trimmed username for the key, or empty when no row matches.
    /// </summary>
    private static string GetUsernameByExternalId(FbConnection conn, UserSchemaColumns columns, string userExternalId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT FIRST 1 {columns.UsernameColumn} FROM SUSER WHERE CAST({columns.IdColumn} AS VARCHAR(100)) = @id";
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = userExternalId;
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Returns the user's group id as trimmed text, or empty when there is no group column, no
    /// matching row or a null group.
    /// </summary>
    private static string GetUserGroupIdByExternalId(FbConnection conn, UserSchemaColumns columns, string userExternalId)
    {
        if (columns.GroupUserColumn is null)
        {
            return string.Empty;
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT FIRST 1 CAST({columns.GroupUserColumn} AS VARCHAR(100)) FROM SUSER WHERE CAST({columns.IdColumn} AS VARCHAR(100)) = @id";
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = userExternalId;
        var value = cmd.ExecuteScalar();
        return value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Counts all rows in the table, so a result of 0 means the table is completely empty.
    /// </summary>
    private static int CountRows(FbConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM {table}";
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Text key columns get a 36-character hyphenated GUID; any other column gets the next MAX+1
    /// integer.
    /// </summary>
    private static object CreateIdValue(FbConnection conn, string table, string column)
    {
        return IsTextColumn(conn, table, column)
            ? Guid.NewGuid().ToString("D")
            : GetNextIntId(conn, table, column);
    }

    /// <summary>
    /// Converts the value to suit the column's type: a trimmed string for text columns, otherwise
    /// an Integer parameter.
    /// </summary>
    private static void AddColumnParameter(FbCommand cmd, FbConnection conn, string table, string column, string parameterName, object value)
    {
        if (IsTextColumn(conn, table, column))
        {
            cmd.Parameters.Add(parameterName, FbDbType.VarChar).Value = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            return;
        }

        // For example, the string "42" is parsed to 42, a long is cast to int, and any other value
        // goes to Convert.ToInt32.
        var intValue = value switch
        {
            int i => i,
            long l => (int)l,
            short s => s,
            string text when int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => Convert.ToInt32(value, CultureInfo.InvariantCulture)
        };
        cmd.Parameters.Add(parameterName, FbDbType.Integer).Value = intValue;
    }

    /// <summary>
    /// Returns 32 upper-case hex characters. PasswordMatches compares ignoring case, so lower-case
    /// stored hex also matches.
    /// </summary>
    private static string Md5(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = MD5.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// A password is stored as PBKDF2-SHA256 with its own random salt, as
    /// "PBKDF2$iterations$salt$hash" (Base64), which fits the 100-character password column.
    /// </summary>
    private static string HashPassword(string input)
    {
        // Each call draws a new random salt and stores it in the result, so verification can
        // repeat the derivation.
        var salt = RandomNumberGenerator.GetBytes(PasswordSaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(input, salt, PasswordHashIterations, HashAlgorithmName.SHA256, PasswordHashBytes);
        // For example, "PBKDF2$600000$" followed by 24 salt characters, "$" and 44 hash characters
        // gives 83 characters in all.
        return $"{PasswordHashPrefix}{PasswordHashIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    private static bool PasswordMatches(string storedPassword, string plainPassword)
    {
        if (string.IsNullOrWhiteSpace(storedPassword))
        {
            return string.IsNullOrEmpty(plainPassword);
        }

        // "PBKDF2$600000$salt$hash" splits into four parts. Base64 never contains '$', so the salt
        // and hash cannot add extra parts.
        var parts = storedPassword.Trim().Split('$');
        // NumberStyles.None accepts only digits, so a sign or spaces in the count make the value
        // fall through to the MD5 comparison.
        if (storedPassword.StartsWith(PasswordHashPrefix, StringComparison.Ordinal) && parts.Length == 4
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations))
        {
            var expected = Convert.FromBase64String(parts[3]);
            // The derived length is taken from the stored hash, so hashes of any length can be
            // verified.
            var actual = Rfc2898DeriveBytes.Pbkdf2(plainPassword, Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
            // FixedTimeEquals checks every byte rather than stopping at the first difference.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        // Passwords stored before salted hashes hold the MD5 hex of the password.
        return string.Equals(storedPassword.Trim(), Md5(plainPassword), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a key to int: "15" gives 15, while a non-numeric string gives the absolute value of its
    /// hash code. Null, DBNull and types not listed, such as decimal, give 0.
    /// </summary>
    private static int ConvertToInt(object value)
    {
        return value switch
        {
            int intValue => intValue,
            long longValue => (int)longValue,
            short shortValue => shortValue,
            string text when int.TryParse(text, out var parsed) => parsed,
            string text => Math.Abs(text.GetHashCode()),
            _ => 0
        };
    }

    /// <summary>
    /// For each role the first candidate found in SUSER wins; for example, with both MANHANVIEN and
    /// ID present, MANHANVIEN is the key. The four required columns throw when missing, and the
    /// three optional ones become null.
    /// </summary>
    private static UserSchemaColumns ResolveColumns(FbConnection conn)
    {
        var idColumn = FirstExistingColumn(conn, "SUSER", "MANHANVIEN", "MANGUOIDUNG", "ID", "AUTOID")
                       ?? throw new InvalidOperationException("Khong tim thay cot khoa chinh trong SUSER.");
        var usernameColumn = FirstExistingColumn(conn, "SUSER", "TENDANGNHAP", "USERNAME")
                             ?? throw new InvalidOperationException("Khong tim thay cot ten dang nhap trong SUSER.");
        var displayColumn = FirstExistingColumn(conn, "SUSER", "HOTEN", "TENGUOIDUNG", "TENNHANVIEN", "NAME")
                            ?? throw new InvalidOperationException("Khong tim thay cot ho ten trong SUSER.");
        var passwordColumn = FirstExistingColumn(conn, "SUSER", "MATKHAU", "PASSWORD")
                             ?? throw new InvalidOperationException("Khong tim thay cot mat khau trong SUSER.");
        var roleColumn = FirstExistingColumn(conn, "SUSER", "QUYEN", "ROLE", "ISADMIN");
        var groupColumn = FirstExistingColumn(conn, "SUSER", "SGROUPUSERID");
        var statusColumn = FirstExistingColumn(conn, "SUSER", "STATUS");
        return new UserSchemaColumns(idColumn, usernameColumn, displayColumn, passwordColumn, roleColumn, groupColumn, statusColumn);
    }

    /// <summary>
    /// Candidates are checked in the order given and the first one present is returned, so the
    /// order of arguments sets the priority.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection conn, string table, params string[] columnCandidates)
    {
        foreach (var column in columnCandidates)
        {
            if (HasColumn(conn, table, column))
            {
                return column;
            }
        }

        return null;
    }

    /// <summary>
    /// These three wrappers send every schema check in this class through FirebirdMetadataCache,
    /// which the optional-column branches call many times in each operation.
    /// </summary>
    private static bool HasTable(FbConnection conn, string table)
    {
        return FirebirdMetadataCache.HasTable(conn, table);
    }

    private static bool HasColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.HasColumn(conn, table, column);
    }

    private static bool IsTextColumn(FbConnection conn, string table, string column)
    {
        return FirebirdMetadataCache.IsTextColumn(conn, table, column);
    }

    /// <summary>
    /// Computes MAX+1 on the given column. An empty table gives COALESCE(NULL, 0) + 1 = 1, and a
    /// highest value of 41 gives 42.
    /// </summary>
    private static int GetNextIntId(FbConnection conn, string table, string idColumn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT COALESCE(MAX({idColumn}), 0) + 1 FROM {table}";
        var value = cmd.ExecuteScalar();
        return value is null ? 1 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the first existing generator from the candidates and advances it by 1 through GEN_ID.
    /// With no usable generator, it takes MAX+1 of the column in SUSER.
    /// </summary>
    private static int GetNextIntId(FbConnection conn, string idColumn, params string[] generatorCandidates)
    {
        foreach (var generatorName in generatorCandidates)
        {
            if (GeneratorExists(conn, generatorName))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT GEN_ID({generatorName}, 1) FROM RDB$DATABASE";
                var value = cmd.ExecuteScalar();
                if (value is not null)
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }
        }

        using var fallback = conn.CreateCommand();
        fallback.CommandText = $"SELECT COALESCE(MAX({idColumn}), 0) + 1 FROM SUSER";
        var fallbackValue = fallback.ExecuteScalar();
        return fallbackValue is null ? 1 : Convert.ToInt32(fallbackValue, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The name is upper-cased because Firebird stores unquoted identifiers in upper case. The
    /// stored name is trimmed because the system column pads it with spaces.
    /// </summary>
    private static bool GeneratorExists(FbConnection conn, string generatorName)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$GENERATORS
            WHERE TRIM(RDB$GENERATOR_NAME) = @name
            """;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = generatorName.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Holds the SUSER column names chosen by ResolveColumns. A null optional member means that
    /// column is missing, and the SQL builders then leave out or replace that part.
    /// </summary>
    private readonly record struct UserSchemaColumns(
        string IdColumn,
        string UsernameColumn,
        string DisplayNameColumn,
        string PasswordColumn,
        string? RoleColumn,
        string? GroupUserColumn,
        string? StatusColumn);
}
