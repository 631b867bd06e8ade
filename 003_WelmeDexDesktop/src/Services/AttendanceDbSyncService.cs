/*
 * Saves data read from an attendance clock into a Firebird database and reads the stored punches
 * back. SyncAsync first writes the single configuration row. It then writes each device user, with
 * their finger templates, by trying an UPDATE and falling back to an INSERT. Next it loads the
 * device-to-employee mapping once and inserts each punch in the time window that is not already
 * stored. LoadDailySummariesAsync builds on LoadStoredLogsAsync, and every public method runs its
 * blocking database work inside Task.Run on a connection from OpenConnection.
 */
using WelmeDex.Infrastructure.Data;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Writes clock settings, staff, finger templates and punches to the WelmeDex database, and reads
/// punches back as raw rows or daily summaries. Each public write runs in one transaction, so a
/// failure leaves nothing half-written.
/// </summary>
public sealed class AttendanceDbSyncService
{
    /// <summary>
    /// Every config save uses this fixed key, so the class only ever writes one row of
    /// WELMEDEX_HR_DEVICE_CONFIG.
    /// </summary>
    private const string DefaultConfigId = "DEFAULT";

    /// <summary>
    /// Writes only the clock settings, in the same update-then-insert way that SyncAsync uses for
    /// its first step.
    /// </summary>
    public Task SaveDeviceConfigAsync(AttendanceDeviceSettings settings)
        => Task.Run(() =>
        {
            using var conn = OpenConnection();
            using var tx = conn.BeginTransaction();
            try
            {
                UpsertDeviceConfig(conn, tx, settings);
                tx.Commit();
            }
            catch
            {
                // The rollback runs before the bare throw, so the caller still receives the
                // original exception with its stack trace.
                tx.Rollback();
                throw;
            }
        });

