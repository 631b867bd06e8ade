/*
 * Stores and reads HR data in a Firebird database: work shifts, employees, per-day schedules,
 * device-user mappings and per-employee pay settings. It also derives daily attendance rows from
 * punch logs and monthly salary rows from those days. Each public method opens its own connection
 * through OpenConnection and disposes it before returning. Most writes update first and insert
 * only when no row matched, inside one transaction that is rolled back and rethrown on any
 * exception. Data flows in order: MapDeviceUser stamps USERID onto punch logs,
 * RecomputeAttendanceDays turns mapped logs into WELMEDEX_HR_ATTENDANCE_DAY rows, and
 * ComputeMonthlySalary totals those rows per user into WELMEDEX_HR_SALARY_RECORD, leaving
 * hand-adjusted days and finalized salary rows untouched.
 */
using System.IO;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Keeps only the database path and no connection or cache between calls, so every method sees the
/// current database contents and one instance can serve many calls.
/// </summary>
public sealed class HrDataService
{
    private readonly string _databasePath;

    /// <summary>
    /// The path is not checked here; a blank or missing file surfaces only on the first call, as
    /// the InvalidOperationException thrown by OpenConnection.
    /// </summary>
    public HrDataService(string databasePath)
    {
        _databasePath = databasePath;
    }

    // ca lam ---------------------------------------------------------------

