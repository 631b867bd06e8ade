using System.Data.Common;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Data;

/// <summary>
/// Applies additive Firebird changes needed by the current Pos build.
/// This is intentionally non-destructive so an older TCAFEPOS database can be upgraded in place.
/// </summary>
public static class DatabaseRuntimeMigrator
{
    public static void Ensure(string databasePath, bool includeHr = false)
    {
        using var connection = OpenServer(databasePath);
        Ensure(connection, includeHr);
    }

    public static void Ensure(FbConnection connection, bool includeHr = false, bool allowCreateIndexes = true)
    {
        bool shouldSeedDecimalUnits = false;

        // All table, column and index creation shares one transaction, so a failure rolls back the
        // whole schema step rather than leaving a partial upgrade.
        using var transaction = connection.BeginTransaction();
        try
        {
            EnsureTable(connection, transaction, "TCAFEPOS_CONFIG", """
                CREATE TABLE TCAFEPOS_CONFIG (
                    CONFIG_KEY   VARCHAR(50) NOT NULL,
                    CONFIG_VALUE VARCHAR(200),
                    PRIMARY KEY (CONFIG_KEY)
                )
                """);

            EnsureTable(connection, transaction, "WELMEDEX_CATEGORY_CONFIG", """
                CREATE TABLE WELMEDEX_CATEGORY_CONFIG (
                    CATEGORYID         VARCHAR(144) NOT NULL PRIMARY KEY,
                    INVENTORY_ENABLED  SMALLINT DEFAULT 0 NOT NULL,
                    ORDER_VISIBLE      SMALLINT DEFAULT 1 NOT NULL,
                    DEFAULT_STOCK_MODE INTEGER DEFAULT 0 NOT NULL,
                    STATUS             INTEGER DEFAULT 30 NOT NULL,
                    TIMECREATED        TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                    TIMEMODIFIED       TIMESTAMP
                )
                """);

            EnsureTable(connection, transaction, "WELMEDEX_INVENTORY_PRODUCT", """
                CREATE TABLE WELMEDEX_INVENTORY_PRODUCT (
                    DMATHANGID   VARCHAR(144) NOT NULL PRIMARY KEY,
                    MODE         INTEGER DEFAULT 0 NOT NULL,
                    MIN_STOCK    NUMERIC(18,2) DEFAULT 0 NOT NULL,
                    STATUS       INTEGER DEFAULT 30 NOT NULL,
                    TIMECREATED  TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                    TIMEMODIFIED TIMESTAMP
                )
                """);

            EnsureTable(connection, transaction, "WELMEDEX_CLOUD_SYNC_VERSION", """
                CREATE TABLE WELMEDEX_CLOUD_SYNC_VERSION (
                    ORDERID      VARCHAR(144) NOT NULL PRIMARY KEY,
                    VERSION      BIGINT DEFAULT 1 NOT NULL,
                    STATUS       VARCHAR(20) DEFAULT 'paid' NOT NULL,
                    UPDATEDAT    TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL,
                    DIRTY        INTEGER DEFAULT 1 NOT NULL,
                    LASTSYNCAT   TIMESTAMP,
                    LASTERROR    VARCHAR(1000)
                )
                """);

            EnsureTable(connection, transaction, "WELMEDEX_CLOUD_SYNC_QUEUE", """
                CREATE TABLE WELMEDEX_CLOUD_SYNC_QUEUE (
                    ID             VARCHAR(144) NOT NULL PRIMARY KEY,
                    ORDERID        VARCHAR(144) NOT NULL,
                    VERSION        BIGINT DEFAULT 1 NOT NULL,
                    STATUS         VARCHAR(20) DEFAULT 'paid' NOT NULL,
                    PAYLOAD        BLOB SUB_TYPE TEXT,
                    ATTEMPTCOUNT   INTEGER DEFAULT 0 NOT NULL,
                    NEXTRETRYAT    TIMESTAMP,
                    CREATEDAT      TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL,
                    UPDATEDAT      TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL,
                    LASTERROR      VARCHAR(1000)
                )
                """);

            EnsureTable(connection, transaction, "WELMEDEX_CLOUD_SYNC_STATE", """
                CREATE TABLE WELMEDEX_CLOUD_SYNC_STATE (
                    ID          VARCHAR(40) NOT NULL PRIMARY KEY,
                    ENABLED     INTEGER DEFAULT 0 NOT NULL,
                    LASTSYNCAT  TIMESTAMP,
                    LASTERROR   VARCHAR(1000),
                    UPDATEDAT   TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL
                )
                """);

            EnsureTable(connection, transaction, "WELMEDEX_CLOUD_SYNC_LOG", """
                CREATE TABLE WELMEDEX_CLOUD_SYNC_LOG (
                    ID          VARCHAR(144) NOT NULL PRIMARY KEY,
                    EVENTTYPE   VARCHAR(40) NOT NULL,
                    MESSAGE     VARCHAR(1000),
                    CREATEDAT   TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL
                )
                """);

            // The column's prior absence is captured before EnsureColumn adds it, so the unit
            // seeding runs only once, on the first upgrade that introduces ALLOW_DECIMAL_QTY;
            // later runs never overwrite a unit an operator has set back to 0.
            bool unitTableExisted = TableExists(connection, transaction, "DDONVITINH");
            bool unitColumnExisted = unitTableExisted && ColumnExists(connection, transaction, "DDONVITINH", "ALLOW_DECIMAL_QTY");
            EnsureColumn(connection, transaction, "DDONVITINH", "ALLOW_DECIMAL_QTY", "INTEGER DEFAULT 0");
            // A missing DDONVITINH table means no column is added and nothing is seeded, because
            // EnsureColumn skips absent tables.
            shouldSeedDecimalUnits = unitTableExisted && !unitColumnExisted;

            if (includeHr)
            {
                EnsureHrSchema(connection, transaction);
            }

            if (allowCreateIndexes)
            {
            EnsureIndex(connection, transaction, "IX_BKP_OD_TABLE_OPEN", "TDONHANG", "DBANID", "DATHANHTOAN", "STATUS");
            EnsureIndex(connection, transaction, "IX_BKP_ODL_ORDER", "TDONHANGCHITIET", "TDONHANGID");
            EnsureIndex(connection, transaction, "IX_BKP_ODL_ORDER_PRODUCT", "TDONHANGCHITIET", "TDONHANGID", "DMATHANGID");
            }

            if (includeHr && allowCreateIndexes)
            {
                EnsureHrIndexes(connection, transaction);
            }

            transaction.Commit();
        }
        catch
        {
            // A rollback failure is swallowed so the original exception is the one rethrown to the
            // caller.
            try { transaction.Rollback(); } catch { }
            throw;
        }

        // Seeding runs after the schema commit because Firebird does not let DML use a column
        // added by DDL in the same uncommitted transaction; the new column must be committed
        // first.
        if (shouldSeedDecimalUnits)
        {
            SeedDecimalQuantityUnits(connection);
        }

        // This runs on every call and inserts rows only when TCAFEPOS_CONFIG is completely empty,
        // so existing trial values are never reset.
        SeedTrialConfigIfEmpty(connection);

        // Employee seeding also runs in its own transaction after the schema commit, so the HR
        // tables it reads and inserts into are already visible.
        if (includeHr)
        {
            SeedHrEmployees(connection);
        }
    }

