/*
 * Brings a Firebird database up to the schema this program expects by adding missing tables,
 * columns and indexes, then seeding a few starting rows; existing objects are never dropped or
 * redefined. Ensure runs every schema step inside one transaction on the given connection, and
 * each step first queries the RDB$ system tables and does nothing when the object is already
 * there, so repeated runs add nothing new. Facts learned during that transaction, such as which
 * partner group tables were just created and whether the decimal-quantity column was just added,
 * are carried out of it in local variables. After the commit, each seed step opens its own short
 * transaction, so a seed failure leaves the committed schema in place. The path-based overload
 * takes its connection settings from environment variables with fixed fallbacks.
 */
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
    /// <summary>
    /// Opens its own server connection from the path plus environment settings, runs the schema and
    /// seed steps on it, and disposes it on return. On this path indexes are always allowed; only
    /// includeHr can be chosen by the caller.
    /// </summary>
    public static void Ensure(string databasePath, bool includeHr = false)
    {
        using var connection = OpenServer(databasePath);
        Ensure(connection, includeHr);
    }

    /// <summary>
    /// Works on a connection the caller has already opened and keeps owning; it must be open, since
    /// BeginTransaction is called on it at once. includeHr adds the HR tables, columns and employee
    /// seed, and together with allowCreateIndexes the HR indexes; allowCreateIndexes=false skips
    /// every CREATE INDEX but still adds tables and columns.
    /// </summary>
    public static void Ensure(FbConnection connection, bool includeHr = false, bool allowCreateIndexes = true)
    {
        // Both values are decided inside the schema transaction but acted on only after it
        // commits; if the transaction throws, the exception leaves the method before either is
        // used.
        bool shouldSeedDecimalUnits = false;
        IReadOnlyList<string> newGroupTables = [];

        // Every EnsureTable, EnsureColumn and EnsureIndex call below shares this one transaction,
        // so a failure in any of them rolls back all of them together, including tables created
        // earlier in this same call.
        using var transaction = connection.BeginTransaction();
        try
        {
            // EnsureTable compares table names only: a table that already exists, whatever its
            // columns, is left as it is and this CREATE text is never run. Changing the layout of
            // an existing table therefore needs an EnsureColumn call, like those further down.
            // SeedTrialConfigIfEmpty reads this table after the commit and relies on it existing.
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

            // ORDERID is not a key here, so the queue can hold several rows for one order, unlike
            // WELMEDEX_CLOUD_SYNC_VERSION above, where ORDERID is the primary key and each order
            // has at most one version row.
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

            // ENABLED defaults to 0, so a state row inserted without that column starts with the
            // value 0.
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

            // Tables that payment, printing and the kitchen and cup-label print markers require;
            // the two marker tables share one layout.
            EnsureTable(connection, transaction, "WELMEDEX_PAYMENT", """
                CREATE TABLE WELMEDEX_PAYMENT (
                    PAYMENTID  VARCHAR(36) NOT NULL PRIMARY KEY,
                    ORDERID    VARCHAR(144) NOT NULL,
                    METHOD     VARCHAR(20) NOT NULL,
                    AMOUNT     NUMERIC(18,2) NOT NULL,
                    CREATEDAT  TIMESTAMP NOT NULL
                )
                """);

            // Each discount row has its own 36-character ID and ORDERID is not unique, so one
            // order can carry several discount rows.
            EnsureTable(connection, transaction, "WELMEDEX_ORDER_DISCOUNT", """
                CREATE TABLE WELMEDEX_ORDER_DISCOUNT (
                    ID                 VARCHAR(36) NOT NULL PRIMARY KEY,
                    ORDERID            VARCHAR(144) NOT NULL,
                    DISCOUNTTYPE       VARCHAR(20),
                    DISCOUNTPERCENT    NUMERIC(9,2),
                    DISCOUNTAMOUNT     NUMERIC(18,2),
                    SUBTOTAL           NUMERIC(18,2),
                    ELIGIBLESUBTOTAL   NUMERIC(18,2),
                    TOTALAFTERDISCOUNT NUMERIC(18,2),
                    APPLY_FOOD         SMALLINT,
                    APPLY_DRINK        SMALLINT,
                    APPLY_OTHER        SMALLINT,
                    STARTDATE          TIMESTAMP,
                    ENDDATE            TIMESTAMP,
                    NOTE               VARCHAR(1000),
                    APPLIEDAT          TIMESTAMP NOT NULL,
                    SETTINGS_SNAPSHOT  VARCHAR(4000)
                )
                """);

            EnsureTable(connection, transaction, "TPRINTJOB", """
                CREATE TABLE TPRINTJOB (
                    PRINTJOBID  VARCHAR(36) NOT NULL PRIMARY KEY,
                    ORDERID     VARCHAR(144) NOT NULL,
                    JOBTYPE     VARCHAR(20) NOT NULL,
                    PRINTERNAME VARCHAR(255),
                    CREATEDAT   TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL
                )
                """);

            // Each iteration interpolates one name from this fixed array into the CREATE text and
            // checks that name on its own, so one marker table can already exist while the other
            // is created.
            foreach (string markerTable in new[] { "TINCHEBIEN", "WELMEDEX_INTEMLY" })
            {
                EnsureTable(connection, transaction, markerTable, $"""
                    CREATE TABLE {markerTable} (
                        ID                VARCHAR(144) NOT NULL PRIMARY KEY,
                        STATUS            INTEGER DEFAULT 30,
                        USERMODIFIEDID    VARCHAR(144),
                        TIMEMODIFIED      TIMESTAMP,
                        TIMECREATED       TIMESTAMP,
                        SORTORDER         INTEGER,
                        USERCREATEDID     VARCHAR(144),
                        DMATHANGID        VARCHAR(144),
                        SOLUONG           NUMERIC(18, 2),
                        LANIN             INTEGER,
                        TDONHANGID        VARCHAR(144),
                        THOIGIANIN        TIMESTAMP,
                        SUSERID           VARCHAR(144),
                        DAIN              INTEGER,
                        NOTE              VARCHAR(1020),
                        TDONHANGCHITIETID VARCHAR(144)
                    )
                    """);
            }

            // Only the group tables this call actually created come back; an existing group table
            // is not listed, so the default-group seed after the commit never inserts into it.
            newGroupTables = EnsureRetailSchema(connection, transaction);

            // The existence checks run before EnsureColumn so the code can tell a column that was
            // already there from one it is about to add.
            bool unitTableExisted = TableExists(connection, transaction, "DDONVITINH");
            bool unitColumnExisted = unitTableExisted && ColumnExists(connection, transaction, "DDONVITINH", "ALLOW_DECIMAL_QTY");
            EnsureColumn(connection, transaction, "DDONVITINH", "ALLOW_DECIMAL_QTY", "INTEGER DEFAULT 0");
            // True only when DDONVITINH already existed and lacked ALLOW_DECIMAL_QTY, which is the
            // one run that adds the column. Example: an old database with DDONVITINH but no such
            // column gives true && !false = true; the next run finds the column and gives false,
            // so the unit seed does not run again. A missing DDONVITINH gives false, and
            // EnsureColumn skips that table as well.
            shouldSeedDecimalUnits = unitTableExisted && !unitColumnExisted;

            // The stock screen numbers and annotates its documents.
            EnsureColumn(connection, transaction, "TNHAPXUAT", "SOPHIEU", "VARCHAR(50)");
            // Like every EnsureColumn, this does nothing when TNHAPXUAT itself is missing, so a
            // database without the stock table still migrates.
            EnsureColumn(connection, transaction, "TNHAPXUAT", "GHICHU", "VARCHAR(500)");

            // Without includeHr, none of the HR tables, HR indexes or the employee seed further
            // down are touched.
            if (includeHr)
            {
                EnsureHrSchema(connection, transaction);
            }

            // These three indexes sit on legacy order tables that this class never creates;
            // EnsureIndex skips each one without error when TDONHANG or TDONHANGCHITIET, or any
            // listed column, is missing.
            if (allowCreateIndexes)
            {
            // Example: this becomes CREATE INDEX IX_BKP_OD_TABLE_OPEN ON TDONHANG (DBANID,
            // DATHANHTOAN, STATUS), keeping the columns in the order passed.
            EnsureIndex(connection, transaction, "IX_BKP_OD_TABLE_OPEN", "TDONHANG", "DBANID", "DATHANHTOAN", "STATUS");
            EnsureIndex(connection, transaction, "IX_BKP_ODL_ORDER", "TDONHANGCHITIET", "TDONHANGID");
            EnsureIndex(connection, transaction, "IX_BKP_ODL_ORDER_PRODUCT", "TDONHANGCHITIET", "TDONHANGID", "DMATHANGID");
            }

            // HR indexes need both flags; the HR tables were created above in this same
            // transaction, so EnsureIndex finds them present.
            if (includeHr && allowCreateIndexes)
            {
                EnsureHrIndexes(connection, transaction);
            }

            // Commit makes every added table, column and index permanent at once; the seeds below
            // run in later transactions and see this committed schema.
            transaction.Commit();
        }
        catch
        {
            // A failing rollback is swallowed so that throw rethrows the original schema error
            // with its stack trace rather than the rollback error.
            try { transaction.Rollback(); } catch { }
            throw;
        }

        // The unit seed runs in its own transaction and only on the run that added the column, as
        // worked out above.
        if (shouldSeedDecimalUnits)
        {
            SeedDecimalQuantityUnits(connection);
        }

        // These two seeds run on every call; each checks for existing rows itself, so they write
        // only into empty tables.
        SeedTrialConfigIfEmpty(connection);
        SeedRetailDbVersionIfEmpty(connection);
        // Each group table created in this call gets exactly one default row; on later runs the
        // list is empty and nothing is inserted.
        foreach (string groupTable in newGroupTables)
        {
            SeedDefaultPartnerGroup(connection, groupTable);
        }

        if (includeHr)
        {
            // Runs on every call with includeHr, adding employee rows for any user id that has
            // appeared in the HR tables since the previous run.
            SeedHrEmployees(connection);
        }
    }

    /// <summary>
    /// The retail edition's tables, at the version RetailFifoCostService requires (6, seeded after
    /// the schema commit). Ids the retail services make are GUIDs; product, order and source ids
    /// come from the legacy tables. Returns the partner group tables it made, which get their default
    /// group after the schema commit.
    /// </summary>
    private static IReadOnlyList<string> EnsureRetailSchema(FbConnection connection, FbTransaction transaction)
    {
        // Collects the names of group tables for which EnsureTable reports that it ran the CREATE.
        var newGroupTables = new List<string>();
        // Holds one row per schema version number; SeedRetailDbVersionIfEmpty writes a first row
        // only when this table is empty.
        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_DB_VERSION", """
            CREATE TABLE WELMEDEX_RETAIL_DB_VERSION (
                VERSION_NO INTEGER NOT NULL PRIMARY KEY,
                APPLIED_AT TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_PRODUCT_VARIANT", """
            CREATE TABLE WELMEDEX_PRODUCT_VARIANT (
                ID             VARCHAR(36) NOT NULL PRIMARY KEY,
                PRODUCT_ID     VARCHAR(144) NOT NULL,
                ATTR1_NAME     VARCHAR(50),
                ATTR1_VALUE    VARCHAR(50),
                ATTR2_NAME     VARCHAR(50),
                ATTR2_VALUE    VARCHAR(50),
                SKU            VARCHAR(100),
                BARCODE        VARCHAR(100),
                PRICE_OVERRIDE NUMERIC(18,2),
                IS_DEFAULT     INTEGER DEFAULT 0,
                STATUS         INTEGER DEFAULT 30,
                CREATED_AT     TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                UPDATED_AT     TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_INV_VARIANT_MOVE", """
            CREATE TABLE WELMEDEX_INV_VARIANT_MOVE (
                ID          VARCHAR(36) NOT NULL PRIMARY KEY,
                SOURCE_TYPE VARCHAR(20),
                DOCUMENT_ID VARCHAR(144),
                PRODUCT_ID  VARCHAR(144),
                VARIANT_ID  VARCHAR(36),
                DIRECTION   INTEGER,
                QUANTITY    NUMERIC(18,4),
                UNIT_PRICE  NUMERIC(18,2),
                STOCK_MODE  INTEGER,
                STATUS      INTEGER,
                CREATED_AT  TIMESTAMP,
                UPDATED_AT  TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_ORDER_INFO", """
            CREATE TABLE WELMEDEX_RETAIL_ORDER_INFO (
                ORDER_ID         VARCHAR(144) NOT NULL PRIMARY KEY,
                CUSTOMER_ID      VARCHAR(36),
                CUSTOMER_NAME    VARCHAR(255),
                CUSTOMER_PHONE   VARCHAR(50),
                CUSTOMER_ADDRESS VARCHAR(500),
                NOTE             VARCHAR(1000),
                CREATED_AT       TIMESTAMP,
                UPDATED_AT       TIMESTAMP
            )
            """);

        // LINE_ID is the primary key, so each order line maps to at most one variant record.
        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_LINE_VARIANT", """
            CREATE TABLE WELMEDEX_RETAIL_LINE_VARIANT (
                LINE_ID     VARCHAR(144) NOT NULL PRIMARY KEY,
                ORDER_ID    VARCHAR(144),
                PRODUCT_ID  VARCHAR(144),
                VARIANT_ID  VARCHAR(36),
                SKU         VARCHAR(100),
                BARCODE     VARCHAR(100),
                ATTR1_VALUE VARCHAR(50),
                ATTR2_VALUE VARCHAR(50),
                STATUS      INTEGER DEFAULT 30,
                CREATED_AT  TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                UPDATED_AT  TIMESTAMP DEFAULT CURRENT_TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_COST_LAYER", """
            CREATE TABLE WELMEDEX_RETAIL_COST_LAYER (
                ID            VARCHAR(36) NOT NULL PRIMARY KEY,
                DOCUMENT_ID   VARCHAR(144),
                PRODUCT_ID    VARCHAR(144),
                VARIANT_ID    VARCHAR(36),
                RECEIVED_QTY  NUMERIC(18,4),
                REMAINING_QTY NUMERIC(18,4),
                UNIT_COST     NUMERIC(18,4),
                STATUS        INTEGER,
                CREATED_AT    TIMESTAMP,
                UPDATED_AT    TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_COST_ALLOC", """
            CREATE TABLE WELMEDEX_RETAIL_COST_ALLOC (
                ID             VARCHAR(36) NOT NULL PRIMARY KEY,
                SOURCE_TYPE    VARCHAR(20),
                DOCUMENT_ID    VARCHAR(144),
                PRODUCT_ID     VARCHAR(144),
                VARIANT_ID     VARCHAR(36),
                LAYER_ID       VARCHAR(36),
                QUANTITY       NUMERIC(18,4),
                UNIT_COST      NUMERIC(18,4),
                COST_AMOUNT    NUMERIC(18,4),
                IS_PROVISIONAL INTEGER DEFAULT 0,
                STATUS         INTEGER,
                CREATED_AT     TIMESTAMP,
                UPDATED_AT     TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_PRICE_HISTORY", """
            CREATE TABLE WELMEDEX_RETAIL_PRICE_HISTORY (
                ID          VARCHAR(36) NOT NULL PRIMARY KEY,
                DOCUMENT_ID VARCHAR(144),
                PRODUCT_ID  VARCHAR(144),
                VARIANT_ID  VARCHAR(36),
                SALE_PRICE  NUMERIC(18,2),
                STATUS      INTEGER,
                CREATED_AT  TIMESTAMP,
                UPDATED_AT  TIMESTAMP
            )
            """);

        // Suppliers and customers each sit in groups kept in SORT_ORDER.
        foreach (string groupTable in new[] { "WELMEDEX_RETAIL_SUPPLIER_GROUP", "WELMEDEX_RETAIL_CUSTOMER_GROUP" })
        {
            // EnsureTable returns true only when it ran the CREATE, which is how this loop tells a
            // new group table from an existing one.
            if (EnsureTable(connection, transaction, groupTable, $"""
                CREATE TABLE {groupTable} (
                    ID         VARCHAR(36) NOT NULL PRIMARY KEY,
                    NAME       VARCHAR(200) NOT NULL,
                    NOTE       VARCHAR(500),
                    SORT_ORDER INTEGER,
                    STATUS     INTEGER,
                    CREATED_AT TIMESTAMP,
                    UPDATED_AT TIMESTAMP
                )
                """))
            {
                newGroupTables.Add(groupTable);
            }
        }

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_SUPPLIER", """
            CREATE TABLE WELMEDEX_RETAIL_SUPPLIER (
                ID           VARCHAR(36) NOT NULL PRIMARY KEY,
                GROUP_ID     VARCHAR(36),
                CODE         VARCHAR(20) NOT NULL,
                NAME         VARCHAR(200) NOT NULL,
                CONTACT_NAME VARCHAR(150),
                PHONE        VARCHAR(30),
                EMAIL        VARCHAR(150),
                TAX_CODE     VARCHAR(30),
                ADDRESS      VARCHAR(500),
                NOTE         VARCHAR(1000),
                STATUS       INTEGER,
                CREATED_AT   TIMESTAMP,
                UPDATED_AT   TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_CUSTOMER", """
            CREATE TABLE WELMEDEX_RETAIL_CUSTOMER (
                ID         VARCHAR(36) NOT NULL PRIMARY KEY,
                GROUP_ID   VARCHAR(36),
                NAME       VARCHAR(255) NOT NULL,
                PHONE      VARCHAR(50),
                ADDRESS    VARCHAR(500),
                NOTE       VARCHAR(1000),
                STATUS     INTEGER,
                CREATED_AT TIMESTAMP,
                UPDATED_AT TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_STOCK_DOC", """
            CREATE TABLE WELMEDEX_RETAIL_STOCK_DOC (
                ID                VARCHAR(36) NOT NULL PRIMARY KEY,
                DOCUMENT_NO       VARCHAR(30) NOT NULL,
                DOCUMENT_TYPE     VARCHAR(30) NOT NULL,
                DIRECTION         INTEGER NOT NULL,
                DOCUMENT_DATE     DATE,
                SUPPLIER_ID       VARCHAR(36),
                SUPPLIER_CODE     VARCHAR(20),
                SUPPLIER_NAME     VARCHAR(200),
                SUPPLIER_PHONE    VARCHAR(30),
                SUPPLIER_TAX_CODE VARCHAR(30),
                SUPPLIER_ADDRESS  VARCHAR(500),
                EMPLOYEE_ID       VARCHAR(144),
                EMPLOYEE_NAME     VARCHAR(150),
                NOTE              VARCHAR(1000),
                REASON            VARCHAR(500),
                TOTAL_AMOUNT      NUMERIC(18,2),
                PAID_AMOUNT       NUMERIC(18,2),
                PAYMENT_METHOD    VARCHAR(20),
                STATUS            INTEGER,
                CREATED_AT        TIMESTAMP,
                UPDATED_AT        TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_STOCK_DOC_LINE", """
            CREATE TABLE WELMEDEX_RETAIL_STOCK_DOC_LINE (
                ID           VARCHAR(36) NOT NULL PRIMARY KEY,
                DOCUMENT_ID  VARCHAR(36) NOT NULL,
                LINE_NO      INTEGER,
                PRODUCT_ID   VARCHAR(144),
                VARIANT_ID   VARCHAR(36),
                PRODUCT_CODE VARCHAR(50),
                VARIANT_CODE VARCHAR(50),
                PRODUCT_NAME VARCHAR(200),
                VARIANT_NAME VARCHAR(200),
                UNIT_NAME    VARCHAR(50),
                QUANTITY     NUMERIC(18,4),
                UNIT_COST    NUMERIC(18,4),
                SALE_PRICE   NUMERIC(18,2),
                LINE_AMOUNT  NUMERIC(18,2),
                NOTE         VARCHAR(500),
                STATUS       INTEGER,
                CREATED_AT   TIMESTAMP,
                UPDATED_AT   TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_STOCK_CONFIG", """
            CREATE TABLE WELMEDEX_RETAIL_STOCK_CONFIG (
                ID         VARCHAR(36) NOT NULL PRIMARY KEY,
                PRODUCT_ID VARCHAR(144),
                VARIANT_ID VARCHAR(36),
                MIN_STOCK  NUMERIC(18,4),
                STATUS     INTEGER,
                CREATED_AT TIMESTAMP,
                UPDATED_AT TIMESTAMP
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_DEBT_DOCUMENT", """
            CREATE TABLE WELMEDEX_RETAIL_DEBT_DOCUMENT (
                ID                     VARCHAR(36) NOT NULL PRIMARY KEY,
                DEBT_TYPE              VARCHAR(20) NOT NULL,
                PARTY_TYPE             VARCHAR(20) NOT NULL,
                PARTY_ID               VARCHAR(36) NOT NULL,
                PARTY_CODE             VARCHAR(20),
                PARTY_NAME             VARCHAR(200),
                PARTY_PHONE            VARCHAR(30),
                PARTY_ADDRESS          VARCHAR(500),
                SOURCE_TYPE            VARCHAR(30),
                SOURCE_ID              VARCHAR(144),
                SOURCE_NO              VARCHAR(50),
                DOCUMENT_DATE          TIMESTAMP,
                DUE_DATE               TIMESTAMP,
                DOCUMENT_AMOUNT        NUMERIC(18,2),
                SOURCE_TOTAL_AMOUNT    NUMERIC(18,2),
                INITIAL_PAID_AMOUNT    NUMERIC(18,2),
                INITIAL_PAYMENT_METHOD VARCHAR(20),
                NOTE                   VARCHAR(1000),
                STATUS                 SMALLINT,
                CREATED_AT             TIMESTAMP,
                UPDATED_AT             TIMESTAMP,
                CANCELED_AT            TIMESTAMP,
                CANCELED_BY            VARCHAR(144),
                CANCEL_REASON          VARCHAR(500)
            )
            """);

        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_DEBT_ENTRY", """
            CREATE TABLE WELMEDEX_RETAIL_DEBT_ENTRY (
                ID              VARCHAR(36) NOT NULL PRIMARY KEY,
                ENTRY_NO        VARCHAR(30),
                DEBT_TYPE       VARCHAR(20) NOT NULL,
                PARTY_TYPE      VARCHAR(20) NOT NULL,
                PARTY_ID        VARCHAR(36) NOT NULL,
                PARTY_CODE      VARCHAR(20),
                PARTY_NAME      VARCHAR(200),
                ENTRY_TYPE      VARCHAR(30),
                ENTRY_DATE      TIMESTAMP,
                PAYMENT_METHOD  VARCHAR(20),
                AMOUNT          NUMERIC(18,2),
                NOTE            VARCHAR(1000),
                CREATED_BY      VARCHAR(144),
                CREATED_BY_NAME VARCHAR(150),
                STATUS          SMALLINT,
                CREATED_AT      TIMESTAMP,
                UPDATED_AT      TIMESTAMP,
                CANCELED_AT     TIMESTAMP,
                CANCELED_BY     VARCHAR(144),
                CANCEL_REASON   VARCHAR(500)
            )
            """);

        // Links one debt document to one debt entry with an amount; both ids are required, while
        // only ID is a key, so a document or an entry can appear in several allocation rows.
        EnsureTable(connection, transaction, "WELMEDEX_RETAIL_DEBT_ALLOC", """
            CREATE TABLE WELMEDEX_RETAIL_DEBT_ALLOC (
                ID               VARCHAR(36) NOT NULL PRIMARY KEY,
                DEBT_DOCUMENT_ID VARCHAR(36) NOT NULL,
                DEBT_ENTRY_ID    VARCHAR(36) NOT NULL,
                AMOUNT           NUMERIC(18,2),
                STATUS           SMALLINT,
                CREATED_AT       TIMESTAMP,
                UPDATED_AT       TIMESTAMP
            )
            """);

        return newGroupTables;
    }

    /// <summary>
    /// The active (30) first group of a new supplier or customer group table: a supplier saved
    /// without a group, and a customer taken at the till, go into it.
    /// </summary>
    private static void SeedDefaultPartnerGroup(FbConnection connection, string groupTable)
    {
        // Runs in its own transaction after the schema commit and inserts one row per call, so
        // calling it again on the same table would add a second default group; Ensure calls it
        // only for tables just created.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table name is interpolated because identifiers cannot be passed as parameters; every
        // value goes through a parameter.
        command.CommandText = $"""
            INSERT INTO {groupTable} (ID, NAME, SORT_ORDER, STATUS, CREATED_AT, UPDATED_AT)
            VALUES (@id, @name, @sortOrder, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
            """;
        // The hyphenated GUID form is 32 hex digits plus 4 hyphens, 36 characters in all, which
        // fits the VARCHAR(36) ID column exactly; upper-casing only changes the hex letters.
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@name", FbDbType.VarChar).Value = "Mặc định";
        command.Parameters.Add("@sortOrder", FbDbType.Integer).Value = 1;
        command.Parameters.Add("@status", FbDbType.Integer).Value = 30;
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// A retail schema created by this class is at version 6; a table that already holds a version
    /// row is left as it is.
    /// </summary>
    private static void SeedRetailDbVersionIfEmpty(FbConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // RDB$DATABASE holds exactly one row, so the SELECT yields one row when the version table
        // is empty and none otherwise, and the emptiness check and the insert happen in a single
        // statement.
        command.CommandText = """
            INSERT INTO WELMEDEX_RETAIL_DB_VERSION (VERSION_NO, APPLIED_AT)
            SELECT CAST(@version AS INTEGER), CURRENT_TIMESTAMP FROM RDB$DATABASE
            WHERE NOT EXISTS (SELECT 1 FROM WELMEDEX_RETAIL_DB_VERSION)
            """;
        // The CAST gives the parameter a type, since a parameter in a select list has no column to
        // take its type from. Example: an empty table gets the row (6, current time); a table that
        // already holds any version row, whatever its number, gets nothing.
        command.Parameters.Add("@version", FbDbType.Integer).Value = 6;
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Creates the HR tables and adds late columns inside the caller's schema transaction; it does
    /// no seeding and builds no indexes.
    /// </summary>
    private static void EnsureHrSchema(FbConnection connection, FbTransaction transaction)
    {
        // PORT, MACHINE_ID and COMM_KEY carry NOT NULL defaults, so a config row inserted with
        // only CONFIG_ID still gets values for them.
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
        // Added this way, STATUS gets the default but not the NOT NULL of the CREATE form, so an
        // upgraded table can accept NULL where a newly created one cannot.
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

        // EnsureHrIndexes makes DEVICE_USER_ID plus FINGER_INDEX unique, allowing one template per
        // finger per device user.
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

        // USERID is the primary key, so each user has at most one config row.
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
        // Older config tables without SHIFT_ID or SALARY_FACTOR gain them here; SALARY_FACTOR
        // added this way has the default 1 but lacks the NOT NULL of the CREATE form.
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

    /// <summary>
    /// Runs inside the schema transaction. A unique index cannot be built when existing rows
    /// already repeat its key, for example two attendance log rows with the same DEVICE_USER_ID and
    /// PUNCH_TIME; that CREATE then throws, and Ensure rolls back the whole schema transaction and
    /// rethrows.
    /// </summary>
    private static void EnsureHrIndexes(FbConnection connection, FbTransaction transaction)
    {
        EnsureIndex(connection, transaction, "IX_HR_EMPLOYEE_NAME", "WELMEDEX_HR_EMPLOYEE", "DISPLAY_NAME");
        EnsureIndex(connection, transaction, "IX_HR_EMPLOYEE_CODE", "WELMEDEX_HR_EMPLOYEE", "EMPLOYEE_CODE");
        EnsureIndex(connection, transaction, "IX_HR_EMPLOYEE_LEGACY", "WELMEDEX_HR_EMPLOYEE", "LEGACY_USERID");
        EnsureIndex(connection, transaction, "IX_HR_DEV_USER_NAME", "WELMEDEX_HR_DEVICE_USER", "DEVICE_USER_NAME");
        EnsureUniqueIndex(connection, transaction, "UX_HR_FP_DEVICE_FINGER", "WELMEDEX_HR_FINGERPRINT_TEMPLATE", "DEVICE_USER_ID", "FINGER_INDEX");
        // Once built, this index makes a second insert of the same punch time for the same device
        // user fail, so each device user keeps at most one log row per timestamp.
        EnsureUniqueIndex(connection, transaction, "UX_HR_ATT_LOG_DEDUP", "WELMEDEX_HR_ATTENDANCE_LOG", "DEVICE_USER_ID", "PUNCH_TIME");
        EnsureUniqueIndex(connection, transaction, "UX_HR_SCHED_USER_DATE", "WELMEDEX_HR_SCHEDULE", "USERID", "WORK_DATE");
        EnsureUniqueIndex(connection, transaction, "UX_HR_DAY_USER_DATE", "WELMEDEX_HR_ATTENDANCE_DAY", "USERID", "WORK_DATE");
        EnsureUniqueIndex(connection, transaction, "UX_HR_SAL_USER_PERIOD", "WELMEDEX_HR_SALARY_RECORD", "USERID", "PERIOD_YEAR", "PERIOD_MONTH");
    }

    /// <summary>
    /// Wraps the seeding in its own transaction after the schema commit; any failure rolls back
    /// every employee row inserted in this run, so the seed lands completely or not at all.
    /// </summary>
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
        // Without the employee table there is nowhere to insert, so the seed stops before reading
        // anything.
        if (!TableExists(connection, transaction, "WELMEDEX_HR_EMPLOYEE"))
        {
            return;
        }

        // Ids from all five tables are merged with case-insensitive matching, so u01 and U01 count
        // as one candidate, and the spelling read first is the one kept.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_EMPLOYEE_CONFIG", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_SCHEDULE", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_ATTENDANCE_LOG", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_ATTENDANCE_DAY", "USERID");
        AddDistinctIds(connection, transaction, candidates, "WELMEDEX_HR_SALARY_RECORD", "USERID");

        // With no referenced ids there is nothing to seed, and SUSER is not read at all.
        if (candidates.Count == 0)
        {
            return;
        }

        // SUSER is read once into a map and reused for every candidate rather than queried per id.
        var users = ReadLegacyUserNames(connection, transaction);
        foreach (string employeeId in candidates)
        {
            // The id is compared in SQL rather than with the set's case-insensitive rule; an
            // existing row is skipped, never updated, so its code and name stay as they are on
            // later runs.
            if (HrEmployeeExists(connection, transaction, employeeId))
            {
                continue;
            }

            // Example: id U01 whose SUSER row has username cashier1 and an empty name gets display
            // name U01 and code cashier1; an id not found in SUSER gets U01 for both.
            string displayName = users.TryGetValue(employeeId, out var user) && !string.IsNullOrWhiteSpace(user.DisplayName)
                ? user.DisplayName
                : employeeId;
            // The out variable is reused from the lookup above; both lookups return the same
            // entry.
            string code = users.TryGetValue(employeeId, out user) && !string.IsNullOrWhiteSpace(user.Username)
                ? user.Username
                : employeeId;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // STATUS 1 matches the column default; PHONE and NOTE stay NULL on seeded rows.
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
    /// Returns without reading when the table or column is missing, so it works on HR tables from
    /// older layouts.
    /// </summary>
    private static void AddDistinctIds(FbConnection connection, FbTransaction transaction, HashSet<string> target, string tableName, string columnName)
    {
        if (!TableExists(connection, transaction, tableName) || !ColumnExists(connection, transaction, tableName, columnName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table and column names are interpolated from the fixed literals in SeedHrEmployees.
        // DISTINCT removes only exact duplicates in SQL; the trimming below and the caller's
        // case-insensitive set then merge ids that differ only in padding or case.
        command.CommandText = $"""
            SELECT DISTINCT {columnName}
            FROM {tableName}
            WHERE {columnName} IS NOT NULL
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Convert.ToString turns whatever type the column holds into text; values that are
            // blank after trimming are dropped.
            string? value = Convert.ToString(reader.GetValue(0))?.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                target.Add(value);
            }
        }
    }

    /// <summary>
    /// SELECT FIRST 1 1 returns one row when a match exists and none otherwise, so ExecuteScalar
    /// gives null for absent and 1 for present.
    /// </summary>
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

    /// <summary>
    /// Trimmed username and display name from one SUSER row; either may be an empty string.
    /// </summary>
    private sealed record LegacyUserName(string Username, string DisplayName);

    /// <summary>
    /// Returns an empty map, never null, whenever SUSER or any of the three needed columns is
    /// missing, which makes every candidate fall back to its own id for code and name.
    /// </summary>
    private static Dictionary<string, LegacyUserName> ReadLegacyUserNames(FbConnection connection, FbTransaction transaction)
    {
        var users = new Dictionary<string, LegacyUserName>(StringComparer.OrdinalIgnoreCase);
        if (!TableExists(connection, transaction, "SUSER"))
        {
            return users;
        }

        // Each list is tried in order and the first column present wins. Example: a SUSER with ID
        // and AUTOID but neither MANHANVIEN nor MANGUOIDUNG uses ID.
        string? idColumn = FirstExistingColumn(connection, transaction, "SUSER", "MANHANVIEN", "MANGUOIDUNG", "ID", "AUTOID");
        string? usernameColumn = FirstExistingColumn(connection, transaction, "SUSER", "TENDANGNHAP", "USERNAME");
        string? displayColumn = FirstExistingColumn(connection, transaction, "SUSER", "HOTEN", "TENGUOIDUNG", "TENNHANVIEN", "NAME");
        if (idColumn is null || usernameColumn is null || displayColumn is null)
        {
            return users;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The CAST turns a numeric id into text so it can be matched against the ids collected
        // from the HR tables; COALESCE turns NULL names into empty strings.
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

            // A later row with the same trimmed id, in any case, replaces the earlier one, so the
            // last row read wins.
            users[id] = new LegacyUserName(
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim());
        }

        return users;
    }

    /// <summary>
    /// Returns null when none of the names exist; each candidate costs one metadata query, and the
    /// search stops at the first hit.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection connection, FbTransaction transaction, string tableName, params string[] columnNames)
    {
        return columnNames.FirstOrDefault(columnName => ColumnExists(connection, transaction, tableName, columnName));
    }

    /// <summary>
    /// There is no catch here: an exception propagates out of Ensure after the schema has already
    /// been committed, and the update is not committed.
    /// </summary>
    private static void SeedDecimalQuantityUnits(FbConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        SeedDecimalQuantityUnits(connection, transaction);
        transaction.Commit();
    }

    /// <summary>Creates the table when it is missing; true when it did.</summary>
    private static bool EnsureTable(FbConnection connection, FbTransaction transaction, string tableName, string createSql)
    {
        // Returns false for any existing table of this name, regardless of its columns.
        if (TableExists(connection, transaction, tableName))
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = createSql;
        command.ExecuteNonQuery();
        return true;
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
    /// Index names are unique across a Firebird database, so IndexExists checks the name alone: an
    /// index with this name on any table counts as present and nothing is created.
    /// </summary>
    private static void EnsureIndex(FbConnection connection, FbTransaction transaction, string indexName, string tableName, bool unique, params string[] columns)
    {
        if (IndexExists(connection, transaction, indexName) || !TableExists(connection, transaction, tableName))
        {
            return;
        }

        // A single missing column skips the whole index rather than building it on the remaining
        // columns.
        if (columns.Any(column => !ColumnExists(connection, transaction, tableName, column)))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Example: unique=true, WELMEDEX_HR_SCHEDULE, USERID and WORK_DATE gives CREATE UNIQUE
        // INDEX UX_HR_SCHED_USER_DATE ON WELMEDEX_HR_SCHEDULE (USERID, WORK_DATE).
        command.CommandText = $"CREATE {(unique ? "UNIQUE " : string.Empty)}INDEX {indexName} ON {tableName} ({string.Join(", ", columns)})";
        command.ExecuteNonQuery();
    }

    private static void EnsureColumn(FbConnection connection, FbTransaction transaction, string tableName, string columnName, string columnDefinition)
    {
        // A missing table is skipped, not created; an existing column keeps whatever type it
        // already has, even if columnDefinition differs.
        if (!TableExists(connection, transaction, tableName) || ColumnExists(connection, transaction, tableName, columnName))
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Example: ALTER TABLE DDONVITINH ADD ALLOW_DECIMAL_QTY INTEGER DEFAULT 0.
        command.CommandText = $"ALTER TABLE {tableName} ADD {columnName} {columnDefinition}";
        command.ExecuteNonQuery();
    }

    private static void SeedDecimalQuantityUnits(FbConnection connection, FbTransaction transaction)
    {
        // Checked again here because this runs after the schema commit, in a fresh transaction.
        if (!TableExists(connection, transaction, "DDONVITINH") ||
            !ColumnExists(connection, transaction, "DDONVITINH", "ALLOW_DECIMAL_QTY"))
        {
            return;
        }

        // The first of these columns that exists is taken as the unit name; if none exists, no row
        // is updated.
        string? nameColumn = new[] { "TENDONVITINH", "TENDONVI", "TEN", "NAME" }
            .FirstOrDefault(column => ColumnExists(connection, transaction, "DDONVITINH", column));
        if (nameColumn is null)
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only rows still at 0 or NULL are switched to 1, so a unit already set to 1 is not
        // rewritten. Example: a unit named ' KG ' trims and lowers to 'kg' and is updated; a unit
        // named 'box' stays at 0.
        command.CommandText = $"""
            UPDATE DDONVITINH
            SET ALLOW_DECIMAL_QTY = 1
            WHERE COALESCE(ALLOW_DECIMAL_QTY, 0) = 0
              AND LOWER(TRIM({nameColumn})) IN ('kg', 'g', 'gram', 'gr', 'l', 'lit', 'liter', 'litre', 'ml')
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Any row at all, under any key, counts as already seeded; existing keys are neither merged
    /// nor overwritten.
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
                // Ends the read-only transaction before the early return.
                transaction.Commit();
                return;
            }
        }

        // The local date, formatted as year-month-day with hyphens, goes into both INSTALL_DATE
        // and LAST_RUN; DAYS_USED starts as the string 0.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        var seed = new[]
        {
            ("INSTALL_DATE", today),
            ("LAST_RUN", today),
            ("DAYS_USED", "0"),
        };

        // All three inserts share one transaction and are committed only after all of them
        // succeed; if one throws, the commit is never reached.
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

    /// <summary>
    /// RDB$RELATIONS lists tables and views, so a view with the given name also counts as present;
    /// the system-flag filter leaves out system relations. Names are upper-cased because unquoted
    /// identifiers are stored in upper case, so a lowercase argument still matches.
    /// </summary>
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
        // Passed as Char because the RDB$ name columns are fixed-width CHAR, padded with spaces.
        command.Parameters.Add("@name", FbDbType.Char).Value = tableName.ToUpperInvariant();
        return command.ExecuteScalar() != null;
    }

    /// <summary>
    /// Unlike TableExists, this does not filter on the system flag; it asks only whether the named
    /// relation has a field with that name, and gives false when the table is missing.
    /// </summary>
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
    /// The caller owns the returned open connection; Ensure(string) disposes it through its using
    /// declaration.
    /// </summary>
    private static FbConnection OpenServer(string path)
    {
        var connection = new FbConnection(BuildServerConnectionString(path));
        connection.Open();
        return connection;
    }

    private static string BuildServerConnectionString(string path)
    {
        // Host, user and password come from WELMEDEX_FIREBIRD_* environment variables with fixed
        // fallbacks, and the port from GetPort; ServerType Default connects to a Firebird server
        // rather than an embedded engine, and UTF8 is the connection character set.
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

    private static string GetSetting(string key, string fallback)
    {
        // A variable that is unset, empty or whitespace counts as absent; any other value is
        // trimmed before use.
        string? value = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// An unset variable hands null to TryParse, which fails, so it takes the fallback as well.
    /// </summary>
    private static int GetPort()
    {
        // A non-numeric, zero or negative WELMEDEX_FIREBIRD_PORT falls back to 3050.
        return int.TryParse(Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PORT"), out int port) && port > 0
            ? port
            : 3050;
    }
}