    public IReadOnlyList<HrWorkShiftRecord> GetShifts()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Because of STATUS DESC, active shifts (STATUS 1) sort ahead of disabled ones (STATUS 0),
        // then by start time and name.
        cmd.CommandText = """
SELECT SHIFT_ID, SHIFT_NAME, START_TIME, END_TIME, BREAK_MINS, STATUS
FROM WELMEDEX_HR_WORK_SHIFT
ORDER BY STATUS DESC, START_TIME, SHIFT_NAME
""";
        var list = new List<HrWorkShiftRecord>();
        using var reader = cmd.ExecuteReader();
        // Ids and names are trimmed so padded values compare equal to user input; times go through
        // ToTimeSpan because the provider may hand back either TimeSpan or DateTime; IsActive is
        // true only when STATUS is exactly 1.
        while (reader.Read())
            list.Add(new HrWorkShiftRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                ToTimeSpan(reader.GetValue(2)),
                ToTimeSpan(reader.GetValue(3)),
                ToInt(reader.GetValue(4)),
                ToInt(reader.GetValue(5)) == 1));
        return list;
    }

    /// <summary>
    /// Returns the normalized copy that was written, so a caller that passed a blank id learns the
    /// generated one.
    /// </summary>
    public HrWorkShiftRecord SaveShift(HrWorkShiftRecord shift)
    {
        // Normalizes before any connection is opened: a blank id becomes a new GUID in its
        // hyphenated default format, a blank name throws, and a negative break is clamped, e.g.
        // -15 becomes 0. Start and end times are stored as given.
        var clean = shift with
        {
            ShiftId = string.IsNullOrWhiteSpace(shift.ShiftId) ? Guid.NewGuid().ToString() : shift.ShiftId.Trim(),
            ShiftName = Required(shift.ShiftName, "Tên ca không được để trống."),
            BreakMins = Math.Max(0, shift.BreakMins)
        };
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            using var updateCmd = conn.CreateCommand();
            updateCmd.Transaction = tx;
            updateCmd.CommandText = """
UPDATE WELMEDEX_HR_WORK_SHIFT
SET SHIFT_NAME=@name, START_TIME=@start, END_TIME=@end, BREAK_MINS=@break, STATUS=@status
WHERE SHIFT_ID=@id
""";
            AddShiftParams(updateCmd, clean);
            // Zero rows updated means no shift has this id, so the same six parameters are reused
            // for an insert; TIMECREATED is set only on that insert path.
            if (updateCmd.ExecuteNonQuery() == 0)
            {
                using var insertCmd = conn.CreateCommand();
                insertCmd.Transaction = tx;
                insertCmd.CommandText = """
INSERT INTO WELMEDEX_HR_WORK_SHIFT
    (SHIFT_ID, SHIFT_NAME, START_TIME, END_TIME, BREAK_MINS, STATUS, TIMECREATED)
VALUES (@id, @name, @start, @end, @break, @status, CURRENT_TIMESTAMP)
""";
                AddShiftParams(insertCmd, clean);
                insertCmd.ExecuteNonQuery();
            }
            tx.Commit();
            return clean;
        }
        catch
        {
            // Rollback runs before the bare rethrow, so nothing partial is committed and the
            // caller still gets the original exception and stack.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Disables by setting STATUS 0 instead of deleting the row; ReadShiftMap loads shifts
    /// regardless of status, so schedules and configs that name this shift still resolve during
    /// recompute. A blank id returns silently and an unknown id updates nothing.
    /// </summary>
    public void DisableShift(string shiftId)
    {
        if (string.IsNullOrWhiteSpace(shiftId))
            return;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE WELMEDEX_HR_WORK_SHIFT SET STATUS=0 WHERE SHIFT_ID=@id";
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = shiftId.Trim();
        cmd.ExecuteNonQuery();
    }

    // nhan vien ------------------------------------------------------------

    public IReadOnlyList<HrEmployeeRecord> GetEmployees()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // COALESCE turns NULL code, phone and note into empty strings so GetString never meets
        // DBNull; active employees sort first, then by name and code.
        cmd.CommandText = """
SELECT HR_EMPLOYEE_ID, COALESCE(EMPLOYEE_CODE, ''), DISPLAY_NAME,
       COALESCE(PHONE, ''), COALESCE(NOTE, ''), STATUS
FROM WELMEDEX_HR_EMPLOYEE
ORDER BY STATUS DESC, DISPLAY_NAME, EMPLOYEE_CODE
""";
        var list = new List<HrEmployeeRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new HrEmployeeRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                reader.GetString(2).Trim(),
                reader.GetString(3).Trim(),
                reader.GetString(4).Trim(),
                ToInt(reader.GetValue(5)) == 1));
        return list;
    }

    public HrEmployeeRecord SaveEmployee(HrEmployeeRecord employee)
    {
        // A blank id becomes a 32-character hex GUID (format "N"), unlike the hyphenated ids of
        // shifts and schedules; a blank display name throws before the database is touched.
        var clean = employee with
        {
            EmployeeId = string.IsNullOrWhiteSpace(employee.EmployeeId) ? Guid.NewGuid().ToString("N") : employee.EmployeeId.Trim(),
            EmployeeCode = employee.EmployeeCode.Trim(),
            DisplayName = Required(employee.DisplayName, "Chưa nhập tên nhân viên.")
        };

        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            using var updateCmd = conn.CreateCommand();
            updateCmd.Transaction = tx;
            updateCmd.CommandText = """
UPDATE WELMEDEX_HR_EMPLOYEE
SET EMPLOYEE_CODE=@code,
    DISPLAY_NAME=@displayName,
    PHONE=@phone,
    NOTE=@note,
    STATUS=@status,
    TIMEMODIFIED=CURRENT_TIMESTAMP
WHERE HR_EMPLOYEE_ID=@employeeId
""";
            // AddEmployeeRecordParams checks id and name again and stores blank code, phone and
            // note as NULL, which GetEmployees turns back into empty strings.
            AddEmployeeRecordParams(updateCmd, clean);
            var changed = updateCmd.ExecuteNonQuery();
            // TIMEMODIFIED is stamped only on the update path and TIMECREATED only on the insert
            // path.
            if (changed == 0)
            {
                using var insertCmd = conn.CreateCommand();
                insertCmd.Transaction = tx;
                insertCmd.CommandText = """
INSERT INTO WELMEDEX_HR_EMPLOYEE
    (HR_EMPLOYEE_ID, EMPLOYEE_CODE, DISPLAY_NAME, PHONE, NOTE, STATUS, TIMECREATED)
VALUES
    (@employeeId, @code, @displayName, @phone, @note, @status, CURRENT_TIMESTAMP)
""";
                AddEmployeeRecordParams(insertCmd, clean);
                insertCmd.ExecuteNonQuery();
            }

            tx.Commit();
            return clean;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // lich lam -------------------------------------------------------------

    public IReadOnlyList<HrScheduleRecord> GetSchedules(DateTime fromDate, DateTime toDate)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Both bounds are inclusive whole days because the parameters are truncated with .Date, so
        // a range from day 1 to day 5 returns schedules on five days.
        cmd.CommandText = """
SELECT SCHEDULE_ID, USERID, SHIFT_ID, WORK_DATE, COALESCE(NOTE, '')
FROM WELMEDEX_HR_SCHEDULE
WHERE WORK_DATE >= @fromDate AND WORK_DATE <= @toDate
ORDER BY WORK_DATE DESC, USERID
""";
        cmd.Parameters.Add("@fromDate", FbDbType.Date).Value = fromDate.Date;
        cmd.Parameters.Add("@toDate", FbDbType.Date).Value = toDate.Date;
        var list = new List<HrScheduleRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new HrScheduleRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                reader.GetString(2).Trim(),
                reader.GetDateTime(3).Date,
                reader.GetString(4).Trim()));
        return list;
    }

    /// <summary>
    /// Keeps one schedule per (user, date): an existing row for that pair gets the new shift and
    /// note and keeps its SCHEDULE_ID; otherwise a row with a fresh GUID is inserted.
    /// </summary>
    public void SaveSchedule(string userId, DateTime workDate, string shiftId, string note)
    {
        // Both checks run before a connection is opened, so a missing user or shift throws without
        // starting a transaction.
        userId = Required(userId, "Chưa chọn nhân viên.");
        shiftId = Required(shiftId, "Chưa chọn ca làm.");

        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            using var updateCmd = conn.CreateCommand();
            updateCmd.Transaction = tx;
            updateCmd.CommandText = """
UPDATE WELMEDEX_HR_SCHEDULE
SET SHIFT_ID=@shiftId, NOTE=@note
WHERE USERID=@userId AND WORK_DATE=@workDate
""";
            AddScheduleParams(updateCmd, userId, workDate, shiftId, note);
            if (updateCmd.ExecuteNonQuery() == 0)
            {
                using var insertCmd = conn.CreateCommand();
                insertCmd.Transaction = tx;
                insertCmd.CommandText = """
INSERT INTO WELMEDEX_HR_SCHEDULE
    (SCHEDULE_ID, USERID, SHIFT_ID, WORK_DATE, NOTE, TIMECREATED)
VALUES (@id, @userId, @shiftId, @workDate, @note, CURRENT_TIMESTAMP)
""";
                // Only the insert needs @id; the update finds its row by user and date.
                insertCmd.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString();
                AddScheduleParams(insertCmd, userId, workDate, shiftId, note);
                insertCmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Removes every schedule row for that user and date; a blank user returns silently, and a date
    /// with no row deletes nothing without error.
    /// </summary>
    public void DeleteSchedule(string userId, DateTime workDate)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return;

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM WELMEDEX_HR_SCHEDULE WHERE USERID=@userId AND WORK_DATE=@workDate";
        cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId.Trim();
        cmd.Parameters.Add("@workDate", FbDbType.Date).Value = workDate.Date;
        cmd.ExecuteNonQuery();
    }

    // nhan vien -> device --------------------------------------------------

    public IReadOnlyList<HrDeviceUserRecord> GetDeviceUsers()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Name and fingerprint indexes are coalesced to empty strings; MACHINE_ID, PRIVILEGE,
        // ENABLED and FINGERPRINT_COUNT go straight through ToInt and so must not be NULL.
        cmd.CommandText = """
SELECT DEVICE_USER_ID, COALESCE(DEVICE_USER_NAME, ''), MACHINE_ID, PRIVILEGE,
       ENABLED, FINGERPRINT_COUNT, COALESCE(FINGERPRINT_INDEXES, '')
FROM WELMEDEX_HR_DEVICE_USER
ORDER BY DEVICE_USER_ID
""";
        var list = new List<HrDeviceUserRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new HrDeviceUserRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                ToInt(reader.GetValue(2)),
                ToInt(reader.GetValue(3)),
                ToInt(reader.GetValue(4)) == 1,
                ToInt(reader.GetValue(5)),
                reader.GetString(6).Trim()));
        return list;
    }

    public IReadOnlyList<HrEmployeeConfigRecord> GetEmployeeConfigs()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT USERID, DEVICE_USER_ID, SHIFT_ID, SALARY_TYPE, BASE_SALARY,
       SALARY_FACTOR, OT_RATE, STD_DAYS_PER_MONTH, LATE_TOLERANCE_MINS
FROM WELMEDEX_HR_EMPLOYEE_CONFIG
ORDER BY USERID
""";
        var list = new List<HrEmployeeConfigRecord>();
        using var reader = cmd.ExecuteReader();
        // NULL device user and shift become empty strings and a NULL salary factor becomes 1; the
        // other numeric columns use ToInt and ToDecimal, which do not accept DBNull.
        while (reader.Read())
            list.Add(new HrEmployeeConfigRecord(
                reader.GetString(0).Trim(),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim(),
                ToInt(reader.GetValue(3)),
                ToDecimal(reader.GetValue(4)),
                reader.IsDBNull(5) ? 1m : ToDecimal(reader.GetValue(5)),
                ToDecimal(reader.GetValue(6)),
                ToInt(reader.GetValue(7)),
                ToInt(reader.GetValue(8))));
        return list;
    }

    /// <summary>
    /// Links one device user id to one WelmeDex user in a single transaction: detach the device id
    /// from others, upsert this user's config, then re-stamp the existing punch logs.
    /// </summary>
    public void MapDeviceUser(string userId, string deviceUserId)
    {
        userId = Required(userId, "Chưa chọn nhân viên WelmeDex.");
        deviceUserId = Required(deviceUserId, "Chưa chọn nhân viên trên máy chấm công.");

        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            // Clearing the device id from every other user keeps each device id on at most one
            // config row; the current user is excluded so their row is then found by the upsert.
            using (var clearCmd = conn.CreateCommand())
            {
                clearCmd.Transaction = tx;
                clearCmd.CommandText = """