    private static void EnsureHrSchema(FbConnection connection, FbTransaction transaction)
    {
        EnsureTable(connection, transaction, "WELMEDEX_HR_DEVICE_CONFIG", """
            CREATE TABLE WELMEDEX_HR_DEVICE_CONFIG (
                CONFIG_ID     VARCHAR(36) NOT NULL PRIMARY KEY,
                SDK_DIRECTORY VARCHAR(500),
                IP_ADDRESS    VARCHAR(64),
                PORT          INTEGER DEFAULT 5005 NOT NULL,
                MACHINE_ID    INTEGER DEFAULT 1 NOT NULL,
                COMM_KEY      INTEGER DEFAULT 0 NOT NULL,
                TIMECREATED   TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                TIMEMODIFIED  TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_HR_EMPLOYEE", """
            CREATE TABLE WELMEDEX_HR_EMPLOYEE (
                HR_EMPLOYEE_ID VARCHAR(144) NOT NULL PRIMARY KEY,
                EMPLOYEE_CODE  VARCHAR(80),
                DISPLAY_NAME   VARCHAR(160) NOT NULL,
                PHONE          VARCHAR(40),
                NOTE           VARCHAR(300),
                LEGACY_USERID  VARCHAR(144),
                STATUS         SMALLINT DEFAULT 1 NOT NULL,
                TIMECREATED    TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                TIMEMODIFIED   TIMESTAMP
            )
            """);
        // These ALTERs bring older WELMEDEX_HR_EMPLOYEE tables created without these columns up to
        // the current shape; on a freshly created table each is a no-op because the column already
        // exists.
        EnsureColumn(connection, transaction, "WELMEDEX_HR_EMPLOYEE", "EMPLOYEE_CODE", "VARCHAR(80)");
        EnsureColumn(connection, transaction, "WELMEDEX_HR_EMPLOYEE", "PHONE", "VARCHAR(40)");
        EnsureColumn(connection, transaction, "WELMEDEX_HR_EMPLOYEE", "NOTE", "VARCHAR(300)");
        EnsureColumn(connection, transaction, "WELMEDEX_HR_EMPLOYEE", "LEGACY_USERID", "VARCHAR(144)");
        // Added as nullable with a default, so existing rows may hold NULL here rather than 1.
        EnsureColumn(connection, transaction, "WELMEDEX_HR_EMPLOYEE", "STATUS", "SMALLINT DEFAULT 1");

        EnsureTable(connection, transaction, "WELMEDEX_HR_DEVICE_USER", """
            CREATE TABLE WELMEDEX_HR_DEVICE_USER (
                DEVICE_USER_ID        VARCHAR(64) NOT NULL PRIMARY KEY,
                DEVICE_USER_NAME      VARCHAR(160),
                MACHINE_ID            INTEGER DEFAULT 1 NOT NULL,
                ENROLL_MACHINE_NUMBER INTEGER DEFAULT 0 NOT NULL,
                BACKUP_NUMBER         INTEGER DEFAULT 0 NOT NULL,
                PRIVILEGE             INTEGER DEFAULT 0 NOT NULL,
                ENABLED               SMALLINT DEFAULT 1 NOT NULL,
                FINGERPRINT_COUNT     INTEGER DEFAULT 0 NOT NULL,
                FINGERPRINT_INDEXES   VARCHAR(200),
                LAST_SYNC_AT          TIMESTAMP,
                TIMECREATED           TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                TIMEMODIFIED          TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_HR_FINGERPRINT_TEMPLATE", """
            CREATE TABLE WELMEDEX_HR_FINGERPRINT_TEMPLATE (
                TEMPLATE_ID    VARCHAR(80) NOT NULL PRIMARY KEY,
                DEVICE_USER_ID VARCHAR(64) NOT NULL,
                FINGER_INDEX   INTEGER NOT NULL,
                TEMPLATE       BLOB SUB_TYPE TEXT,
                LAST_SYNC_AT   TIMESTAMP,
                TIMECREATED    TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                TIMEMODIFIED   TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_HR_WORK_SHIFT", """
            CREATE TABLE WELMEDEX_HR_WORK_SHIFT (
                SHIFT_ID    VARCHAR(36) NOT NULL PRIMARY KEY,
                SHIFT_NAME  VARCHAR(100) NOT NULL,
                START_TIME  TIME NOT NULL,
                END_TIME    TIME NOT NULL,
                BREAK_MINS  SMALLINT DEFAULT 0 NOT NULL,
                STATUS      SMALLINT DEFAULT 1 NOT NULL,
                TIMECREATED TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_HR_SCHEDULE", """
            CREATE TABLE WELMEDEX_HR_SCHEDULE (
                SCHEDULE_ID VARCHAR(36) NOT NULL PRIMARY KEY,
                USERID      VARCHAR(144) NOT NULL,
                SHIFT_ID    VARCHAR(36) NOT NULL,
                WORK_DATE   DATE NOT NULL,
                NOTE        VARCHAR(200),
                TIMECREATED TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_HR_EMPLOYEE_CONFIG", """
            CREATE TABLE WELMEDEX_HR_EMPLOYEE_CONFIG (
                USERID              VARCHAR(144) NOT NULL PRIMARY KEY,
                DEVICE_USER_ID      VARCHAR(64),
                SHIFT_ID            VARCHAR(36),
                SALARY_TYPE         SMALLINT DEFAULT 0 NOT NULL,
                BASE_SALARY         NUMERIC(18,0) DEFAULT 0 NOT NULL,
                SALARY_FACTOR       NUMERIC(18,4) DEFAULT 1 NOT NULL,
                OT_RATE             NUMERIC(4,2) DEFAULT 1.5 NOT NULL,
                STD_DAYS_PER_MONTH  SMALLINT DEFAULT 26 NOT NULL,
                LATE_TOLERANCE_MINS SMALLINT DEFAULT 10 NOT NULL,
                TIMECREATED         TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                TIMEMODIFIED        TIMESTAMP
            )
            """);
        // Same upgrade path as the employee columns: older config tables lacked SHIFT_ID and
        // SALARY_FACTOR.
        EnsureColumn(connection, transaction, "WELMEDEX_HR_EMPLOYEE_CONFIG", "SHIFT_ID", "VARCHAR(36)");
        EnsureColumn(connection, transaction, "WELMEDEX_HR_EMPLOYEE_CONFIG", "SALARY_FACTOR", "NUMERIC(18,4) DEFAULT 1");

        EnsureTable(connection, transaction, "WELMEDEX_HR_ATTENDANCE_LOG", """
            CREATE TABLE WELMEDEX_HR_ATTENDANCE_LOG (
                LOG_ID         VARCHAR(36) NOT NULL PRIMARY KEY,
                DEVICE_USER_ID VARCHAR(64) NOT NULL,
                USERID         VARCHAR(144),
                PUNCH_TIME     TIMESTAMP NOT NULL,
                PUNCH_DIR      SMALLINT DEFAULT 2 NOT NULL,
                VERIFY_MODE    INTEGER DEFAULT 0 NOT NULL,
                IN_OUT_MODE    INTEGER DEFAULT 0 NOT NULL,
                EVENT_CODE     INTEGER DEFAULT 0 NOT NULL,
                SOURCE         VARCHAR(20) DEFAULT 'device' NOT NULL,
                TIMECREATED    TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_HR_ATTENDANCE_DAY", """
            CREATE TABLE WELMEDEX_HR_ATTENDANCE_DAY (
                DAY_ID       VARCHAR(36) NOT NULL PRIMARY KEY,
                USERID       VARCHAR(144) NOT NULL,
                WORK_DATE    DATE NOT NULL,
                FIRST_IN     TIMESTAMP,
                LAST_OUT     TIMESTAMP,
                WORK_MINS    INTEGER DEFAULT 0 NOT NULL,
                LATE_MINS    INTEGER DEFAULT 0 NOT NULL,
                EARLY_MINS   INTEGER DEFAULT 0 NOT NULL,
                OT_MINS      INTEGER DEFAULT 0 NOT NULL,
                SHIFT_ID     VARCHAR(36),
                IS_ADJUSTED  SMALLINT DEFAULT 0 NOT NULL,
                NOTE         VARCHAR(300),
                TIMECREATED  TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                TIMEMODIFIED TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_HR_SALARY_RECORD", """
            CREATE TABLE WELMEDEX_HR_SALARY_RECORD (
                RECORD_ID    VARCHAR(36) NOT NULL PRIMARY KEY,
                USERID       VARCHAR(144) NOT NULL,
                PERIOD_YEAR  SMALLINT NOT NULL,
                PERIOD_MONTH SMALLINT NOT NULL,
                WORK_DAYS    NUMERIC(5,1) DEFAULT 0 NOT NULL,
                WORK_MINS    INTEGER DEFAULT 0 NOT NULL,
                LATE_MINS    INTEGER DEFAULT 0 NOT NULL,
                OT_MINS      INTEGER DEFAULT 0 NOT NULL,
                GROSS_SALARY NUMERIC(18,0) DEFAULT 0 NOT NULL,
                DEDUCTIONS   NUMERIC(18,0) DEFAULT 0 NOT NULL,
                NET_SALARY   NUMERIC(18,0) DEFAULT 0 NOT NULL,
                NOTE         VARCHAR(500),
                STATUS       SMALLINT DEFAULT 0 NOT NULL,
                TIMECREATED  TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                TIMEMODIFIED TIMESTAMP
            )
            """);
    }

    private static void EnsureHrIndexes(FbConnection connection, FbTransaction transaction)
    {
        EnsureIndex(connection, transaction, "IX_HR_EMPLOYEE_NAME", "WELMEDEX_HR_EMPLOYEE", "DISPLAY_NAME");
        EnsureIndex(connection, transaction, "IX_HR_EMPLOYEE_CODE", "WELMEDEX_HR_EMPLOYEE", "EMPLOYEE_CODE");
        EnsureIndex(connection, transaction, "IX_HR_EMPLOYEE_LEGACY", "WELMEDEX_HR_EMPLOYEE", "LEGACY_USERID");
        EnsureIndex(connection, transaction, "IX_HR_DEV_USER_NAME", "WELMEDEX_HR_DEVICE_USER", "DEVICE_USER_NAME");
        EnsureUniqueIndex(connection, transaction, "UX_HR_FP_DEVICE_FINGER", "WELMEDEX_HR_FINGERPRINT_TEMPLATE", "DEVICE_USER_ID", "FINGER_INDEX");
        // A unique pair of device user and punch time makes re-importing the same device punches
        // fail on duplicates instead of double-counting attendance. If existing data already holds
        // duplicates, index creation throws and the whole schema transaction rolls back.
        EnsureUniqueIndex(connection, transaction, "UX_HR_ATT_LOG_DEDUP", "WELMEDEX_HR_ATTENDANCE_LOG", "DEVICE_USER_ID", "PUNCH_TIME");
        EnsureUniqueIndex(connection, transaction, "UX_HR_SCHED_USER_DATE", "WELMEDEX_HR_SCHEDULE", "USERID", "WORK_DATE");
        EnsureUniqueIndex(connection, transaction, "UX_HR_DAY_USER_DATE", "WELMEDEX_HR_ATTENDANCE_DAY", "USERID", "WORK_DATE");
        EnsureUniqueIndex(connection, transaction, "UX_HR_SAL_USER_PERIOD", "WELMEDEX_HR_SALARY_RECORD", "USERID", "PERIOD_YEAR", "PERIOD_MONTH");
    }

    private static void SeedHrEmployees(FbConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        try
        {
            SeedHrEmployees(connection, transaction);
            transaction.Commit();
        }
        catch
        {
            try { transaction.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Creates a WELMEDEX_HR_EMPLOYEE row for every user id referenced by any HR table that has none
    /// yet, reusing the id as both primary key and LEGACY_USERID. Names come from SUSER when
    /// available, otherwise the id itself stands in for code and display name.
    /// </summary>
    private static void SeedHrEmployees(FbConnection connection, FbTransaction transaction)
    {
        if (!TableExists(connection, transaction, "WELMEDEX_HR_EMPLOYEE"))
        {
            return;
        }

        // Case-insensitive, so "abc" and "ABC" from different tables become one candidate.
        // HrEmployeeExists compares exactly, though, so case variants of an existing id can still
        // be inserted.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_EMPLOYEE_CONFIG", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_SCHEDULE", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_ATTENDANCE_LOG", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_ATTENDANCE_DAY", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_SALARY_RECORD", "USERID");

        if (candidates.Count == 0)
        {
            return;
        }

        var users = ReadLegacyUserNames(connection, transaction);
        foreach (string employeeId in candidates)
        {
            // Already-present employees are skipped, which makes repeated startups idempotent.
            if (HrEmployeeExists(connection, transaction, employeeId))
            {
                continue;
            }

            // For example, SUSER row {id "7", username "", display "An"} yields display "An" and
            // code "7", because the empty username falls back to the id.
            string displayName = users.TryGetValue(employeeId, out var user) && !string.IsNullOrWhiteSpace(user.DisplayName)
                ? user.DisplayName
                : employeeId;
            string code = users.TryGetValue(employeeId, out user) && !string.IsNullOrWhiteSpace(user.Username)
                ? user.Username
                : employeeId;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO WELMEDEX_HR_EMPLOYEE
                    (HR_EMPLOYEE_ID, EMPLOYEE_CODE, DISPLAY_NAME, LEGACY_USERID, STATUS, TIMECREATED)
                VALUES
                    (@employeeId, @code, @displayName, @legacyUserId, 1, CURRENT_TIMESTAMP)
                """;
            command.Parameters.Add("@employeeId", FbDbType.VarChar).Value = employeeId;
            command.Parameters.Add("@code", FbDbType.VarChar).Value = code;
            command.Parameters.Add("@displayName", FbDbType.VarChar).Value = displayName;
            command.Parameters.Add("@legacyUserId", FbDbType.VarChar).Value = employeeId;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds trimmed, non-blank values of one column to the target set. A missing table or column
    /// contributes nothing rather than failing, since the HR tables may come from older schemas.
    /// </summary>
    private static void AddDistinctIds(FbConnection connection, FbTransaction transaction, HashSet<string> target, string tableName, string columnName)
    {
        if (!TableExists(connection, transaction, tableName) || !ColumnExists(connection, transaction, tableName, columnName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table and column names are interpolated, so they must only ever be the fixed identifiers
        // passed by this class.
        command.CommandText = $"""
            SELECT DISTINCT {columnName}
            FROM {tableName}
            WHERE {columnName} IS NOT NULL
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string? value = Convert.ToString(reader.GetValue(0))?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                target.Add(value);
            }
        }
    }

    private static bool HrEmployeeExists(FbConnection connection, FbTransaction transaction, string employeeId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT FIRST 1 1
            FROM WELMEDEX_HR_EMPLOYEE
            WHERE HR_EMPLOYEE_ID = @employeeId
            """;
        command.Parameters.Add("@employeeId", FbDbType.VarChar).Value = employeeId;
        return command.ExecuteScalar() != null;
    }

    private sealed record LegacyUserName(string Username, string DisplayName);

    /// <summary>
    /// Maps SUSER ids to login and display names, case-insensitively. The column names vary between
    /// database layouts, so the first match from each candidate list is used. If any of the three
    /// columns is absent, the map is empty and callers fall back to raw ids.
    /// </summary>
    private static Dictionary<string, LegacyUserName> ReadLegacyUserNames(FbConnection connection, FbTransaction transaction)
    {
        var users = new Dictionary<string, LegacyUserName>(StringComparer.OrdinalIgnoreCase);
        if (!TableExists(connection, transaction, "SUSER"))
        {
            return users;
        }

        string? idColumn = FirstExistingColumn(connection, transaction, "SUSER", "MANHANVIEN", "MANGUOIDUNG", "ID", "AUTOID");
        string? usernameColumn = FirstExistingColumn(connection, transaction, "SUSER", "TENDANGNHAP", "USERNAME");
        string? displayColumn = FirstExistingColumn(connection, transaction, "SUSER", "HOTEN", "TENGUOIDUNG", "TENNHANVIEN", "NAME");
        if (idColumn is null || usernameColumn is null || displayColumn is null)
        {
            return users;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT CAST({idColumn} AS VARCHAR(144)), COALESCE({usernameColumn}, ''), COALESCE({displayColumn}, '')
            FROM SUSER
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string id = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            // On duplicate ids after trimming, the last row read wins.
            users[id] = new LegacyUserName(
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim());
        }

        return users;
    }

    private static string? FirstExistingColumn(FbConnection connection, FbTransaction transaction, string tableName, params string[] columnNames)
    {
        return columnNames.FirstOrDefault(columnName => ColumnExists(connection, transaction, tableName, columnName));
    }

    private static void SeedDecimalQuantityUnits(FbConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        SeedDecimalQuantityUnits(connection, transaction);
        transaction.Commit();
    }

    private static void EnsureTable(FbConnection connection, FbTransaction transaction, string tableName, string createSql)
    {
        if (TableExists(connection, transaction, tableName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = createSql;
        command.ExecuteNonQuery();
    }

    private static void EnsureIndex(FbConnection connection, FbTransaction transaction, string indexName, string tableName, params string[] columns)
    {
        EnsureIndex(connection, transaction, indexName, tableName, false, columns);
    }

    private static void EnsureUniqueIndex(FbConnection connection, FbTransaction transaction, string indexName, string tableName, params string[] columns)
    {
        EnsureIndex(connection, transaction, indexName, tableName, true, columns);
    }

    /// <summary>
    /// Skips silently when the index name already exists, the table is missing or any column is
    /// missing. An index with the same name but different columns is left as it is.
    /// </summary>
    private static void EnsureIndex(FbConnection connection, FbTransaction transaction, string indexName, string tableName, bool unique, params string[] columns)
    {
        if (IndexExists(connection, transaction, indexName) || !TableExists(connection, transaction, tableName))
        {
            return;
        }

        if (columns.Any(column => !ColumnExists(connection, transaction, tableName, column)))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"CREATE {(unique ? "UNIQUE " : string.Empty)}INDEX {indexName} ON {tableName} ({string.Join(", ", columns)})";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the column only when the table exists and the column is absent. Definitions added this
    /// way should stay nullable, since Firebird rejects a NOT NULL column added to a table with
    /// rows unless it has a default.
    /// </summary>
    private static void EnsureColumn(FbConnection connection, FbTransaction transaction, string tableName, string columnName, string columnDefinition)
    {
        if (!TableExists(connection, transaction, tableName) || ColumnExists(connection, transaction, tableName, columnName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"ALTER TABLE {tableName} ADD {columnName} {columnDefinition}";
        command.ExecuteNonQuery();
    }

    private static void SeedDecimalQuantityUnits(FbConnection connection, FbTransaction transaction)
    {
        if (!TableExists(connection, transaction, "DDONVITINH") ||
            !ColumnExists(connection, transaction, "DDONVITINH", "ALLOW_DECIMAL_QTY"))
        {
            return;
        }

        // Unit name column naming differs between databases; the first existing candidate is used,
        // and without one nothing is marked.
        string? nameColumn = new[] { "TENDONVITINH", "TENDONVI", "TEN", "NAME" }
            .FirstOrDefault(column => ColumnExists(connection, transaction, "DDONVITINH", column));
        if (nameColumn is null)
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            UPDATE DDONVITINH
            SET ALLOW_DECIMAL_QTY = 1
            WHERE COALESCE(ALLOW_DECIMAL_QTY, 0) = 0
              AND LOWER(TRIM({nameColumn})) IN ('kg', 'g', 'gram', 'gr', 'l', 'lit', 'liter', 'litre', 'ml')
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes INSTALL_DATE and LAST_RUN as today's local date in yyyy-MM-dd form, plus DAYS_USED of
    /// 0, only when the config table has no rows at all.
    /// </summary>
    private static void SeedTrialConfigIfEmpty(FbConnection connection)
    {
        using var transaction = connection.BeginTransaction();

        using (var countCommand = connection.CreateCommand())
        {
            countCommand.Transaction = transaction;
            countCommand.CommandText = "SELECT COUNT(*) FROM TCAFEPOS_CONFIG";
            int count = Convert.ToInt32(countCommand.ExecuteScalar());
            if (count > 0)
            {
                // The read-only transaction still has to be ended before the using block disposes
                // it.
                transaction.Commit();
                return;
            }
        }

        string today = DateTime.Today.ToString("yyyy-MM-dd");
        var seed = new[]
        {
            ("INSTALL_DATE", today),
            ("LAST_RUN", today),
            ("DAYS_USED", "0"),
        };

        foreach (var (key, value) in seed)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO TCAFEPOS_CONFIG (CONFIG_KEY, CONFIG_VALUE) VALUES (@key, @value)";
            command.Parameters.Add("@key", FbDbType.VarChar).Value = key;
            command.Parameters.Add("@value", FbDbType.VarChar).Value = value;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    private static bool TableExists(FbConnection connection, FbTransaction transaction, string tableName)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATIONS
            WHERE RDB$RELATION_NAME = @name
              AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            """;
        // Firebird stores unquoted identifiers uppercased and CHAR-padded in the system tables, so
        // names are uppercased and sent as CHAR to compare equal to the padded catalog values.
        command.Parameters.Add("@name", FbDbType.Char).Value = tableName.ToUpperInvariant();
        return command.ExecuteScalar() != null;
    }

    private static bool ColumnExists(FbConnection connection, FbTransaction transaction, string tableName, string columnName)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME = @table
              AND RDB$FIELD_NAME = @column
            """;
        command.Parameters.Add("@table", FbDbType.Char).Value = tableName.ToUpperInvariant();
        command.Parameters.Add("@column", FbDbType.Char).Value = columnName.ToUpperInvariant();
        return command.ExecuteScalar() != null;
    }

    private static bool IndexExists(FbConnection connection, FbTransaction transaction, string indexName)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$INDICES
            WHERE RDB$INDEX_NAME = @name
            """;
        command.Parameters.Add("@name", FbDbType.Char).Value = indexName.ToUpperInvariant();
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private static FbConnection OpenServer(string path)
    {
        var connection = new FbConnection(BuildServerConnectionString(path));
        connection.Open();
        return connection;
    }

    private static string BuildServerConnectionString(string path)
    {
        var sb = new FbConnectionStringBuilder
        {
            DataSource = GetSetting("WELMEDEX_FIREBIRD_HOST", "localhost"),
            Port = GetPort(),
            Database = path,
            UserID = GetSetting("WELMEDEX_FIREBIRD_USER", "SYSDBA"),
            Password = GetSetting("WELMEDEX_FIREBIRD_PASSWORD", "masterkey"),
            ServerType = FbServerType.Default,
            Charset = "UTF8",
        };
        return sb.ToString();
    }

    /// <summary>
    /// An unset or whitespace-only environment variable falls back to the default; other values are
    /// trimmed.
    /// </summary>
    private static string GetSetting(string key, string fallback)
    {
        string? value = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static int GetPort()
    {
        // A non-numeric, zero or negative WELMEDEX_FIREBIRD_PORT falls back to 3050.
        return int.TryParse(Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PORT"), out int port) && port > 0
            ? port
            : 3050;
    }
}