    /// <summary>
    /// The half-open window [from, toExclusive) filters punches only; every user in deviceUsers is
    /// written whatever their punch times.
    /// </summary>
    public Task<AttendanceDatabaseSyncResult> SyncAsync(
        AttendanceDeviceSettings settings,
        IReadOnlyList<AttendanceDeviceUser> deviceUsers,
        IReadOnlyList<AttendanceDeviceLog> deviceLogs,
        DateTime from,
        DateTime toExclusive)
        => Task.Run(() =>
        {
            using var conn = OpenConnection();
            using var tx = conn.BeginTransaction();
            try
            {
                // The config is written inside the same transaction, so a failure on any user or
                // log later in the batch also undoes this config write.
                UpsertDeviceConfig(conn, tx, settings);
                var upsertedUsers = 0;
                foreach (var deviceUser in deviceUsers)
                {
                    // Each list entry counts as upserted whether it updated or inserted a row; two
                    // entries with the same enroll number hit the same row and are counted twice.
                    UpsertDeviceUser(conn, tx, settings.MachineNumber, deviceUser);
                    upsertedUsers++;
                }

                // Mappings are read once for the whole batch, inside the transaction, so each
                // punch's USERID lookup is a dictionary hit rather than a query.
                var mappings = ReadEmployeeMappings(conn, tx);
                var insertedLogs = 0;
                var skippedLogs = 0;
                foreach (var log in deviceLogs)
                {
                    // A punch with no time is counted as skipped, unlike an out-of-window punch
                    // below.
                    if (!log.LogTime.HasValue)
                    {
                        skippedLogs++;
                        continue;
                    }

                    var punchTime = log.LogTime.Value;
                    // Out-of-window punches are dropped without being counted, so InsertedLogs +
                    // SkippedLogs can be less than deviceLogs.Count. For example, with from = 1
                    // Jan 00:00 and toExclusive = 2 Jan 00:00, a punch at exactly 2 Jan 00:00 is
                    // dropped.
                    if (punchTime < from || punchTime >= toExclusive)
                        continue;

                    // The enroll number is formatted the same invariant way as in
                    // UpsertDeviceUser, so log rows and user rows share the same DEVICE_USER_ID
                    // text.
                    var deviceUserId = log.EnrollNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Duplicates are matched on user id plus exact timestamp. Because the check
                    // runs in the same transaction as earlier inserts, a punch repeated within one
                    // batch is inserted once and then counted as skipped.
                    if (LogExists(conn, tx, deviceUserId, punchTime))
                    {
                        skippedLogs++;
                        continue;
                    }

                    InsertLog(conn, tx, deviceUserId, punchTime, log, mappings);
                    insertedLogs++;
                }

                tx.Commit();
                return new AttendanceDatabaseSyncResult(upsertedUsers, insertedLogs, skippedLogs);
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        });

    public Task<IReadOnlyList<AttendanceStoredLogRecord>> LoadStoredLogsAsync(DateTime from, DateTime toExclusive)
        => Task.Run<IReadOnlyList<AttendanceStoredLogRecord>>(() =>
        {
            using var conn = OpenConnection();
            using var command = conn.CreateCommand();
            // The LEFT JOIN keeps punches whose device user has no stored row; their name comes
            // back as an empty string. Rows are ordered newest first, then by user id.
            command.CommandText = @"SELECT l.DEVICE_USER_ID,
       COALESCE(u.DEVICE_USER_NAME, ''),
       l.PUNCH_TIME,
       l.PUNCH_DIR,
       l.VERIFY_MODE,
       l.IN_OUT_MODE,
       l.EVENT_CODE,
       l.SOURCE
FROM WELMEDEX_HR_ATTENDANCE_LOG l
LEFT JOIN WELMEDEX_HR_DEVICE_USER u
  ON u.DEVICE_USER_ID = l.DEVICE_USER_ID
WHERE l.PUNCH_TIME >= @fromTime
  AND l.PUNCH_TIME < @toTime
ORDER BY l.PUNCH_TIME DESC, l.DEVICE_USER_ID";
            command.Parameters.Add("@fromTime", FbDbType.TimeStamp).Value = from;
            command.Parameters.Add("@toTime", FbDbType.TimeStamp).Value = toExclusive;

            var rows = new List<AttendanceStoredLogRecord>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Null columns get defaults: PUNCH_DIR becomes 2, the same value InsertLog writes,
                // while the mode and event columns become 0 and the text columns become empty.
                // PUNCH_TIME is read with no null check.
                rows.Add(new AttendanceStoredLogRecord(
                    reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                    reader.GetDateTime(2),
                    reader.IsDBNull(3) ? 2 : Convert.ToInt32(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture),
                    reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4), System.Globalization.CultureInfo.InvariantCulture),
                    reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5), System.Globalization.CultureInfo.InvariantCulture),
                    reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6), System.Globalization.CultureInfo.InvariantCulture),
                    reader.IsDBNull(7) ? string.Empty : reader.GetString(7).Trim()));
            }

            return rows;
        });

    public async Task<IReadOnlyList<AttendanceDailySummaryRecord>> LoadDailySummariesAsync(DateTime from, DateTime toExclusive)
    {
        var logs = await LoadStoredLogsAsync(from, toExclusive);
        // Days are calendar dates of PunchTime, so a shift that crosses midnight splits into two
        // summary rows. Each group holds at least one punch, which makes First() below safe.
        return logs.GroupBy(log => new { log.DeviceUserId, log.DeviceUserName, WorkDate = log.PunchTime.Date })
            .Select(group =>
            {
                var ordered = group.OrderBy(log => log.PunchTime).ToList();
                // firstIn is the earliest punch of the day. lastOut is set only when there are two
                // or more punches, so a single punch gives a null lastOut and 0 minutes.
                var firstIn = ordered.First().PunchTime;
                DateTime? lastOut = ordered.Count > 1 ? ordered.Last().PunchTime : null;
                // Minutes are the span from first to last punch, rounded to nearest. For example,
                // 08:00:00 to 17:29:40 is 569.67 minutes, which is stored as 570. Breaks between
                // the middle punches are not subtracted.
                var workMinutes = lastOut.HasValue
                    ? Math.Max(0, (int)Math.Round((lastOut.Value - firstIn).TotalMinutes))
                    : 0;

                return new AttendanceDailySummaryRecord(
                    group.Key.DeviceUserId,
                    group.Key.DeviceUserName,
                    group.Key.WorkDate,
                    firstIn,
                    lastOut,
                    workMinutes,
                    ordered.Count);
            })
            .OrderByDescending(row => row.WorkDate)
            .ThenBy(row => row.DeviceUserId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The method throws InvalidOperationException when the session has no database path or the
    /// file does not exist. Before connecting, it calls DatabaseRuntimeMigrator.Ensure on every
    /// use. Callers use the returned connection straight away, without calling Open themselves.
    /// </summary>
    private static FbConnection OpenConnection()
    {
        var dbPath = UserSession.Instance.DatabasePath;
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
            throw new InvalidOperationException("Chưa mở DB WelmeDex nên không thể lưu dữ liệu chấm công.");
        DatabaseRuntimeMigrator.Ensure(dbPath, true);
        var factory = new DbConnectionFactory(dbPath);
        return factory.CreateConnection();
    }

    /// <summary>
    /// The UPDATE runs first, and the INSERT runs only when no row matched. Both commands are bound
    /// to the caller's transaction, so they see and roll back together with the rest of the batch.
    /// </summary>
    private static void UpsertDeviceConfig(FbConnection conn, FbTransaction tx, AttendanceDeviceSettings settings)
    {
        using (var command = conn.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = @"UPDATE WELMEDEX_HR_DEVICE_CONFIG
SET SDK_DIRECTORY = @sdk,
    IP_ADDRESS = @ip,
    PORT = @port,
    MACHINE_ID = @machineId,
    COMM_KEY = @commKey,
    TIMEMODIFIED = CURRENT_TIMESTAMP
WHERE CONFIG_ID = @id";
            AddDeviceConfigParameters(command, settings);
            if (command.ExecuteNonQuery() > 0)
                return;
        }

        // An INSERT is reached only when no DEFAULT row exists yet, which in practice means the
        // first save against a fresh database.
        using (var insert = conn.CreateCommand())
        {
            insert.Transaction = tx;
            insert.CommandText = @"INSERT INTO WELMEDEX_HR_DEVICE_CONFIG
    (CONFIG_ID, SDK_DIRECTORY, IP_ADDRESS, PORT, MACHINE_ID, COMM_KEY, TIMECREATED)
VALUES
    (@id, @sdk, @ip, @port, @machineId, @commKey, CURRENT_TIMESTAMP)";
            AddDeviceConfigParameters(insert, settings);
            insert.ExecuteNonQuery();
        }
    }

    private static void AddDeviceConfigParameters(FbCommand command, AttendanceDeviceSettings settings)
    {
        command.Parameters.Add("@id", FbDbType.VarChar).Value = DefaultConfigId;
        // A blank SDK directory is stored as NULL rather than as an empty string; the IP address
        // is trimmed.
        command.Parameters.Add("@sdk", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(settings.SdkDirectory)
            ? DBNull.Value
            : settings.SdkDirectory.Trim();
        command.Parameters.Add("@ip", FbDbType.VarChar).Value = settings.IpAddress.Trim();
        command.Parameters.Add("@port", FbDbType.Integer).Value = settings.Port;
        command.Parameters.Add("@machineId", FbDbType.Integer).Value = settings.MachineNumber;
        command.Parameters.Add("@commKey", FbDbType.Integer).Value = settings.CommKey;
    }

    /// <summary>
    /// The device user id is the enroll number as invariant text, for example enroll 42 becomes
    /// "42". Fingerprint templates are written after the user row on both the update and the insert
    /// path.
    /// </summary>
    private static void UpsertDeviceUser(FbConnection conn, FbTransaction tx, int machineId, AttendanceDeviceUser user)
    {
        var deviceUserId = user.EnrollNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var update = conn.CreateCommand();
        update.Transaction = tx;
        update.CommandText = @"UPDATE WELMEDEX_HR_DEVICE_USER
SET DEVICE_USER_NAME = @name,
    MACHINE_ID = @machineId,
    ENROLL_MACHINE_NUMBER = @enrollMachine,
    BACKUP_NUMBER = @backup,
    PRIVILEGE = @privilege,
    ENABLED = @enabled,
    FINGERPRINT_COUNT = @fingerprintCount,
    FINGERPRINT_INDEXES = @fingerprintIndexes,
    LAST_SYNC_AT = CURRENT_TIMESTAMP,
    TIMEMODIFIED = CURRENT_TIMESTAMP
WHERE DEVICE_USER_ID = @deviceUserId";
        AddDeviceUserParameters(update, deviceUserId, machineId, user);
        if (update.ExecuteNonQuery() > 0)
        {
            UpsertFingerprintTemplates(conn, tx, deviceUserId, user.Fingerprints);
            return;
        }

        using var insert = conn.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = @"INSERT INTO WELMEDEX_HR_DEVICE_USER
    (DEVICE_USER_ID, DEVICE_USER_NAME, MACHINE_ID, ENROLL_MACHINE_NUMBER, BACKUP_NUMBER,
     PRIVILEGE, ENABLED, FINGERPRINT_COUNT, FINGERPRINT_INDEXES, LAST_SYNC_AT, TIMECREATED)
VALUES
    (@deviceUserId, @name, @machineId, @enrollMachine, @backup,
     @privilege, @enabled, @fingerprintCount, @fingerprintIndexes, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
        AddDeviceUserParameters(insert, deviceUserId, machineId, user);
        insert.ExecuteNonQuery();
        UpsertFingerprintTemplates(conn, tx, deviceUserId, user.Fingerprints);
    }

    private static void AddDeviceUserParameters(FbCommand command, string deviceUserId, int machineId, AttendanceDeviceUser user)
    {
        command.Parameters.Add("@deviceUserId", FbDbType.VarChar).Value = deviceUserId;
        // A blank name, or blank finger indexes, is stored as NULL; non-blank values are trimmed.
        command.Parameters.Add("@name", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(user.Name)
            ? DBNull.Value
            : user.Name.Trim();
        command.Parameters.Add("@machineId", FbDbType.Integer).Value = machineId;
        command.Parameters.Add("@enrollMachine", FbDbType.Integer).Value = user.EnrollMachineNumber;
        command.Parameters.Add("@backup", FbDbType.Integer).Value = user.BackupNumber;
        command.Parameters.Add("@privilege", FbDbType.Integer).Value = user.Privilege;
        // The boolean is stored as a SMALLINT 1 or 0.
        command.Parameters.Add("@enabled", FbDbType.SmallInt).Value = user.Enabled ? 1 : 0;
        command.Parameters.Add("@fingerprintCount", FbDbType.Integer).Value = user.FingerprintCount;
        command.Parameters.Add("@fingerprintIndexes", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(user.FingerprintIndexes)
            ? DBNull.Value
            : user.FingerprintIndexes.Trim();
    }

    /// <summary>
    /// Each template is upserted by (DEVICE_USER_ID, FINGER_INDEX). Templates that are stored but
    /// absent from the list are left untouched, so an empty list changes nothing.
    /// </summary>
    private static void UpsertFingerprintTemplates(
        FbConnection conn,
        FbTransaction tx,
        string deviceUserId,
        IReadOnlyList<AttendanceFingerprintTemplate> templates)
    {
        if (templates.Count == 0)
            return;

        foreach (var template in templates)
        {
            // A negative finger index or a blank template is ignored rather than written.
            if (template.FingerIndex < 0 || string.IsNullOrWhiteSpace(template.Template))
                continue;

            using var update = conn.CreateCommand();
            update.Transaction = tx;
            update.CommandText = @"UPDATE WELMEDEX_HR_FINGERPRINT_TEMPLATE
SET TEMPLATE = @template,
    LAST_SYNC_AT = CURRENT_TIMESTAMP,
    TIMEMODIFIED = CURRENT_TIMESTAMP
WHERE DEVICE_USER_ID = @deviceUserId
  AND FINGER_INDEX = @fingerIndex";
            AddFingerprintTemplateParameters(update, deviceUserId, template);
            if (update.ExecuteNonQuery() > 0)
                continue;

            using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = @"INSERT INTO WELMEDEX_HR_FINGERPRINT_TEMPLATE
    (TEMPLATE_ID, DEVICE_USER_ID, FINGER_INDEX, TEMPLATE, LAST_SYNC_AT, TIMECREATED)
VALUES
    (@templateId, @deviceUserId, @fingerIndex, @template, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
            AddFingerprintTemplateParameters(insert, deviceUserId, template);
            insert.ExecuteNonQuery();
        }
    }

    private static void AddFingerprintTemplateParameters(FbCommand command, string deviceUserId, AttendanceFingerprintTemplate template)
    {
        // The template id joins the user id and the finger index, so enroll 42, finger 6 gives
        // "42:6".
        command.Parameters.Add("@templateId", FbDbType.VarChar).Value = deviceUserId + ":" + template.FingerIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        command.Parameters.Add("@deviceUserId", FbDbType.VarChar).Value = deviceUserId;
        command.Parameters.Add("@fingerIndex", FbDbType.Integer).Value = template.FingerIndex;
        // The template text is trimmed before it is stored.
        command.Parameters.Add("@template", FbDbType.Text).Value = template.Template.Trim();
    }

    /// <summary>
    /// The lookup ignores case, and a later row with the same device id overwrites an earlier one.
    /// Rows where either id is blank after trimming are dropped.
    /// </summary>
    private static Dictionary<string, string> ReadEmployeeMappings(FbConnection conn, FbTransaction tx)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = @"SELECT DEVICE_USER_ID, USERID
FROM WELMEDEX_HR_EMPLOYEE_CONFIG
WHERE DEVICE_USER_ID IS NOT NULL";
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var deviceUserId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
            var userId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
            if (!string.IsNullOrWhiteSpace(deviceUserId) && !string.IsNullOrWhiteSpace(userId))
                mappings[deviceUserId] = userId;
        }

        return mappings;
    }

    /// <summary>
    /// SELECT FIRST 1 1 returns a row only on a match, so ExecuteScalar yields null when no punch
    /// exists.
    /// </summary>
    private static bool LogExists(FbConnection conn, FbTransaction tx, string deviceUserId, DateTime punchTime)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = @"SELECT FIRST 1 1
FROM WELMEDEX_HR_ATTENDANCE_LOG
WHERE DEVICE_USER_ID = @deviceUserId
  AND PUNCH_TIME = @punchTime";
        command.Parameters.Add("@deviceUserId", FbDbType.VarChar).Value = deviceUserId;
        command.Parameters.Add("@punchTime", FbDbType.TimeStamp).Value = punchTime;
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Each stored punch gets a fresh GUID id. Its USERID is the mapped employee, or NULL when the
    /// device user is unmapped, and its SOURCE is the literal 'device'.
    /// </summary>
    private static void InsertLog(
        FbConnection conn,
        FbTransaction tx,
        string deviceUserId,
        DateTime punchTime,
        AttendanceDeviceLog log,
        IReadOnlyDictionary<string, string> mappings)
    {
        using var command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = @"INSERT INTO WELMEDEX_HR_ATTENDANCE_LOG
    (LOG_ID, DEVICE_USER_ID, USERID, PUNCH_TIME, PUNCH_DIR,
     VERIFY_MODE, IN_OUT_MODE, EVENT_CODE, SOURCE, TIMECREATED)
VALUES
    (@logId, @deviceUserId, @userId, @punchTime, @punchDir,
     @verifyMode, @inOutMode, @eventCode, 'device', CURRENT_TIMESTAMP)";
        command.Parameters.Add("@logId", FbDbType.VarChar).Value = Guid.NewGuid().ToString();
        command.Parameters.Add("@deviceUserId", FbDbType.VarChar).Value = deviceUserId;
        command.Parameters.Add("@userId", FbDbType.VarChar).Value = mappings.TryGetValue(deviceUserId, out var userId)
            ? userId
            : DBNull.Value;
        command.Parameters.Add("@punchTime", FbDbType.TimeStamp).Value = punchTime;
        // Every device punch is written with direction 2, the same default that
        // LoadStoredLogsAsync uses for a null PUNCH_DIR.
        command.Parameters.Add("@punchDir", FbDbType.SmallInt).Value = 2;
        command.Parameters.Add("@verifyMode", FbDbType.Integer).Value = log.VerifyMode;
        command.Parameters.Add("@inOutMode", FbDbType.Integer).Value = log.InOutMode;
        command.Parameters.Add("@eventCode", FbDbType.Integer).Value = log.EventCode;
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// These are the counts returned by SyncAsync. SkippedLogs covers punches with no time plus punches
/// already stored; out-of-window punches are in neither count.
/// </summary>
public sealed record AttendanceDatabaseSyncResult(
    int UpsertedUsers,
    int InsertedLogs,
    int SkippedLogs);