UPDATE WELMEDEX_HR_EMPLOYEE_CONFIG
SET DEVICE_USER_ID=NULL, TIMEMODIFIED=CURRENT_TIMESTAMP
WHERE DEVICE_USER_ID=@deviceUserId AND USERID<>@userId
""";
                clearCmd.Parameters.Add("@deviceUserId", FbDbType.VarChar).Value = deviceUserId;
                clearCmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
                clearCmd.ExecuteNonQuery();
            }

            // With keepSalary the update touches only DEVICE_USER_ID, so an existing config keeps
            // its pay settings. The listed defaults (no shift, type 0, base 0, factor 1, OT 1.5,
            // 26 days, 10 minutes tolerance) are used only when a new config row is inserted.
            UpsertEmployeeConfig(conn, tx, new HrEmployeeConfigRecord(
                userId,
                deviceUserId,
                string.Empty,
                0,
                0,
                1,
                1.5m,
                26,
                10), keepSalary: true);

            // Every log with this device id is given the user, including logs stamped earlier for
            // another user, so RecomputeAttendanceDays, which reads only logs with a USERID,
            // counts past punches as well.
            using (var updateLogCmd = conn.CreateCommand())
            {
                updateLogCmd.Transaction = tx;
                updateLogCmd.CommandText = """
