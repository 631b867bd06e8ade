/*
 * Creates a new Firebird database file at a destination path and seeds it with a default Admin
 * user and trial-config rows. CreateNew first tries to copy a template database found next to the
 * application. If the copy works, it empties the business tables of the copy and then seeds it. If
 * there is no template or the copy fails, it creates an empty database and gives it a schema,
 * either by cloning the template's schema or by running built-in DDL, and then seeds it. Every
 * step opens its own server connection through BuildServerConnectionString. On any failure after
 * the file exists, the partly built file is deleted and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Data
{
    public static class DatabaseCreator
    {
        /// <summary>
        /// The caller owns destPath; a failure after the file has been made leaves no file behind,
        /// and the original exception reaches the caller unchanged.
        /// </summary>
        public static void CreateNew(string destPath)
        {
            // A candidate that equals destPath is skipped, so a template is never copied onto
            // itself.
            var templatePath = FindTemplate(destPath);
            // TryCopyFile returns false instead of throwing, so a copy failure (for example,
            // destPath already exists) falls through to the CreateDatabase path below rather than
            // aborting.
            if (templatePath != null && TryCopyFile(templatePath, destPath))
            {
                try
                {
                    // The connection is disposed when the try block ends, before the catch deletes
                    // the file.
                    using var conn = OpenServer(destPath);
                    // Clearing must come before seeding, because the seed steps add rows that
                    // ClearBusinessData would otherwise remove; SUSER and TCAFEPOS_CONFIG are not
                    // in its list and are emptied by their own seed methods.
                    ClearBusinessData(conn);
                    EnsureTrialConfigTable(conn);
                    SeedTrialConfig(conn);
                    SeedDefaultAdmin(conn);
                }
                catch
                {
                    // The copy already exists at this point, so it is removed to avoid leaving a
                    // half-cleared database that a later call would then fail to copy over.
                    try
                    {
                        File.Delete(destPath);
                    }
                    catch
                    {
                        // Ignore cleanup failures so the original creation error is preserved.
                    }
                    // A bare throw keeps the original stack trace of the step that failed.
                    throw;
                }
                // Skips the create-from-scratch path below, which would otherwise fail or
                // duplicate work on the copied file.
                return;
            }

            // This call sits outside the cleanup try, so if creation fails (for example, because
            // the file already exists with overwrite false), the exception propagates and destPath
            // is not deleted.
            FbConnection.CreateDatabase(
                BuildServerConnectionString(destPath),
                pageSize: 4096,
                forcedWrites: true,
                overwrite: false);

            // From here on the empty file exists, so every failure deletes it in the catch below.
            try
            {
                using var conn = OpenServer(destPath);
                // A non-null templatePath here means a template was found but copying it failed,
                // so only its schema is cloned into the new empty file.
                if (templatePath != null)
                {
                    // The template is opened through the same server settings as the destination;
                    // this connection is disposed at the end of the if block, before seeding
                    // starts.
                    using var source = OpenServer(templatePath);
                    DatabaseSchemaCloner.CloneSchema(source, conn);
                }
                else
                {
                    // With no template at all, the schema comes from the fixed statements in
                    // ApplyFallbackDdl.
                    ApplyFallbackDdl(conn);
                }

                // EnsureTrialConfigTable skips creation when the table is already there, so this
                // line is harmless whether the schema came from the clone or from the fallback
                // DDL.
                EnsureTrialConfigTable(conn);
                SeedTrialConfig(conn);
                SeedDefaultAdmin(conn);
                // This runs last, after all seed rows are in place.
                DatabaseRuntimeMigrator.Ensure(conn, allowCreateIndexes: false);
            }
            catch
            {
                try
                {
                    File.Delete(destPath);
                }
                catch
                {
                    // Ignore cleanup failures so the original creation error is preserved.
                }
                throw;
            }
        }

        // ---------------------------------------------------------------------
        // Template resolution / copy
        // ---------------------------------------------------------------------
        private static string? FindTemplate(string destPath)
        {
            // Checks the candidates in array order and returns the first file that exists and
            // differs from destPath, comparing only the path strings with ordinal,
            // case-insensitive rules. Each name is listed in both letter cases so that
            // case-sensitive file systems find either spelling. Returns null when none match.
            var baseDir = AppContext.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDir, "DB", "template.fdb"),
                Path.Combine(baseDir, "DB", "TEMPLATE.FDB"),
                Path.Combine(baseDir, "DB", "DEMO.FDB"),
                Path.Combine(baseDir, "DB", "demo.fdb"),
                Path.Combine(baseDir, "template.fdb"),
                Path.Combine(baseDir, "DEMO.FDB"),
            };

            foreach (var path in candidates)
            {
                if (File.Exists(path) && !path.Equals(destPath, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }

            // A null result sends CreateNew to the fallback DDL path.
            return null;
        }

        /// <summary>
        /// Any exception from the copy, such as a missing source, an existing destination or an
        /// access error, is turned into false, so CreateNew can try the other path.
        /// </summary>
        private static bool TryCopyFile(string src, string dest)
        {
            try
            {
                // overwrite false makes the copy fail when destPath already exists, so an existing
                // database is never replaced.
                File.Copy(src, dest, overwrite: false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empties the business tables of the copied template, retrying tables whose DELETE fails,
        /// which can happen when a row in another table still refers to them. For example, if table
        /// A refers to table B, the first pass deletes A and fails on B, and the second pass
        /// deletes B. Tables that still fail after the last pass keep their rows, and no error is
        /// raised.
        /// </summary>
        private static void ClearBusinessData(FbConnection conn)
        {
            var pending = GetBusinessTableNames(conn);
            // One pass per table, plus the first pass, is enough for any chain in which each pass
            // clears at least one more table; with an empty list the loop exits after one pass
            // with nothing to do.
            var maxPasses = pending.Count;
            for (var pass = 0; pass <= maxPasses; pass++)
            {
                var next = new List<string>();
                foreach (var table in pending)
                {
                    try
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = $"DELETE FROM {table}";
                        cmd.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Any exception counts as "try again next pass"; the error itself is
                        // dropped.
                        next.Add(table);
                    }
                }

                pending = next;
                // Stops early once every table has been emptied.
                if (pending.Count == 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns only the names from the fixed list that exist as user tables in this database,
        /// so templates lacking some of them still clear without errors.
        /// </summary>
        private static List<string> GetBusinessTableNames(FbConnection conn)
        {
            // Each name costs one catalog query through TableExists; Distinct with a
            // case-insensitive comparer drops repeated names, so no table is deleted twice in one
            // pass.
            return new[]
            {
                "WELMEDEX_CATEGORY_CONFIG",
                "WELMEDEX_CLOUD_SYNC_LOG",
                "WELMEDEX_CLOUD_SYNC_QUEUE",
                "WELMEDEX_CLOUD_SYNC_STATE",
                "WELMEDEX_CLOUD_SYNC_VERSION",
                "WELMEDEX_INTEMLY",
                "WELMEDEX_INVENTORY_PRODUCT",
                "WELMEDEX_ORDER_DISCOUNT",
                "WELMEDEX_PAYMENT",
                "CNHACUNGCAP",
                "CNHANVIEN",
                "DBAN",
                "DCALAMVIEC",
                "DDINHLUONG",
                "DDONVITINH",
                "DKHACHHANG",
                "DKHUVUC",
                "DLOAIDONHANG",
                "DLYDOTHUCHI",
                "DMATHANG",
                "DNHOMMATHANG",
                "DNHOMNHACUNGCAP",
                "DTHANHVIEN",
                "DTICHDIEM",
                "RUSERINKHUVUC",
                "SIMAGE",
                "SQUICKNOTE",
                "TBANGLUONG",
                "TBANGLUONGCHITIET",
                "TBANGLUONGTONGHOP",
                "TDONHANG",
                "TDONHANGCHITIET",
                "TDONHANGHUY",
                "TDONHANGHUYCHITIET",
                "TINCHEBIEN",
                "TLENHIN",
                "TLENHINHOADON",
                "TNHAPXUAT",
                "TNHAPXUATCHITIET",
                "TPRINTJOB",
                "TTACHBILL",
                "TTACHBILLCHITIET",
                "TTAMUNG",
                "TTHUCHI",
                "TTRACKING",
                "TXUATVATTU"
            }.Where(table => TableExists(conn, table)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Creates the key/value table used for trial tracking when the schema does not have it.
        /// Both the copy path and the create path call it before SeedTrialConfig.
        /// </summary>
        private static void EnsureTrialConfigTable(FbConnection conn)
        {
            // An existing table is kept as it is, even if its columns differ from the definition
            // below.
            if (TableExists(conn, "TCAFEPOS_CONFIG"))
            {
                return;
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "CREATE TABLE TCAFEPOS_CONFIG (\n" +
                "    CONFIG_KEY   VARCHAR(50)  NOT NULL,\n" +
                "    CONFIG_VALUE VARCHAR(200),\n" +
                "    PRIMARY KEY (CONFIG_KEY)\n" +
                ")";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Replaces the whole contents of TCAFEPOS_CONFIG with three rows: INSTALL_DATE and
        /// LAST_RUN set to today's local date as yyyy-MM-dd text, and DAYS_USED set to "0".
        /// </summary>
        private static void SeedTrialConfig(FbConnection conn)
        {
            // All rows are deleted first, so keys copied from a template cannot clash with the
            // primary key on CONFIG_KEY.
            using var clear = conn.CreateCommand();
            clear.CommandText = "DELETE FROM TCAFEPOS_CONFIG";
            clear.ExecuteNonQuery();

            // DateTime.Today is local time, and the fixed format keeps the stored text independent
            // of the current culture.
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            string[] seeds = { "INSTALL_DATE", "LAST_RUN", "DAYS_USED" };
            string[] values = { today, today, "0" };

            // The seeds and values arrays are paired by index, so they must stay the same length
            // and in the same order.
            for (var i = 0; i < seeds.Length; i++)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO TCAFEPOS_CONFIG (CONFIG_KEY, CONFIG_VALUE) VALUES (@k, @v)";
                cmd.Parameters.Add("@k", FbDbType.VarChar).Value = seeds[i];
                cmd.Parameters.Add("@v", FbDbType.VarChar).Value = values[i];
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces every row of SUSER with a single Admin account whose column values are worked
        /// out from the table's actual columns, so it fits both the fallback schema and template
        /// schemas. When SUSER does not exist, it silently does nothing. For the fallback SUSER, it
        /// inserts nine columns: MANHANVIEN (GUID text), TENDANGNHAP, HOTEN, MATKHAU (empty), QUYEN
        /// 1, STATUS 30, USERCREATEDID (the same GUID), TIMECREATED and TIMEMODIFIED.
        /// </summary>
        private static void SeedDefaultAdmin(FbConnection conn)
        {
            if (!TableExists(conn, "SUSER"))
            {
                return;
            }

            // The columns come back in table position order, which the FirstOrDefault fallback on
            // the next line depends on.
            var columns = GetTableColumns(conn, "SUSER");
            // Each FirstColumn call takes the first candidate name that exists. If no id name
            // matches, the first NOT NULL column in position order is used instead.
            var idColumn = FirstColumn(columns, "MANHANVIEN", "MANGUOIDUNG", "ID", "AUTOID")
                ?? columns.FirstOrDefault(c => c.IsNotNull);
            var usernameColumn = FirstColumn(columns, "TENDANGNHAP", "USERNAME");
            var displayNameColumn = FirstColumn(columns, "HOTEN", "TENGUOIDUNG", "TENNHANVIEN", "NAME");
            var passwordColumn = FirstColumn(columns, "MATKHAU", "PASSWORD");
            var roleColumn = FirstColumn(columns, "QUYEN", "ROLE", "ISADMIN");
            var statusColumn = FirstColumn(columns, "STATUS", "TRANGTHAI");

            // All four of these columns are needed to build a usable login; without any one of
            // them, the method throws before anything has been deleted.
            if (idColumn == null || usernameColumn == null || displayNameColumn == null || passwordColumn == null)
            {
                throw new InvalidOperationException("Schema SUSER thiếu cột bắt buộc để tạo tài khoản Admin mặc định.");
            }

            // Any existing users, including those copied from the template, are removed so that
            // Admin is the only account.
            using (var clear = conn.CreateCommand())
            {
                clear.CommandText = "DELETE FROM SUSER";
                clear.ExecuteNonQuery();
            }

            // An upper-case GUID in "D" format (36 characters with hyphens). It is used as the id
            // on text id columns and is reused in every creator-id column, so the account refers
            // to itself.
            var adminGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            // The dictionary compares keys case-insensitively, so a column picked by two different
            // rules is written once; the first rule to set it wins, because the later loops check
            // ContainsKey.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [idColumn.Name] = ValueForColumn(idColumn, adminGuid, 1),
                [usernameColumn.Name] = "Admin",
                [displayNameColumn.Name] = "Administrator",
                [passwordColumn.Name] = string.Empty,
            };

            // Role and status are optional. ValueForColumn writes "1" or "30" into text columns
            // and 1 or 30 into numeric ones.
            if (roleColumn != null)
            {
                values[roleColumn.Name] = ValueForColumn(roleColumn, "1", 1);
            }

            if (statusColumn != null)
            {
                values[statusColumn.Name] = ValueForColumn(statusColumn, "30", 30);
            }

            // Fills any creator or owner column that exists and is not already set. In the
            // fallback schema, MANHANVIEN is already the id, so only USERCREATEDID is filled here.
            foreach (var name in new[] { "USERCREATEDID", "CREATEDBY", "CREATEDUSERID", "MANGUOIDUNG", "MANHANVIEN" })
            {
                var column = FirstColumn(columns, name);
                if (column != null && !values.ContainsKey(column.Name))
                {
                    values[column.Name] = ValueForColumn(column, adminGuid, 1);
                }
            }

            // Audit timestamps get the current local time; a name that is not present is skipped.
            foreach (var name in new[] { "TIMECREATED", "TIMEMODIFIED", "CREATEDAT", "UPDATEDAT" })
            {
                var column = FirstColumn(columns, name);
                if (column != null && !values.ContainsKey(column.Name))
                {
                    values[column.Name] = DateTime.Now;
                }
            }

            // Every remaining NOT NULL column without a default gets a type-based placeholder, so
            // the INSERT does not break a NOT NULL constraint in an unfamiliar schema.
            foreach (var column in columns.Where(c => c.IsNotNull && !c.HasDefault && !values.ContainsKey(c.Name)))
            {
                values[column.Name] = DefaultValueForRequiredColumn(column, adminGuid);
            }

            using var cmd = conn.CreateCommand();
            // Column names and parameter names are paired by list index, so the SQL stays correct
            // whatever order the dictionary gives its keys in.
            var insertColumns = values.Keys.ToList();
            // Parameters are named @p0, @p1, and so on in column order; nine columns produce @p0
            // through @p8.
            var parameterNames = insertColumns.Select((_, index) => $"@p{index}").ToList();
            cmd.CommandText = $"INSERT INTO SUSER ({string.Join(", ", insertColumns)}) VALUES ({string.Join(", ", parameterNames)})";

            for (var i = 0; i < insertColumns.Count; i++)
            {
                // Every key came from a TableColumn name, so this lookup always finds a match; it
                // provides the type information for the parameter.
                var column = columns.First(c => c.Name.Equals(insertColumns[i], StringComparison.OrdinalIgnoreCase));
                // A null value would be sent as DBNull.
                cmd.Parameters.Add(parameterNames[i], InferParameterType(column)).Value = values[insertColumns[i]] ?? DBNull.Value;
            }

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// One row of the catalog query in GetTableColumns. FieldType, SubType, Scale and Precision
        /// are the raw catalog codes that the Is*Column helpers and InferParameterType switch on.
        /// HasDefault is true when the column has any default source text.
        /// </summary>
        private sealed record TableColumn(
            string Name,
            short FieldType,
            short SubType,
            short Scale,
            short Precision,
            int CharLength,
            bool IsNotNull,
            bool HasDefault);

        /// <summary>
        /// Reads the user columns of one table from the Firebird system tables, in position order.
        /// A table that does not exist gives an empty list.
        /// </summary>
        private static List<TableColumn> GetTableColumns(FbConnection conn, string tableName)
        {
            var columns = new List<TableColumn>();
            using var cmd = conn.CreateCommand();
            // The column's type information lives in the joined RDB$FIELDS row (its field source),
            // not in RDB$RELATION_FIELDS. COALESCE turns missing catalog values into 0, and
            // character length falls back to the byte length when no character length is stored.
            cmd.CommandText =
                "SELECT\n" +
                "    TRIM(f.RDB$FIELD_NAME),\n" +
                "    tp.RDB$FIELD_TYPE,\n" +
                "    COALESCE(tp.RDB$FIELD_SUB_TYPE, 0),\n" +
                "    COALESCE(tp.RDB$FIELD_SCALE, 0),\n" +
                "    COALESCE(tp.RDB$FIELD_PRECISION, 0),\n" +
                "    COALESCE(tp.RDB$CHARACTER_LENGTH, tp.RDB$FIELD_LENGTH),\n" +
                "    COALESCE(f.RDB$NULL_FLAG, 0),\n" +
                "    f.RDB$DEFAULT_SOURCE\n" +
                "FROM RDB$RELATION_FIELDS f\n" +
                "JOIN RDB$FIELDS tp ON tp.RDB$FIELD_NAME = f.RDB$FIELD_SOURCE\n" +
                "WHERE TRIM(f.RDB$RELATION_NAME) = @tbl\n" +
                "  AND COALESCE(f.RDB$SYSTEM_FLAG, 0) = 0\n" +
                "ORDER BY f.RDB$FIELD_POSITION";
            // The name is upper-cased because the catalog holds unquoted identifiers in upper
            // case, and the comparison in the query is exact.
            cmd.Parameters.Add("@tbl", FbDbType.VarChar).Value = tableName.ToUpperInvariant();

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Convert is used instead of typed getters because the provider can return these
                // catalog values as different numeric CLR types.
                columns.Add(new TableColumn(
                    Name: reader.GetString(0).Trim(),
                    FieldType: Convert.ToInt16(reader.GetValue(1)),
                    SubType: Convert.ToInt16(reader.GetValue(2)),
                    Scale: Convert.ToInt16(reader.GetValue(3)),
                    Precision: Convert.ToInt16(reader.GetValue(4)),
                    CharLength: Convert.ToInt32(reader.GetValue(5)),
                    IsNotNull: Convert.ToInt16(reader.GetValue(6)) != 0,
                    HasDefault: !reader.IsDBNull(7)));
            }

            return columns;
        }

        /// <summary>
        /// Tries the candidate names in the given order and returns the first column found,
        /// ignoring case. The candidate order sets priority: for example, MANHANVIEN wins over ID
        /// when a table has both.
        /// </summary>
        private static TableColumn? FirstColumn(IEnumerable<TableColumn> columns, params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                var match = columns.FirstOrDefault(c => c.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Converts the intended text or number into a value that suits the column's type. A text
        /// column gets textValue; an integer column gets numericValue; a scaled or floating column
        /// gets it as a decimal. The three type codes that InferParameterType maps to TimeStamp,
        /// Date and Time get the current time instead, whatever was passed in, and any other type
        /// falls back to the text.
        /// </summary>
        private static object ValueForColumn(TableColumn column, string textValue, int numericValue)
        {
            if (IsTextColumn(column))
            {
                return textValue;
            }

            if (IsIntegerColumn(column))
            {
                return numericValue;
            }

            if (IsFloatingColumn(column))
            {
                return Convert.ToDecimal(numericValue);
            }

            // These date and time branches ignore both inputs, so passing an id or a role to such
            // a column stores a timestamp, a date or a time of day.
            if (column.FieldType == 35)
            {
                return DateTime.Now;
            }

            if (column.FieldType == 12)
            {
                return DateTime.Today;
            }

            if (column.FieldType == 13)
            {
                return DateTime.Now.TimeOfDay;
            }

            return textValue;
        }

        /// <summary>
        /// Picks a placeholder for a required column that nothing else has filled. Text columns
        /// whose name contains "ID" anywhere, such as SGROUPUSERID, get the admin GUID; other text
        /// gets an empty string; numbers get zero; the date and time codes get the current time;
        /// and anything else gets an empty string.
        /// </summary>
        private static object DefaultValueForRequiredColumn(TableColumn column, string adminGuid)
        {
            // This is a substring match with case ignored, so it has to come before the plain text
            // check; otherwise every text id would get an empty string.
            if (column.Name.Contains("ID", StringComparison.OrdinalIgnoreCase) && IsTextColumn(column))
            {
                return adminGuid;
            }

            if (IsTextColumn(column))
            {
                return string.Empty;
            }

            if (IsIntegerColumn(column))
            {
                return 0;
            }

            if (IsFloatingColumn(column))
            {
                return 0m;
            }

            if (column.FieldType == 35)
            {
                return DateTime.Now;
            }

            if (column.FieldType == 12)
            {
                return DateTime.Today;
            }

            if (column.FieldType == 13)
            {
                return DateTime.Now.TimeOfDay;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps the catalog type code to the parameter type the provider sends. Code 16 becomes
        /// Decimal only when its sub-type is 1 or 2 and its scale is negative. For example, a
        /// NUMERIC(15,2) column has scale -2 and maps to Decimal, while sub-type 0 maps to BigInt.
        /// Codes not listed are sent as VarChar.
        /// </summary>
        private static FbDbType InferParameterType(TableColumn column)
        {
            return column.FieldType switch
            {
                7 => FbDbType.SmallInt,
                8 => FbDbType.Integer,
                16 when column.SubType is 1 or 2 && column.Scale < 0 => FbDbType.Decimal,
                16 => FbDbType.BigInt,
                10 => FbDbType.Float,
                27 => FbDbType.Double,
                12 => FbDbType.Date,
                13 => FbDbType.Time,
                35 => FbDbType.TimeStamp,
                14 => FbDbType.Char,
                37 => FbDbType.VarChar,
                261 => FbDbType.VarChar,
                _ => FbDbType.VarChar,
            };
        }

        /// <summary>
        /// Code 261 counts as text here, which matches its VarChar mapping in InferParameterType.
        /// </summary>
        private static bool IsTextColumn(TableColumn column)
        {
            return column.FieldType is 14 or 37 or 261;
        }

        /// <summary>
        /// Code 16 counts as an integer only with sub-type 0; sub-types 1 and 2 go to
        /// IsFloatingColumn instead, so no column is both.
        /// </summary>
        private static bool IsIntegerColumn(TableColumn column)
        {
            return column.FieldType is 7 or 8 || (column.FieldType == 16 && column.SubType == 0);
        }

        private static bool IsFloatingColumn(TableColumn column)
        {
            return column.FieldType is 10 or 27 || (column.FieldType == 16 && column.SubType is 1 or 2);
        }

        // Fallback: the business tables the repositories and services read and write, with text
        // (GUID) keys. Runs only when no template database is available; the program's own tables
        // (payments, print markers, retail) are added by DatabaseRuntimeMigrator.Ensure.
        private static void ApplyFallbackDdl(FbConnection conn)
        {
            // The statements run in array order, so the generators are created first and each
            // table exists before any index that refers to it. Because the file is new and empty,
            // none of these statements checks whether the object already exists.
            string[] statements =
            {
                "CREATE GENERATOR GEN_MAKHUVUC",
                "CREATE GENERATOR GEN_MABAN",
                "CREATE GENERATOR GEN_MANHOMMATHANG",
                "CREATE GENERATOR GEN_MAMATHANG",
                "CREATE GENERATOR GEN_MADONHANG",
                "CREATE GENERATOR GEN_MACHITIET",
                "CREATE GENERATOR GEN_MANHANVIEN",

                "CREATE TABLE DKHUVUC (\n" +
                "    MAKHUVUC      VARCHAR(100) NOT NULL,\n" +
                "    TENKHUVUC     VARCHAR(100) NOT NULL,\n" +
                "    STATUS        INTEGER      DEFAULT 30,\n" +
                "    ITEMTYPE      INTEGER      DEFAULT 0,\n" +
                "    SORTORDER     INTEGER,\n" +
                "    USERCREATEDID VARCHAR(100),\n" +
                "    PRIMARY KEY (MAKHUVUC)\n" +
                ")",

                "CREATE TABLE DBAN (\n" +
                "    MABAN         VARCHAR(100) NOT NULL,\n" +
                "    TENBAN        VARCHAR(100) NOT NULL,\n" +
                "    DKHUVUCID     VARCHAR(100),\n" +
                "    STATUS        INTEGER      DEFAULT 30,\n" +
                "    USERCREATEDID VARCHAR(100),\n" +
                "    PRIMARY KEY (MABAN)\n" +
                ")",

                "CREATE TABLE DNHOMMATHANG (\n" +
                "    MANHOMMATHANG  VARCHAR(100) NOT NULL,\n" +
                "    TENNHOMMATHANG VARCHAR(100) NOT NULL,\n" +
                "    STATUS         INTEGER      DEFAULT 30,\n" +
                "    SORTORDER      INTEGER,\n" +
                "    USERCREATEDID  VARCHAR(100),\n" +
                "    PRIMARY KEY (MANHOMMATHANG)\n" +
                ")",

                "CREATE TABLE DDONVITINH (\n" +
                "    MADONVITINH       VARCHAR(100) NOT NULL,\n" +
                "    TENDONVITINH      VARCHAR(50)  NOT NULL,\n" +
                "    ALLOW_DECIMAL_QTY INTEGER      DEFAULT 0,\n" +
                "    STATUS            INTEGER      DEFAULT 30,\n" +
                "    USERCREATEDID     VARCHAR(100),\n" +
                "    PRIMARY KEY (MADONVITINH)\n" +
                ")",

                "CREATE TABLE DMATHANG (\n" +
                "    MAMATHANG      VARCHAR(100)   NOT NULL,\n" +
                "    TENMATHANG     VARCHAR(200)   NOT NULL,\n" +
                "    DONGIA         NUMERIC(15, 2) DEFAULT 0,\n" +
                "    DONGIA2        NUMERIC(15, 2) DEFAULT 0,\n" +
                "    DONGIA3        NUMERIC(15, 2) DEFAULT 0,\n" +
                "    DONGIA4        NUMERIC(15, 2) DEFAULT 0,\n" +
                "    GIANHAP        NUMERIC(15, 2) DEFAULT 0,\n" +
                "    LOAISANPHAM    INTEGER        DEFAULT 1,\n" +
                "    DNHOMMATHANGID VARCHAR(100),\n" +
                "    DDONVITINHID   VARCHAR(100),\n" +
                "    STATUS         INTEGER        DEFAULT 30,\n" +
                "    USERCREATEDID  VARCHAR(100),\n" +
                "    PRIMARY KEY (MAMATHANG)\n" +
                ")",

                // The ingredients of a dish, for the stock-out of a sale.
                "CREATE TABLE DDINHLUONG (\n" +
                "    ID         VARCHAR(100)   NOT NULL,\n" +
                "    DMATHANGID VARCHAR(100)   NOT NULL,\n" +
                "    DVATTUID   VARCHAR(100)   NOT NULL,\n" +
                "    SOLUONG    NUMERIC(18, 3) DEFAULT 0,\n" +
                "    STATUS     INTEGER        DEFAULT 30,\n" +
                "    PRIMARY KEY (ID)\n" +
                ")",

                "CREATE TABLE SUSER (\n" +
                "    MANHANVIEN     VARCHAR(100) NOT NULL,\n" +
                "    TENDANGNHAP    VARCHAR(50)  NOT NULL,\n" +
                "    HOTEN          VARCHAR(100),\n" +
                "    MATKHAU        VARCHAR(100),\n" +
                "    QUYEN          INTEGER      DEFAULT 0,\n" +
                "    SGROUPUSERID   VARCHAR(100),\n" +
                "    STATUS         INTEGER      DEFAULT 30,\n" +
                "    TIMECREATED    TIMESTAMP,\n" +
                "    USERCREATEDID  VARCHAR(100),\n" +
                "    TIMEMODIFIED   TIMESTAMP,\n" +
                "    USERMODIFIEDID VARCHAR(100),\n" +
                "    PRIMARY KEY (MANHANVIEN)\n" +
                ")",

                // Permissions: SFUNCTION.NOTE holds the permission key, SGROUPROLE.MODE 1 grants it
                // to a group.
                "CREATE TABLE SFUNCTION (\n" +
                "    ID            VARCHAR(100) NOT NULL,\n" +
                "    NAME          VARCHAR(200) NOT NULL,\n" +
                "    NOTE          VARCHAR(200),\n" +
                "    GROUPNAME     VARCHAR(100),\n" +
                "    SORTORDER     INTEGER,\n" +
                "    STATUS        INTEGER      DEFAULT 30,\n" +
                "    TIMECREATED   TIMESTAMP,\n" +
                "    USERCREATEDID VARCHAR(100),\n" +
                "    PRIMARY KEY (ID)\n" +
                ")",

                "CREATE TABLE SGROUPUSER (\n" +
                "    ID            VARCHAR(100) NOT NULL,\n" +
                "    NAME          VARCHAR(200) NOT NULL,\n" +
                "    NOTE          VARCHAR(500),\n" +
                "    STATUS        INTEGER      DEFAULT 30,\n" +
                "    TIMECREATED   TIMESTAMP,\n" +
                "    USERCREATEDID VARCHAR(100),\n" +
                "    PRIMARY KEY (ID)\n" +
                ")",

                "CREATE TABLE SGROUPROLE (\n" +
                "    ID            VARCHAR(100) NOT NULL,\n" +
                "    SGROUPUSERID  VARCHAR(100) NOT NULL,\n" +
                "    SFUNCTIONID   VARCHAR(100) NOT NULL,\n" +
                "    MODE          INTEGER      DEFAULT 0,\n" +
                "    STATUS        INTEGER      DEFAULT 30,\n" +
                "    TIMECREATED   TIMESTAMP,\n" +
                "    USERCREATEDID VARCHAR(100),\n" +
                "    TIMEMODIFIED  TIMESTAMP,\n" +
                "    PRIMARY KEY (ID)\n" +
                ")",

                // Ids are GUID text, as OrderMutationService, PaymentService and the callers of
                // OrderRepository write them; GIAMGIA, KETTHUC, NGAY and the rest are the
                // settlement columns that PaymentService fills.
                "CREATE TABLE TDONHANG (\n" +
                "    MADONHANG           VARCHAR(100)   NOT NULL,\n" +
                "    DBANID              VARCHAR(100),\n" +
                "    DATHANHTOAN         INTEGER        DEFAULT 0,\n" +
                "    BATDAU              TIMESTAMP      DEFAULT CURRENT_TIMESTAMP,\n" +
                "    TONGCONG            NUMERIC(15, 2) DEFAULT 0,\n" +
                "    STATUS              INTEGER        DEFAULT 30,\n" +
                "    USERCREATEDID       VARCHAR(100),\n" +
                "    GHICHU              VARCHAR(500),\n" +
                "    TIMEMODIFIED        TIMESTAMP,\n" +
                "    PHUONGTHUCTHANHTOAN INTEGER,\n" +
                "    GIAMGIA             NUMERIC(15, 2) DEFAULT 0,\n" +
                "    KETTHUC             TIMESTAMP,\n" +
                "    NGAY                TIMESTAMP,\n" +
                "    USERTHANHTOANID     VARCHAR(100),\n" +
                "    KHACHDUA            NUMERIC(15, 2),\n" +
                "    TRALAI              NUMERIC(15, 2),\n" +
                "    PRIMARY KEY (MADONHANG)\n" +
                ")",

                // SOLUONG must be a NUMERIC with at least two decimals: the order resolvers refuse
                // any other quantity column.
                "CREATE TABLE TDONHANGCHITIET (\n" +
                "    MACHITIET     VARCHAR(100)   NOT NULL,\n" +
                "    TDONHANGID    VARCHAR(100)   NOT NULL,\n" +
                "    DMATHANGID    VARCHAR(100),\n" +
                "    TENHANG       VARCHAR(200),\n" +
                "    SOLUONG       NUMERIC(18, 3) DEFAULT 1,\n" +
                "    DONGIA        NUMERIC(15, 2) DEFAULT 0,\n" +
                "    THANHTIEN     NUMERIC(15, 2) DEFAULT 0,\n" +
                "    GHICHU        VARCHAR(500),\n" +
                "    STATUS        INTEGER        DEFAULT 30,\n" +
                "    USERCREATEDID VARCHAR(100),\n" +
                "    PRIMARY KEY (MACHITIET)\n" +
                ")",

                "CREATE TABLE TTHUCHI (\n" +
                "    MATHUCHI    VARCHAR(100)   NOT NULL,\n" +
                "    SOTIEN      NUMERIC(15, 2) DEFAULT 0,\n" +
                "    NOIDUNG     VARCHAR(500),\n" +
                "    DIENGIAI    VARCHAR(500),\n" +
                "    LOAI        INTEGER,\n" +
                "    LAPHIEUTHU  INTEGER,\n" +
                "    NGAYTHU     TIMESTAMP,\n" +
                "    NGAY        TIMESTAMP,\n" +
                "    MANGUOIDUNG INTEGER,\n" +
                "    STATUS      INTEGER        DEFAULT 30,\n" +
                "    PRIMARY KEY (MATHUCHI)\n" +
                ")",

                // Stock-out rows of paid orders, written by InventorySalesMovementService.
                "CREATE TABLE TXUATVATTU (\n" +
                "    ID             VARCHAR(100)   NOT NULL,\n" +
                "    TDONHANGID     VARCHAR(100)   NOT NULL,\n" +
                "    DMATHANGID     VARCHAR(100)   NOT NULL,\n" +
                "    SOLUONG        NUMERIC(18, 3) DEFAULT 0,\n" +
                "    GIAVON         NUMERIC(15, 2) DEFAULT 0,\n" +
                "    NOTE           VARCHAR(500),\n" +
                "    STATUS         INTEGER        DEFAULT 30,\n" +
                "    SORTORDER      INTEGER,\n" +
                "    TIMECREATED    TIMESTAMP,\n" +
                "    USERCREATEDID  VARCHAR(100),\n" +
                "    TIMEMODIFIED   TIMESTAMP,\n" +
                "    USERMODIFIEDID VARCHAR(100),\n" +
                "    PRIMARY KEY (ID)\n" +
                ")",

                // Manual stock documents; LAPHIEUNHAP is 30 for goods in and 20 for goods out; SOPHIEU and
                // GHICHU are the number and note the stock screen gives them.
                "CREATE TABLE TNHAPXUAT (\n" +
                "    ID          VARCHAR(100) NOT NULL,\n" +
                "    LAPHIEUNHAP INTEGER      NOT NULL,\n" +
                "    NGAYLAP     TIMESTAMP    DEFAULT CURRENT_TIMESTAMP,\n" +
                "    STATUS      INTEGER      DEFAULT 30,\n" +
                "    SOPHIEU     VARCHAR(50),\n" +
                "    GHICHU      VARCHAR(500),\n" +
                "    PRIMARY KEY (ID)\n" +
                ")",

                "CREATE TABLE TNHAPXUATCHITIET (\n" +
                "    ID          VARCHAR(100)   NOT NULL,\n" +
                "    TNHAPXUATID VARCHAR(100)   NOT NULL,\n" +
                "    DMATHANGID  VARCHAR(100)   NOT NULL,\n" +
                "    SOLUONG     NUMERIC(18, 3) DEFAULT 0,\n" +
                "    DONGIA      NUMERIC(15, 2) DEFAULT 0,\n" +
                "    STATUS      INTEGER        DEFAULT 30,\n" +
                "    PRIMARY KEY (ID)\n" +
                ")"
            };

            // Each statement runs as a separate command. The first failure throws, and CreateNew
            // then deletes the file, so a half-built schema never stays behind.
            foreach (var sql in statements)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }

            // These composite indexes run after all the tables exist. Each index can serve filters
            // on its leading columns; for example, IX_BKP_OD_TABLE_OPEN can serve filters on
            // DBANID alone or on DBANID with DATHANHTOAN.
            CreateDefaultIndex(conn, "IX_BKP_OD_TABLE_OPEN", "TDONHANG", "DBANID, DATHANHTOAN, STATUS");
            CreateDefaultIndex(conn, "IX_BKP_ODL_ORDER", "TDONHANGCHITIET", "TDONHANGID");
            CreateDefaultIndex(conn, "IX_BKP_ODL_ORDER_PRODUCT", "TDONHANGCHITIET", "TDONHANGID, DMATHANGID");
        }

        /// <summary>
        /// Looks up a user table in RDB$RELATIONS, ignoring system relations. The name is
        /// upper-cased to match how the catalog stores unquoted names.
        /// </summary>
        private static bool TableExists(FbConnection conn, string tableName)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT FIRST 1 1\n" +
                "FROM RDB$RELATIONS\n" +
                "WHERE TRIM(RDB$RELATION_NAME) = @name\n" +
                "  AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0";
            cmd.Parameters.Add("@name", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            // FIRST 1 returns at most one row; ExecuteScalar gives null when there is no row, so
            // null means the table is absent.
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// The index name, table and column list are placed directly into the SQL text, so they
        /// must be valid identifiers as written.
        /// </summary>
        private static void CreateDefaultIndex(FbConnection conn, string indexName, string tableName, string columns)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"CREATE INDEX {indexName} ON {tableName} ({columns})";
            cmd.ExecuteNonQuery();
        }

        private static string? FirstExistingColumn(FbConnection conn, string table, params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "SELECT FIRST 1 1\n" +
                    "FROM RDB$RELATION_FIELDS\n" +
                    "WHERE TRIM(RDB$RELATION_NAME) = @tbl\n" +
                    "  AND TRIM(RDB$FIELD_NAME)    = @col";
                cmd.Parameters.Add("@tbl", FbDbType.VarChar).Value = table.ToUpperInvariant();
                cmd.Parameters.Add("@col", FbDbType.VarChar).Value = candidate.ToUpperInvariant();

                if (cmd.ExecuteScalar() != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an already opened connection; the caller owns it and must dispose it, as the
        /// using declarations in CreateNew do.
        /// </summary>
        private static FbConnection OpenServer(string path)
        {
            var conn = new FbConnection(BuildServerConnectionString(path));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Each setting is read from an environment variable each time this is called, with a
        /// built-in fallback, so changes made between calls take effect. Database is the file path
        /// as seen by the server, and UTF8 is the client character set.
        /// </summary>
        private static string BuildServerConnectionString(string path)
        {
            var csb = new FbConnectionStringBuilder
            {
                DataSource = GetSetting("WELMEDEX_FIREBIRD_HOST", "localhost"),
                Port = GetPort(),
                Database = path,
                UserID = GetSetting("WELMEDEX_FIREBIRD_USER", "SYSDBA"),
                Password = GetSetting("WELMEDEX_FIREBIRD_PASSWORD", "masterkey"),
                ServerType = FbServerType.Default,
                Charset = "UTF8",
            };

            return csb.ToString();
        }

        /// <summary>
        /// Blank or whitespace-only values count as unset, and other values are trimmed; for
        /// example, " dbhost " becomes "dbhost".
        /// </summary>
        private static string GetSetting(string key, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(key);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// An unset, non-numeric, zero or negative value gives 3050; for example, "abc" and "0"
        /// both give 3050, while "3051" gives 3051.
        /// </summary>
        private static int GetPort()
        {
            return int.TryParse(Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PORT"), out var port) && port > 0
                ? port
                : 3050;
        }
    }
}