UPDATE WELMEDEX_HR_ATTENDANCE_LOG SET USERID=@userId WHERE DEVICE_USER_ID=@deviceUserId
""";
                updateLogCmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
                updateLogCmd.Parameters.Add("@deviceUserId", FbDbType.VarChar).Value = deviceUserId;
                updateLogCmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Full overwrite: unlike MapDeviceUser it also writes DEVICE_USER_ID, so a config with a blank
    /// DeviceUserId sets the mapping to NULL. A blank UserId throws inside AddEmployeeParams, and
    /// the transaction rolls back.
    /// </summary>
    public void SaveEmployeeSalaryConfig(HrEmployeeConfigRecord config)
    {
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            UpsertEmployeeConfig(conn, tx, config, keepSalary: false);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    public void ClearEmployeeSalaryConfig(string userId)
    {
        // Resets shift, salary type, base salary and factor, but leaves the device mapping, OT
        // rate, standard days and late tolerance as they were. A user with no config row is left
        // with none, because nothing is inserted.
        userId = Required(userId, "Chưa chọn nhân viên.");

        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
UPDATE WELMEDEX_HR_EMPLOYEE_CONFIG
SET SHIFT_ID=NULL,
    SALARY_TYPE=0,
    BASE_SALARY=0,
    SALARY_FACTOR=1,
    TIMEMODIFIED=CURRENT_TIMESTAMP
WHERE USERID=@userId
""";
            cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId.Trim();
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // cham cong -----------------------------------------------------------

    /// <summary>
    /// Tính lại bảng WELMEDEX_HR_ATTENDANCE_DAY từ log đã map trong khoảng ngày.
    /// Mỗi (USERID, ngày) = 1 bản ghi; dữ liệu đã chỉnh tay (IS_ADJUSTED=1) giữ nguyên,
    /// không bị sync ghi đè.
    /// </summary>
    public int RecomputeAttendanceDays(DateTime fromDate, DateTime toDate)
    {
        // toExclusive is the start of the day after toDate, so logs are read over the half-open
        // range [from, toExclusive) and a punch at any time on toDate counts; schedules use toDate
        // as an inclusive date.
        var from = fromDate.Date;
        var toExclusive = toDate.Date.AddDays(1);

        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            // All four reads run on the same connection and transaction as the upserts that
            // follow.
            var shifts = ReadShiftMap(conn, tx);
            var employeeConfigs = ReadEmployeeConfigMap(conn, tx);
            var schedules = ReadScheduleMap(conn, tx, from, toDate);
            var logs = ReadMappedLogs(conn, tx, from, toExclusive);

            // The key set is the union of scheduled days and punched days, so a scheduled day with
            // no punches still gets a row (scored as absent) and a punched day without a schedule
            // also gets one.
            var keys = new HashSet<(string UserId, DateTime WorkDate)>();
            foreach (var schedule in schedules.Values)
                keys.Add((schedule.UserId, schedule.WorkDate));
            foreach (var log in logs)
                keys.Add((log.UserId, log.PunchTime.Date));

            var updated = 0;
            foreach (var key in keys.OrderBy(item => item.WorkDate).ThenBy(item => item.UserId, StringComparer.OrdinalIgnoreCase))
            {
                schedules.TryGetValue(key, out var schedule);
                employeeConfigs.TryGetValue(key.UserId, out var employeeConfig);
                // The shift comes from that day's schedule, else the employee's default shift,
                // else none; a config with no shift already holds an empty string, so the chain
                // ends at empty there.
                var shiftId = schedule?.ShiftId ?? employeeConfig?.ShiftId ?? string.Empty;

                var dayLogs = logs
                    .Where(log => string.Equals(log.UserId, key.UserId, StringComparison.OrdinalIgnoreCase)
                                  && log.PunchTime.Date == key.WorkDate)
                    .OrderBy(log => log.PunchTime)
                    .ToList();

                // The earliest punch is the check-in, and the latest is the check-out only when
                // there are at least two punches; PUNCH_DIR is not looked at. Example: punches
                // 07:55, 12:00 and 17:10 give 555 raw minutes, while a single 08:02 punch gives no
                // check-out and 0 minutes.
                DateTime? firstIn = dayLogs.FirstOrDefault()?.PunchTime;
                DateTime? lastOut = dayLogs.Count > 1 ? dayLogs[^1].PunchTime : null;
                var workMins = firstIn.HasValue && lastOut.HasValue
                    ? Math.Max(0, (int)Math.Round((lastOut.Value - firstIn.Value).TotalMinutes))
                    : 0;

                var lateMins = 0;
                var earlyMins = 0;
                var otMins = 0;

                // Without a resolvable shift, late, early and OT stay 0 and no break is taken off;
                // shifts disabled by DisableShift still resolve here.
                if (!string.IsNullOrWhiteSpace(shiftId) && shifts.TryGetValue(shiftId, out var shift))
                {
                    // The break is taken off the span once, clamped at 0, e.g. 555 - 60 = 495.
                    workMins = Math.Max(0, workMins - shift.BreakMins);
                    // Tolerance falls back to 10 minutes when the user has no config row; it
                    // reduces lateness only, not early leave.
                    var tolerance = employeeConfig?.LateToleranceMins ?? 10;
                    var shiftStart = key.WorkDate.Add(shift.StartTime);
                    var shiftEnd = key.WorkDate.Add(shift.EndTime);
                    // An end at or before the start is moved to the next day, so 22:00–06:00 ends
                    // at 06:00 the following morning; equal start and end makes a 24-hour shift.
                    if (shift.EndTime <= shift.StartTime)
                        shiftEnd = shiftEnd.AddDays(1);

                    // With a punch, lateness is the minutes after the shift start minus tolerance,
                    // e.g. start 08:00, first punch 08:25, tolerance 10 gives 15, and an early
                    // arrival gives 0. With no punch the whole shift minus break counts as late,
                    // e.g. 08:00–17:00 with a 60-minute break gives 480.
                    lateMins = firstIn.HasValue
                        ? Math.Max(0, (int)Math.Round((firstIn.Value - shiftStart).TotalMinutes) - tolerance)
                        : Math.Max(0, (int)Math.Round((shiftEnd - shiftStart).TotalMinutes) - shift.BreakMins);
                    // Early leave and OT need a check-out, and at most one of them is non-zero
                    // because one difference is always zero or negative: with the shift ending at
                    // 17:00, a 17:40 check-out gives OT 40, and 16:30 gives early 30.
                    if (lastOut.HasValue)
                    {
                        earlyMins = Math.Max(0, (int)Math.Round((shiftEnd - lastOut.Value).TotalMinutes));
                        otMins = Math.Max(0, (int)Math.Round((lastOut.Value - shiftEnd).TotalMinutes));
                    }
                }

                // The count includes only rows inserted or updated; days marked IS_ADJUSTED are
                // skipped and not counted.
                if (UpsertAttendanceDay(conn, tx, key.UserId, key.WorkDate, firstIn, lastOut,
                        workMins, lateMins, earlyMins, otMins, shiftId))
                {
                    updated++;
                }
            }

            tx.Commit();
            return updated;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    public IReadOnlyList<HrAttendanceDayRecord> GetAttendanceDays(DateTime fromDate, DateTime toDate)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Both dates are inclusive whole days; NULL FIRST_IN and LAST_OUT stay null, a NULL shift
        // becomes empty, and IsAdjusted is true only for IS_ADJUSTED 1.
        cmd.CommandText = """
SELECT DAY_ID, USERID, WORK_DATE, FIRST_IN, LAST_OUT, WORK_MINS,
       LATE_MINS, EARLY_MINS, OT_MINS, SHIFT_ID, IS_ADJUSTED, COALESCE(NOTE, '')
FROM WELMEDEX_HR_ATTENDANCE_DAY
WHERE WORK_DATE >= @fromDate AND WORK_DATE <= @toDate
ORDER BY WORK_DATE DESC, USERID
""";
        cmd.Parameters.Add("@fromDate", FbDbType.Date).Value = fromDate.Date;
        cmd.Parameters.Add("@toDate", FbDbType.Date).Value = toDate.Date;
        var list = new List<HrAttendanceDayRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new HrAttendanceDayRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                reader.GetDateTime(2).Date,
                reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                ToInt(reader.GetValue(5)),
                ToInt(reader.GetValue(6)),
                ToInt(reader.GetValue(7)),
                ToInt(reader.GetValue(8)),
                reader.IsDBNull(9) ? string.Empty : reader.GetString(9).Trim(),
                ToInt(reader.GetValue(10)) == 1,
                reader.GetString(11).Trim()));
        return list;
    }

    public IReadOnlyList<HrAttendancePresenceRecord> GetAttendancePresence(DateTime fromDate, DateTime toDate)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Works from the raw logs rather than the day table, so it shows who punched even before
        // RecomputeAttendanceDays has run; DISTINCT gives one row per user per day however many
        // punches there are.
        cmd.CommandText = """
SELECT DISTINCT USERID, CAST(PUNCH_TIME AS DATE)
FROM WELMEDEX_HR_ATTENDANCE_LOG
WHERE USERID IS NOT NULL
  AND PUNCH_TIME >= @fromTime
  AND PUNCH_TIME < @toTime
ORDER BY USERID, CAST(PUNCH_TIME AS DATE)
""";
        cmd.Parameters.Add("@fromTime", FbDbType.TimeStamp).Value = fromDate.Date;
        // The upper bound is midnight after toDate and excluded, so punches late on toDate are
        // still included.
        cmd.Parameters.Add("@toTime", FbDbType.TimeStamp).Value = toDate.Date.AddDays(1);
        var list = new List<HrAttendancePresenceRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new HrAttendancePresenceRecord(
                reader.GetString(0).Trim(),
                reader.GetDateTime(1).Date));
        return list;
    }

    // luong -----------------------------------------------------------------

    public IReadOnlyList<HrSalaryRecord> ComputeMonthlySalary(int year, int month)
    {
        // A month outside 1–12 makes the DateTime constructor throw ArgumentOutOfRangeException
        // before any query runs.
        var from = new DateTime(year, month, 1);
        // The month's last day, which GetAttendanceDays treats as inclusive.
        var lastDayOfMonth = from.AddMonths(1).AddDays(-1);

        // Attendance and configs are read on their own connections before the transaction opens.
        // Only users with at least one attendance day in the month get a salary row; users who
        // have a config but no days are skipped.
        var days = GetAttendanceDays(from, lastDayOfMonth);
        // USERID values must be unique ignoring case, or ToDictionary throws ArgumentException.
        var employeeConfigs = GetEmployeeConfigs().ToDictionary(config => config.UserId, StringComparer.OrdinalIgnoreCase);
        var groups = days
            .GroupBy(day => day.UserId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();
        try
        {
            var result = new List<HrSalaryRecord>();
            foreach (var (userId, dayList) in groups)
            {
                employeeConfigs.TryGetValue(userId, out var employeeConfig);
                // A user with days but no config gets the same defaults MapDeviceUser inserts,
                // with base salary 0, so gross pay comes out 0.
                employeeConfig ??= new HrEmployeeConfigRecord(userId, string.Empty, string.Empty, 0, 0, 1, 1.5m, 26, 10);
                // A day with check-in and check-out counts 1, a check-in alone counts 0.5, and an
                // absent day counts 0; e.g. 20 full days, 2 single-punch days and 1 absent day
                // give 21.
                var workDays = dayList.Sum(day => day.FirstIn.HasValue ? (day.LastOut.HasValue ? 1m : 0.5m) : 0m);
                var workMins = dayList.Sum(day => day.WorkMins);
                // Penalty minutes add late and early minutes across the month, and absent
                // scheduled days carry their whole-shift lateness from RecomputeAttendanceDays.
                var penaltyMins = dayList.Sum(day => day.LateMins + day.EarlyMins);
                var otMins = dayList.Sum(day => day.OtMins);
                // The daily rate is the monthly base over standard days, e.g. 5,200,000 / 26 =
                // 200,000; a zero or negative day count gives 0 instead of dividing by zero.
                var dailyRate = employeeConfig.StdDaysPerMonth <= 0 ? 0 : employeeConfig.BaseSalary / employeeConfig.StdDaysPerMonth;
                // The per-minute rate follows the salary type: a daily base (type 1) over an 8-hour
                // day, an hourly base (type 2) over 60 minutes, and otherwise the monthly daily rate
                // over an 8-hour day. Example: 200,000 / 8 / 60 ≈ 416.67 per minute.
                var minuteRate = employeeConfig.SalaryType switch
                {
                    1 => employeeConfig.BaseSalary / 480m,
                    2 => employeeConfig.BaseSalary / 60m,
                    _ => dailyRate <= 0 ? 0 : dailyRate / 8m / 60m,
                };
                decimal gross;
                // Type 1 pays the base per counted day, type 2 pays the base per hour of WorkMins,
                // and any other value pays the derived daily rate per counted day, e.g. 21 ×
                // 200,000 = 4,200,000.
                switch (employeeConfig.SalaryType)
                {
                    case 1:
                        gross = employeeConfig.BaseSalary * workDays;
                        break;
                    case 2:
                        gross = employeeConfig.BaseSalary * (workMins / 60m);
                        break;
                    default:
                        gross = dailyRate * workDays;
                        break;
                }
                // Overtime is paid at the type's minute rate times OtRate. Example: 60 minutes ×
                // 416.67 × 1.5 ≈ 37,500.
                gross += minuteRate * otMins * employeeConfig.OtRate;
                // Rounds to whole currency units with the default decimal midpoint rule (to even)
                // before deductions are worked out.
                gross = Math.Round(gross, 0);
                // Deductions are penalty minutes at the minute rate, e.g. 30 minutes × 416.67 ≈
                // 12,500.
                var deductions = Math.Round(minuteRate * penaltyMins, 0);
                // Net pay is floored at 0 when deductions exceed gross.
                var net = Math.Max(0, gross - deductions);
                // UpsertSalary writes inside this transaction, and a finalized period comes back
                // unchanged in the database.
                result.Add(UpsertSalary(conn, tx, userId, year, month, workDays, workMins, penaltyMins, otMins, gross, deductions, net));
            }

            tx.Commit();
            // Rows are returned sorted by user id, whatever order the grouping produced.
            return result.OrderBy(row => row.UserId, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    public IReadOnlyList<HrSalaryRecord> GetSalaryRecords(int year, int month)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // LATE_MINS holds the combined late and early penalty minutes, because
        // ComputeMonthlySalary passes penaltyMins into that column.
        cmd.CommandText = """
SELECT RECORD_ID, USERID, PERIOD_YEAR, PERIOD_MONTH, WORK_DAYS, WORK_MINS,
       LATE_MINS, OT_MINS, GROSS_SALARY, DEDUCTIONS, NET_SALARY,
       COALESCE(NOTE, ''), STATUS
FROM WELMEDEX_HR_SALARY_RECORD
WHERE PERIOD_YEAR=@year AND PERIOD_MONTH=@month
ORDER BY USERID
""";
        cmd.Parameters.Add("@year", FbDbType.SmallInt).Value = year;
        cmd.Parameters.Add("@month", FbDbType.SmallInt).Value = month;
        return ReadSalaryRecords(cmd);
    }

    // ho tro -----------------------------------------------------------------

    private FbConnection OpenConnection()
    {
        // Each public call checks the path again, so a database file removed after construction
        // fails with this InvalidOperationException rather than a provider error.
        if (string.IsNullOrWhiteSpace(_databasePath) || !File.Exists(_databasePath))
            throw new InvalidOperationException("Chưa mở DB WelmeDex nên không thể xử lý dữ liệu nhân sự.");
        DatabaseRuntimeMigrator.Ensure(_databasePath, true);
        return new DbConnectionFactory(_databasePath).CreateConnection();
    }

    private static void AddShiftParams(FbCommand cmd, HrWorkShiftRecord shift)
    {
        // SaveShift shares this parameter set between its update and its insert, so both
        // statements must keep these six names.
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = shift.ShiftId;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = shift.ShiftName;
        cmd.Parameters.Add("@start", FbDbType.Time).Value = shift.StartTime;
        cmd.Parameters.Add("@end", FbDbType.Time).Value = shift.EndTime;
        cmd.Parameters.Add("@break", FbDbType.SmallInt).Value = shift.BreakMins;
        cmd.Parameters.Add("@status", FbDbType.SmallInt).Value = shift.IsActive ? 1 : 0;
    }

    private static void AddScheduleParams(FbCommand cmd, string userId, DateTime workDate, string shiftId, string note)
    {
        cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId.Trim();
        cmd.Parameters.Add("@shiftId", FbDbType.VarChar).Value = shiftId.Trim();
        cmd.Parameters.Add("@workDate", FbDbType.Date).Value = workDate.Date;
        // A blank note is stored as NULL, which the schedule readers coalesce back to an empty
        // string.
        cmd.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(note) ? DBNull.Value : note.Trim();
    }

    private static void AddEmployeeRecordParams(FbCommand cmd, HrEmployeeRecord employee)
    {
        // Also used by SaveEmployee for both statements; id and name are checked again here, so a
        // record built outside SaveEmployee is still guarded.
        cmd.Parameters.Add("@employeeId", FbDbType.VarChar).Value = Required(employee.EmployeeId, "Chưa có mã nhân viên HR.");
        cmd.Parameters.Add("@code", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(employee.EmployeeCode) ? DBNull.Value : employee.EmployeeCode.Trim();
        cmd.Parameters.Add("@displayName", FbDbType.VarChar).Value = Required(employee.DisplayName, "Chưa nhập tên nhân viên.");
        cmd.Parameters.Add("@phone", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(employee.Phone) ? DBNull.Value : employee.Phone.Trim();
        cmd.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(employee.Note) ? DBNull.Value : employee.Note.Trim();
        cmd.Parameters.Add("@status", FbDbType.SmallInt).Value = employee.IsActive ? 1 : 0;
    }

    private static void UpsertEmployeeConfig(FbConnection conn, FbTransaction tx, HrEmployeeConfigRecord config, bool keepSalary)
    {
        using var updateCmd = conn.CreateCommand();
        updateCmd.Transaction = tx;
        // keepSalary chooses between touching only the device mapping and overwriting every pay
        // field; both statements find the row by USERID.
        updateCmd.CommandText = keepSalary
            ? """
UPDATE WELMEDEX_HR_EMPLOYEE_CONFIG
SET DEVICE_USER_ID=@deviceUserId, TIMEMODIFIED=CURRENT_TIMESTAMP
WHERE USERID=@userId
"""
            : """
UPDATE WELMEDEX_HR_EMPLOYEE_CONFIG
SET DEVICE_USER_ID=@deviceUserId, SALARY_TYPE=@salaryType, BASE_SALARY=@baseSalary,
    SHIFT_ID=@shiftId, SALARY_FACTOR=@salaryFactor, OT_RATE=@otRate,
    STD_DAYS_PER_MONTH=@stdDays, LATE_TOLERANCE_MINS=@lateTolerance,
    TIMEMODIFIED=CURRENT_TIMESTAMP
WHERE USERID=@userId
""";
        AddEmployeeParams(updateCmd, config);
        // One or more rows updated means the config exists, so no insert follows.
        if (updateCmd.ExecuteNonQuery() > 0)
            return;

        using var insertCmd = conn.CreateCommand();
        insertCmd.Transaction = tx;
        // The insert always writes every column from the normalized parameters, so a config first
        // created through MapDeviceUser starts with that method's defaults.
        insertCmd.CommandText = """
INSERT INTO WELMEDEX_HR_EMPLOYEE_CONFIG
    (USERID, DEVICE_USER_ID, SHIFT_ID, SALARY_TYPE, BASE_SALARY, SALARY_FACTOR, OT_RATE,
     STD_DAYS_PER_MONTH, LATE_TOLERANCE_MINS, TIMECREATED)
VALUES (@userId, @deviceUserId, @shiftId, @salaryType, @baseSalary, @salaryFactor, @otRate, @stdDays, @lateTolerance, CURRENT_TIMESTAMP)
""";
        AddEmployeeParams(insertCmd, config);
        insertCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Normalizes pay settings: negative base becomes 0, a factor of zero or less becomes 1, an OT
    /// rate of zero or less becomes 1.5, standard days of zero or less become 26, and negative
    /// tolerance becomes 0. SalaryType is stored as given, and values other than 1 and 2 fall into
    /// the monthly branch of ComputeMonthlySalary.
    /// </summary>
    private static void AddEmployeeParams(FbCommand cmd, HrEmployeeConfigRecord config)
    {
        cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = Required(config.UserId, "Chưa chọn nhân viên.");
        cmd.Parameters.Add("@deviceUserId", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(config.DeviceUserId) ? DBNull.Value : config.DeviceUserId.Trim();
        cmd.Parameters.Add("@shiftId", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(config.ShiftId) ? DBNull.Value : config.ShiftId.Trim();
        cmd.Parameters.Add("@salaryType", FbDbType.SmallInt).Value = config.SalaryType;
        cmd.Parameters.Add("@baseSalary", FbDbType.Decimal).Value = Math.Max(0, config.BaseSalary);
        cmd.Parameters.Add("@salaryFactor", FbDbType.Decimal).Value = config.SalaryFactor <= 0 ? 1m : config.SalaryFactor;
        cmd.Parameters.Add("@otRate", FbDbType.Decimal).Value = config.OtRate <= 0 ? 1.5m : config.OtRate;
        cmd.Parameters.Add("@stdDays", FbDbType.SmallInt).Value = config.StdDaysPerMonth <= 0 ? 26 : config.StdDaysPerMonth;
        cmd.Parameters.Add("@lateTolerance", FbDbType.SmallInt).Value = Math.Max(0, config.LateToleranceMins);
    }

    private static Dictionary<string, HrWorkShiftRecord> ReadShiftMap(FbConnection conn, FbTransaction? tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // No STATUS filter, so disabled shifts are in the map as well.
        cmd.CommandText = "SELECT SHIFT_ID, SHIFT_NAME, START_TIME, END_TIME, BREAK_MINS, STATUS FROM WELMEDEX_HR_WORK_SHIFT";
        var map = new Dictionary<string, HrWorkShiftRecord>(StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var shift = new HrWorkShiftRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                ToTimeSpan(reader.GetValue(2)),
                ToTimeSpan(reader.GetValue(3)),
                ToInt(reader.GetValue(4)),
                ToInt(reader.GetValue(5)) == 1);
            // Keys ignore case; a repeated id keeps the last row read.
            map[shift.ShiftId] = shift;
        }

        return map;
    }

    private static Dictionary<string, HrEmployeeConfigRecord> ReadEmployeeConfigMap(FbConnection conn, FbTransaction? tx)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT USERID, DEVICE_USER_ID, SHIFT_ID, SALARY_TYPE, BASE_SALARY, SALARY_FACTOR, OT_RATE, STD_DAYS_PER_MONTH, LATE_TOLERANCE_MINS FROM WELMEDEX_HR_EMPLOYEE_CONFIG";
        var map = new Dictionary<string, HrEmployeeConfigRecord>(StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var config = new HrEmployeeConfigRecord(
                reader.GetString(0).Trim(),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim(),
                ToInt(reader.GetValue(3)),
                ToDecimal(reader.GetValue(4)),
                reader.IsDBNull(5) ? 1m : ToDecimal(reader.GetValue(5)),
                ToDecimal(reader.GetValue(6)),
                ToInt(reader.GetValue(7)),
                ToInt(reader.GetValue(8)));
            // Keyed case-insensitively so lookups by log user ids match regardless of letter case;
            // a repeated user keeps the last row read.
            map[config.UserId] = config;
        }

        return map;
    }

    private static Dictionary<(string UserId, DateTime WorkDate), HrScheduleRecord> ReadScheduleMap(FbConnection conn, FbTransaction? tx, DateTime fromDate, DateTime toDate)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
SELECT SCHEDULE_ID, USERID, SHIFT_ID, WORK_DATE, COALESCE(NOTE, '')
FROM WELMEDEX_HR_SCHEDULE
WHERE WORK_DATE >= @fromDate AND WORK_DATE <= @toDate
""";
        cmd.Parameters.Add("@fromDate", FbDbType.Date).Value = fromDate.Date;
        cmd.Parameters.Add("@toDate", FbDbType.Date).Value = toDate.Date;
        // The tuple key uses default equality, so the user id must match exactly in case, and the
        // date must be at midnight, which .Date ensures on both sides.
        var map = new Dictionary<(string, DateTime), HrScheduleRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var item = new HrScheduleRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                reader.GetString(2).Trim(),
                reader.GetDateTime(3).Date,
                reader.GetString(4).Trim());
            map[(item.UserId, item.WorkDate)] = item;
        }

        return map;
    }

    private static List<HrMappedLogRecord> ReadMappedLogs(FbConnection conn, FbTransaction? tx, DateTime from, DateTime toExclusive)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Only logs already given a USERID by MapDeviceUser are returned, over the half-open range
        // [from, toExclusive).
        cmd.CommandText = """
SELECT USERID, DEVICE_USER_ID, PUNCH_TIME, PUNCH_DIR
FROM WELMEDEX_HR_ATTENDANCE_LOG
WHERE USERID IS NOT NULL AND PUNCH_TIME >= @fromTime AND PUNCH_TIME < @toTime
ORDER BY USERID, PUNCH_TIME
""";
        cmd.Parameters.Add("@fromTime", FbDbType.TimeStamp).Value = from;
        cmd.Parameters.Add("@toTime", FbDbType.TimeStamp).Value = toExclusive;
        var list = new List<HrMappedLogRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new HrMappedLogRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                reader.GetDateTime(2),
                ToInt(reader.GetValue(3))));
        return list;
    }

    private static bool UpsertAttendanceDay(
        FbConnection conn,
        FbTransaction tx,
        string userId,
        DateTime workDate,
        DateTime? firstIn,
        DateTime? lastOut,
        int workMins,
        int lateMins,
        int earlyMins,
        int otMins,
        string shiftId)
    {
        // IS_ADJUSTED=1 la du lieu da sua tay, giu nguyen khong ghi de.
        string? existingDayId = null;
        // Finds the existing day row by user and date; if several rows match, only the first one
        // read is used.
        var existingAdjusted = false;
        using (var findCmd = conn.CreateCommand())
        {
            findCmd.Transaction = tx;
            findCmd.CommandText = "SELECT DAY_ID, IS_ADJUSTED FROM WELMEDEX_HR_ATTENDANCE_DAY WHERE USERID=@userId AND WORK_DATE=@workDate";
            findCmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
            findCmd.Parameters.Add("@workDate", FbDbType.Date).Value = workDate.Date;
            using var reader = findCmd.ExecuteReader();
            if (reader.Read())
            {
                existingDayId = reader.GetString(0).Trim();
                existingAdjusted = ToInt(reader.GetValue(1)) == 1;
            }
        }

        // A hand-adjusted day returns false without writing, so RecomputeAttendanceDays does not
        // count it.
        if (existingAdjusted)
            return false;

        // A new row is always created with IS_ADJUSTED 0 and a fresh GUID as DAY_ID.
        if (string.IsNullOrWhiteSpace(existingDayId))
        {
            using var insertCmd = conn.CreateCommand();
            insertCmd.Transaction = tx;
            insertCmd.CommandText = """
INSERT INTO WELMEDEX_HR_ATTENDANCE_DAY
    (DAY_ID, USERID, WORK_DATE, FIRST_IN, LAST_OUT, WORK_MINS,
     LATE_MINS, EARLY_MINS, OT_MINS, SHIFT_ID, IS_ADJUSTED, TIMECREATED)
VALUES (@dayId, @userId, @workDate, @firstIn, @lastOut, @workMins,
        @lateMins, @earlyMins, @otMins, @shiftId, 0, CURRENT_TIMESTAMP)
""";
            insertCmd.Parameters.Add("@dayId", FbDbType.VarChar).Value = Guid.NewGuid().ToString();
            AddAttendanceParams(insertCmd, userId, workDate, firstIn, lastOut, workMins, lateMins, earlyMins, otMins, shiftId);
            insertCmd.ExecuteNonQuery();
            return true;
        }

        using var updateCmd = conn.CreateCommand();
        updateCmd.Transaction = tx;
        // The update leaves IS_ADJUSTED and NOTE as they were and rewrites only the computed
        // fields and the shift.
        updateCmd.CommandText = """
UPDATE WELMEDEX_HR_ATTENDANCE_DAY
SET FIRST_IN=@firstIn, LAST_OUT=@lastOut, WORK_MINS=@workMins,
    LATE_MINS=@lateMins, EARLY_MINS=@earlyMins, OT_MINS=@otMins,
    SHIFT_ID=@shiftId, TIMEMODIFIED=CURRENT_TIMESTAMP
WHERE DAY_ID=@dayId
""";
        updateCmd.Parameters.Add("@dayId", FbDbType.VarChar).Value = existingDayId;
        AddAttendanceParams(updateCmd, userId, workDate, firstIn, lastOut, workMins, lateMins, earlyMins, otMins, shiftId);
        updateCmd.ExecuteNonQuery();
        return true;
    }

    private static void AddAttendanceParams(
        FbCommand cmd,
        string userId,
        DateTime workDate,
        DateTime? firstIn,
        DateTime? lastOut,
        int workMins,
        int lateMins,
        int earlyMins,
        int otMins,
        string shiftId)
    {
        cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
        cmd.Parameters.Add("@workDate", FbDbType.Date).Value = workDate.Date;
        // Null check-in or check-out times are stored as NULL, and GetAttendanceDays maps them
        // back to null.
        cmd.Parameters.Add("@firstIn", FbDbType.TimeStamp).Value = firstIn.HasValue ? firstIn.Value : DBNull.Value;
        cmd.Parameters.Add("@lastOut", FbDbType.TimeStamp).Value = lastOut.HasValue ? lastOut.Value : DBNull.Value;
        // Minute counts are clamped at 0 again here, whatever the caller passes.
        cmd.Parameters.Add("@workMins", FbDbType.Integer).Value = Math.Max(0, workMins);
        cmd.Parameters.Add("@lateMins", FbDbType.Integer).Value = Math.Max(0, lateMins);
        cmd.Parameters.Add("@earlyMins", FbDbType.Integer).Value = Math.Max(0, earlyMins);
        cmd.Parameters.Add("@otMins", FbDbType.Integer).Value = Math.Max(0, otMins);
        // A blank shift is stored as NULL, which GetAttendanceDays reads back as an empty string.
        cmd.Parameters.Add("@shiftId", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(shiftId) ? DBNull.Value : shiftId.Trim();
    }

    private static HrSalaryRecord UpsertSalary(
        FbConnection conn,
        FbTransaction tx,
        string userId,
        int year,
        int month,
        decimal workDays,
        int workMins,
        int lateMins,
        int otMins,
        decimal gross,
        decimal deductions,
        decimal net)
    {
        // Giu nguyen ban da chot (STATUS>0) de khong ghi de.
        string? existingRecordId = null;
        var existingStatus = 0;
        using (var findCmd = conn.CreateCommand())
        {
            findCmd.Transaction = tx;
            findCmd.CommandText = "SELECT RECORD_ID, STATUS FROM WELMEDEX_HR_SALARY_RECORD WHERE USERID=@userId AND PERIOD_YEAR=@year AND PERIOD_MONTH=@month";
            findCmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
            findCmd.Parameters.Add("@year", FbDbType.SmallInt).Value = year;
            findCmd.Parameters.Add("@month", FbDbType.SmallInt).Value = month;
            using var reader = findCmd.ExecuteReader();
            if (reader.Read())
            {
                existingRecordId = reader.GetString(0).Trim();
                existingStatus = ToInt(reader.GetValue(1));
            }
        }

        // For a finalized row (STATUS above 0) the database is left alone; the returned record
        // pairs the stored id and status with the newly computed figures.
        if (existingStatus > 0 && !string.IsNullOrWhiteSpace(existingRecordId))
        {
            return new HrSalaryRecord(
                existingRecordId, userId, year, month, workDays, workMins, lateMins, otMins,
                gross, deductions, net, string.Empty, existingStatus);
        }

        // A missing row is inserted with STATUS 0 and a new GUID, and that id is carried into the
        // returned record.
        if (string.IsNullOrWhiteSpace(existingRecordId))
        {
            existingRecordId = Guid.NewGuid().ToString();
            using var insertCmd = conn.CreateCommand();
            insertCmd.Transaction = tx;
            insertCmd.CommandText = """
INSERT INTO WELMEDEX_HR_SALARY_RECORD
    (RECORD_ID, USERID, PERIOD_YEAR, PERIOD_MONTH, WORK_DAYS, WORK_MINS,
     LATE_MINS, OT_MINS, GROSS_SALARY, DEDUCTIONS, NET_SALARY, STATUS, TIMECREATED)
VALUES (@recordId, @userId, @year, @month, @workDays, @workMins,
        @lateMins, @otMins, @gross, @deductions, @net, 0, CURRENT_TIMESTAMP)
""";
            insertCmd.Parameters.Add("@recordId", FbDbType.VarChar).Value = existingRecordId;
            AddSalaryParams(insertCmd, userId, year, month, workDays, workMins, lateMins, otMins, gross, deductions, net);
            insertCmd.ExecuteNonQuery();
        }
        else
        {
            // An existing row with STATUS 0 is overwritten in place and keeps its RECORD_ID.
            using var updateCmd = conn.CreateCommand();
            updateCmd.Transaction = tx;
            updateCmd.CommandText = """
UPDATE WELMEDEX_HR_SALARY_RECORD
SET WORK_DAYS=@workDays, WORK_MINS=@workMins, LATE_MINS=@lateMins,
    OT_MINS=@otMins, GROSS_SALARY=@gross, DEDUCTIONS=@deductions,
    NET_SALARY=@net, TIMEMODIFIED=CURRENT_TIMESTAMP
WHERE RECORD_ID=@recordId
""";
            updateCmd.Parameters.Add("@recordId", FbDbType.VarChar).Value = existingRecordId;
            AddSalaryParams(updateCmd, userId, year, month, workDays, workMins, lateMins, otMins, gross, deductions, net);
            updateCmd.ExecuteNonQuery();
        }

        // Rows inserted or updated come back with STATUS 0 and an empty note, without a re-read.
        return new HrSalaryRecord(
            existingRecordId,
            userId,
            year,
            month,
            workDays,
            workMins,
            lateMins,
            otMins,
            gross,
            deductions,
            net,
            string.Empty,
            0);
    }

    private static void AddSalaryParams(
        FbCommand cmd,
        string userId,
        int year,
        int month,
        decimal workDays,
        int workMins,
        int lateMins,
        int otMins,
        decimal gross,
        decimal deductions,
        decimal net)
    {
        // The same parameter set serves both the insert and the update in UpsertSalary; the
        // lateMins value lands in LATE_MINS.
        cmd.Parameters.Add("@userId", FbDbType.VarChar).Value = userId;
        cmd.Parameters.Add("@year", FbDbType.SmallInt).Value = year;
        cmd.Parameters.Add("@month", FbDbType.SmallInt).Value = month;
        cmd.Parameters.Add("@workDays", FbDbType.Decimal).Value = workDays;
        cmd.Parameters.Add("@workMins", FbDbType.Integer).Value = workMins;
        cmd.Parameters.Add("@lateMins", FbDbType.Integer).Value = lateMins;
        cmd.Parameters.Add("@otMins", FbDbType.Integer).Value = otMins;
        cmd.Parameters.Add("@gross", FbDbType.Decimal).Value = gross;
        cmd.Parameters.Add("@deductions", FbDbType.Decimal).Value = deductions;
        cmd.Parameters.Add("@net", FbDbType.Decimal).Value = net;
    }

    private static IReadOnlyList<HrSalaryRecord> ReadSalaryRecords(FbCommand cmd)
    {
        var list = new List<HrSalaryRecord>();
        using var reader = cmd.ExecuteReader();
        // Reads by position, so the column order must match the SELECT in GetSalaryRecords.
        while (reader.Read())
            list.Add(new HrSalaryRecord(
                reader.GetString(0).Trim(),
                reader.GetString(1).Trim(),
                ToInt(reader.GetValue(2)),
                ToInt(reader.GetValue(3)),
                ToDecimal(reader.GetValue(4)),
                ToInt(reader.GetValue(5)),
                ToInt(reader.GetValue(6)),
                ToInt(reader.GetValue(7)),
                ToDecimal(reader.GetValue(8)),
                ToDecimal(reader.GetValue(9)),
                ToDecimal(reader.GetValue(10)),
                reader.GetString(11).Trim(),
                ToInt(reader.GetValue(12))));
        return list;
    }

    /// <summary>
    /// Throws InvalidOperationException carrying the given message for null, empty or whitespace
    /// input, and otherwise returns the trimmed value, e.g. "  A1 " gives "A1".
    /// </summary>
    private static string Required(string value, string message)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException(message);
        return value.Trim();
    }

    /// <summary>
    /// Converts with the invariant culture; a DBNull value makes Convert throw, so callers coalesce
    /// or check nullable columns first.
    /// </summary>
    private static int ToInt(object value)
        => Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);

    private static decimal ToDecimal(object value)
        => Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a TimeSpan as is, takes the time part of a DateTime, and otherwise formats the value
    /// invariantly and parses it, e.g. "08:30" gives 8 hours 30 minutes.
    /// </summary>
    private static TimeSpan ToTimeSpan(object value)
    {
        if (value is TimeSpan span)
            return span;
        if (value is DateTime dateTime)
            return dateTime.TimeOfDay;
        return TimeSpan.Parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "00:00",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds one mapped punch row between ReadMappedLogs and the per-day grouping in
    /// RecomputeAttendanceDays.
    /// </summary>
    private sealed record HrMappedLogRecord(
        string UserId,
        string DeviceUserId,
        DateTime PunchTime,
        int PunchDir);
}
