/*
 * Backs the HR screen. It keeps observable lists filled from HrDataService and refills them after
 * each change. Commands go through Run or RunAsync, which clear both messages and turn any
 * exception into ErrorMessage, so a failed action leaves the screen usable. Most edits end with
 * ReloadStaff, which refills shifts, employees, the id-to-name map, salary configs, clock users
 * and the week's schedule in an order the later steps depend on. The clock sync reads users before
 * punches, stores them, then recomputes the days and refills the attendance lists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// HR and attendance on the database's HR tables: work shifts and the week's schedule, employees, their
/// salary configuration, the attendance clock (settings, reading it into the database, its users linked to
/// employees), attendance days for a range and a month's payroll.
/// </summary>
public partial class HrViewModel : ObservableObject
{
    private readonly HrDataService _hr;
    private readonly IUserRepository _users;
    private readonly AttendanceDeviceSettingsStore _deviceSettingsStore = new();
    private readonly AttendanceDbSyncService _sync = new();
    private readonly AttendanceDeviceClient _device = new();
    /// <summary>
    /// User id to display name, compared without case. ReloadStaff replaces the whole dictionary,
    /// and rows built earlier keep the map they were given.
    /// </summary>
    private Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The raw config records, kept beside the display rows so that selecting and saving can read a
    /// record's own BaseSalary, OtRate, StdDaysPerMonth, LateToleranceMins and DeviceUserId.
    /// </summary>
    private List<HrEmployeeConfigRecord> _configs = [];
    private bool _loaded;

    public ObservableCollection<HrWorkShiftRecord> Shifts { get; } = [];
    public ObservableCollection<HrEmployeeRecord> Employees { get; } = [];
    public ObservableCollection<HrScheduleRow> Schedules { get; } = [];
    public ObservableCollection<HrSalaryConfigRow> SalaryConfigs { get; } = [];
    public ObservableCollection<HrDeviceUserRecord> DeviceUsers { get; } = [];
    public ObservableCollection<HrAttendanceDayRow> AttendanceDays { get; } = [];
    public ObservableCollection<AttendanceDailySummaryRecord> DailySummaries { get; } = [];
    public ObservableCollection<AttendanceStoredLogRecord> StoredLogs { get; } = [];
    public ObservableCollection<HrPayrollRow> PayrollRows { get; } = [];

    /// <summary>The salary types HrSalaryConfigRow names: a base salary per month, per shift worked, or per hour.</summary>
    public IReadOnlyList<KeyValuePair<int, string>> SalaryTypes { get; } = [new(0, "Theo tháng"), new(1, "Theo ca"), new(2, "Theo giờ")];

    public IReadOnlyList<int> Months { get; } = Enumerable.Range(1, 12).ToList();

    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private HrWorkShiftRecord? _selectedShift;
    [ObservableProperty] private string _shiftName = string.Empty;
    /// <summary>
    /// A new shift form starts at 08:00 to 17:00 with a 60-minute break.
    /// </summary>
    [ObservableProperty] private TimeSpan _shiftStart = new(8, 0, 0);
    [ObservableProperty] private TimeSpan _shiftEnd = new(17, 0, 0);
    [ObservableProperty] private int _shiftBreakMins = 60;

    [ObservableProperty] private HrEmployeeRecord? _selectedEmployee;
    [ObservableProperty] private string _employeeCode = string.Empty;
    [ObservableProperty] private string _employeeName = string.Empty;
    [ObservableProperty] private string _employeePhone = string.Empty;
    [ObservableProperty] private string _employeeNote = string.Empty;
    [ObservableProperty] private bool _employeeActive = true;

    /// <summary>
    /// This is the Monday of the current week. DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives
    /// the days since Monday: Wednesday 3 gives 2, and Sunday 0 gives 6.
    /// </summary>
    [ObservableProperty] private DateTime _scheduleWeekStart = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
    [ObservableProperty] private HrScheduleRow? _selectedSchedule;
    [ObservableProperty] private HrEmployeeRecord? _scheduleEmployee;
    [ObservableProperty] private HrWorkShiftRecord? _scheduleShift;
    [ObservableProperty] private DateTime _scheduleDate = DateTime.Today;
    [ObservableProperty] private string _scheduleNote = string.Empty;

    [ObservableProperty] private HrSalaryConfigRow? _selectedSalaryConfig;
    [ObservableProperty] private HrEmployeeRecord? _salaryEmployee;
    [ObservableProperty] private HrWorkShiftRecord? _salaryShift;
    /// <summary>
    /// A new salary config starts as type 1 (per shift), with factor 1, overtime at 1.5, 26
    /// standard days and 10 minutes of late tolerance.
    /// </summary>
    [ObservableProperty] private int _salaryType = 1;
    [ObservableProperty] private decimal _baseSalary;
    [ObservableProperty] private decimal _salaryFactor = 1m;
    [ObservableProperty] private decimal _otRate = 1.5m;
    [ObservableProperty] private int _stdDaysPerMonth = 26;
    [ObservableProperty] private int _lateToleranceMins = 10;

    [ObservableProperty] private string _deviceIpAddress = string.Empty;
    [ObservableProperty] private int _devicePort;
    [ObservableProperty] private int _deviceCommKey;
    [ObservableProperty] private int _deviceMachineNumber;
    [ObservableProperty] private string _deviceSdkDirectory = string.Empty;
    [ObservableProperty] private HrDeviceUserRecord? _selectedDeviceUser;
    [ObservableProperty] private HrEmployeeRecord? _mapEmployee;

    /// <summary>
    /// The attendance range runs from the first of this month to today, and both days are included.
    /// </summary>
    [ObservableProperty] private DateTime _attendanceFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _attendanceTo = DateTime.Today;

    [ObservableProperty] private int _payrollYear = DateTime.Today.Year;
    [ObservableProperty] private int _payrollMonth = DateTime.Today.Month;

    public HrViewModel(HrDataService hr, IUserRepository users)
    {
        _hr = hr;
        _users = users;
    }

    /// <summary>Reads the clock settings, the staff and the month's payroll on the first visit; a failed read is tried again next time.</summary>
    public void EnsureLoaded()
    {
        if (_loaded) return;
        ErrorMessage = string.Empty;
        try
        {
            var settings = _deviceSettingsStore.Load();
            DeviceIpAddress = settings.IpAddress;
            DevicePort = settings.Port;
            DeviceCommKey = settings.CommKey;
            DeviceMachineNumber = settings.MachineNumber;
            DeviceSdkDirectory = settings.SdkDirectory;
            ReloadStaff();
            // Payroll is filled after ReloadStaff so that its rows get the fresh name map.
            Fill(PayrollRows, _hr.GetSalaryRecords(PayrollYear, PayrollMonth).Select(record => new HrPayrollRow(record, _names)));
            _loaded = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải dữ liệu nhân sự: " + ex.Message;
        }
    }

    partial void OnSelectedShiftChanged(HrWorkShiftRecord? value)
    {
        // Clearing the selection leaves the form as it was, which is why NewShift resets the name
        // itself.
        if (value is null) return;
        ShiftName = value.ShiftName;
        ShiftStart = value.StartTime;
        ShiftEnd = value.EndTime;
        ShiftBreakMins = value.BreakMins;
    }

    [RelayCommand]
    private void NewShift()
    {
        // Only the name is reset, so the start, end and break keep their last values.
        SelectedShift = null;
        ShiftName = string.Empty;
    }

    [RelayCommand]
    private void SaveShift() => Run(() =>
    {
        // With no shift selected the id passed is empty. Every shift saved here is active.
        var saved = _hr.SaveShift(new HrWorkShiftRecord(SelectedShift?.ShiftId ?? string.Empty, ShiftName, ShiftStart, ShiftEnd, ShiftBreakMins, true));
        ReloadStaff();
        // The shift is reselected by the saved id from the refilled list. This fires
        // OnSelectedShiftChanged, which copies the stored values back into the form.
        SelectedShift = Shifts.FirstOrDefault(shift => shift.ShiftId == saved.ShiftId);
        StatusMessage = $"Đã lưu ca {saved.ShiftName}.";
    });

    [RelayCommand]
    private void DisableShift() => Run(() =>
    {
        _hr.DisableShift(SelectedShift?.ShiftId ?? string.Empty);
        ReloadStaff();
    });

    partial void OnSelectedEmployeeChanged(HrEmployeeRecord? value)
    {
        if (value is null) return;
        EmployeeCode = value.EmployeeCode;
        EmployeeName = value.DisplayName;
        EmployeePhone = value.Phone;
        EmployeeNote = value.Note;
        EmployeeActive = value.IsActive;
    }

    [RelayCommand]
    private void NewEmployee()
    {
        // Setting the selection to null does not clear the form, so the fields are reset on the
        // next line.
        SelectedEmployee = null;
        (EmployeeCode, EmployeeName, EmployeePhone, EmployeeNote, EmployeeActive) = (string.Empty, string.Empty, string.Empty, string.Empty, true);
    }

    [RelayCommand]
    private void SaveEmployee() => Run(() =>
    {
        var saved = _hr.SaveEmployee(new HrEmployeeRecord(SelectedEmployee?.EmployeeId ?? string.Empty,
            EmployeeCode, EmployeeName, EmployeePhone, EmployeeNote, EmployeeActive));
        ReloadStaff();
        SelectedEmployee = Employees.FirstOrDefault(employee => employee.EmployeeId == saved.EmployeeId);
        StatusMessage = $"Đã lưu nhân viên {saved.DisplayName}.";
    });

    [RelayCommand]
    private void LoadSchedules() => Run(FillSchedules);

    [RelayCommand]
    private void SaveSchedule() => Run(() =>
    {
        _hr.SaveSchedule(ScheduleEmployee?.EmployeeId ?? string.Empty, ScheduleDate, ScheduleShift?.ShiftId ?? string.Empty, ScheduleNote);
        FillSchedules();
    });

    [RelayCommand]
    private void DeleteSchedule() => Run(() =>
    {
        // With no row selected, the user id is empty and the form's ScheduleDate is used.
        _hr.DeleteSchedule(SelectedSchedule?.Schedule.UserId ?? string.Empty, SelectedSchedule?.Schedule.WorkDate ?? ScheduleDate);
        FillSchedules();
    });

    partial void OnSelectedSalaryConfigChanged(HrSalaryConfigRow? value)
    {
        // The record is found by the row's user id. Without a selection or a match the form is
        // left unchanged. SalaryType and SalaryFactor come from the row, and the other fields come
        // from the record.
        var config = _configs.FirstOrDefault(item => item.UserId == value?.UserId);
        if (value is null || config is null) return;
        SalaryEmployee = Employees.FirstOrDefault(employee => employee.EmployeeId == config.UserId);
        SalaryShift = Shifts.FirstOrDefault(shift => shift.ShiftId == config.ShiftId);
        SalaryType = value.SalaryType;
        BaseSalary = config.BaseSalary;
        SalaryFactor = value.SalaryFactor;
        OtRate = config.OtRate;
        StdDaysPerMonth = config.StdDaysPerMonth;
        LateToleranceMins = config.LateToleranceMins;
    }

    /// <summary>Saving writes the clock link too, so the employee keeps the one already set.</summary>
    [RelayCommand]
    private void SaveSalaryConfig() => Run(() =>
    {
        var userId = SalaryEmployee?.EmployeeId ?? string.Empty;
        var name = SalaryEmployee?.DisplayName;
        // An employee with no config yet gets an empty clock link.
        var deviceUserId = _configs.FirstOrDefault(config => config.UserId == userId)?.DeviceUserId ?? string.Empty;
        _hr.SaveEmployeeSalaryConfig(new HrEmployeeConfigRecord(userId, deviceUserId, SalaryShift?.ShiftId ?? string.Empty,
            SalaryType, BaseSalary, SalaryFactor, OtRate, StdDaysPerMonth, LateToleranceMins));
        ReloadStaff();
        StatusMessage = $"Đã lưu cấu hình lương của {name}.";
    });

    [RelayCommand]
    private void ClearSalaryConfig() => Run(() =>
    {
        _hr.ClearEmployeeSalaryConfig(SelectedSalaryConfig?.UserId ?? string.Empty);
        ReloadStaff();
    });

    [RelayCommand]
    private Task SaveDeviceSettingsAsync() => RunAsync(async () =>
    {
        // The settings are saved locally first and then through the sync service, so the local
        // copy stays even if the second save throws.
        var settings = DeviceSettings();
        _deviceSettingsStore.Save(settings);
        await _sync.SaveDeviceConfigAsync(settings);
        StatusMessage = "Đã lưu cài đặt máy chấm công.";
    });

    /// <summary>Reads the clock's users and punches, stores those of the attendance range and recomputes its days.</summary>
    [RelayCommand]
    private Task SyncDeviceAsync() => RunAsync(async () =>
    {
        var settings = DeviceSettings();
        var users = await _device.ReadUsersAsync(settings);
        // Punches are read only after the users read succeeds. logs is null only when users
        // failed, and in that case the check below returns before logs is read.
        var logs = users.Success ? await _device.ReadLogsAsync(settings) : null;
        if (!users.Success || !logs!.Success)
        {
            ErrorMessage = users.Success ? logs!.Message : users.Message;
            return;
        }

        // The sync range ends at midnight after AttendanceTo, so punches on that last day are
        // included. For example, a To of day 10 passes an end of day 11 at 00:00.
        var result = await _sync.SyncAsync(settings, users.Users, logs.Logs, AttendanceFrom.Date, AttendanceTo.Date.AddDays(1));
        // Days are recomputed after the punches are stored. ReloadStaff then refreshes the clock
        // users before the attendance lists are refilled.
        var days = _hr.RecomputeAttendanceDays(AttendanceFrom, AttendanceTo);
        ReloadStaff();
        await FillAttendanceAsync();
        StatusMessage = $"Đã đồng bộ {result.UpsertedUsers} người trên máy, {result.InsertedLogs} lượt chấm mới (bỏ qua {result.SkippedLogs}), tính lại {days} ngày công.";
    });

    /// <summary>Links a clock user to an employee; their punches count once the days are recomputed.</summary>
    [RelayCommand]
    private void MapDeviceUser() => Run(() =>
    {
        var (employee, deviceUserId) = (MapEmployee, SelectedDeviceUser?.DeviceUserId);
        _hr.MapDeviceUser(employee?.EmployeeId ?? string.Empty, deviceUserId ?? string.Empty);
        ReloadStaff();
        StatusMessage = $"Đã gán mã máy {deviceUserId} cho {employee!.DisplayName}; bấm \"Tính lại ngày công\" để cập nhật.";
    });

    [RelayCommand]
    private Task LoadAttendanceAsync() => RunAsync(FillAttendanceAsync);

    [RelayCommand]
    private Task RecomputeAttendanceAsync() => RunAsync(async () =>
    {
        var days = _hr.RecomputeAttendanceDays(AttendanceFrom, AttendanceTo);
        await FillAttendanceAsync();
        StatusMessage = $"Đã tính lại {days} ngày công.";
    });

    [RelayCommand]
    private void LoadPayroll() => Run(() =>
        Fill(PayrollRows, _hr.GetSalaryRecords(PayrollYear, PayrollMonth).Select(record => new HrPayrollRow(record, _names))));

    [RelayCommand]
    private void ComputePayroll() => Run(() =>
    {
        // The records ComputeMonthlySalary returns fill the grid directly, and the count in the
        // message is the number of those rows.
        Fill(PayrollRows, _hr.ComputeMonthlySalary(PayrollYear, PayrollMonth).Select(record => new HrPayrollRow(record, _names)));
        StatusMessage = $"Đã tính lương tháng {PayrollMonth}/{PayrollYear} cho {PayrollRows.Count} nhân viên.";
    });

    private AttendanceDeviceSettings DeviceSettings() => new()
    {
        IpAddress = DeviceIpAddress,
        Port = DevicePort,
        CommKey = DeviceCommKey,
        MachineNumber = DeviceMachineNumber,
        SdkDirectory = DeviceSdkDirectory
    };

    /// <summary>Names by HR user id: the employees, else the program's users.</summary>
    private void ReloadStaff()
    {
        Fill(Shifts, _hr.GetShifts());
        Fill(Employees, _hr.GetEmployees());
        _names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Program users go in first and employees second, so an employee's name replaces a program
        // user's name for the same id.
        foreach (var user in _users.GetAll()) _names[user.ExternalId] = user.DisplayName;
        foreach (var employee in Employees) _names[employee.EmployeeId] = employee.DisplayName;
        _configs = _hr.GetEmployeeConfigs().ToList();
        var shiftNames = Shifts.ToDictionary(shift => shift.ShiftId, shift => shift.ShiftName, StringComparer.OrdinalIgnoreCase);
        Fill(SalaryConfigs, _configs.Select(config => new HrSalaryConfigRow(config, _names, shiftNames)));
        Fill(DeviceUsers, _hr.GetDeviceUsers());
        // FillSchedules reads Shifts and _names, so it has to run after both are refilled.
        FillSchedules();
    }

    private void FillSchedules()
    {
        var shiftNames = Shifts.ToDictionary(shift => shift.ShiftId, shift => shift.ShiftName, StringComparer.OrdinalIgnoreCase);
        // The week is ScheduleWeekStart plus six days. A shift id missing from Shifts is shown as
        // the id itself, as NameOf does for unknown users.
        Fill(Schedules, _hr.GetSchedules(ScheduleWeekStart, ScheduleWeekStart.AddDays(6)).Select(schedule =>
            new HrScheduleRow(schedule, NameOf(schedule.UserId), shiftNames.GetValueOrDefault(schedule.ShiftId, schedule.ShiftId))));
    }

    private async Task FillAttendanceAsync()
    {
        Fill(AttendanceDays, _hr.GetAttendanceDays(AttendanceFrom, AttendanceTo).Select(day => new HrAttendanceDayRow(day, NameOf(day.UserId))));
        // The summaries and stored logs take an end one day past AttendanceTo, while
        // GetAttendanceDays is given the two dates as they stand.
        Fill(DailySummaries, await _sync.LoadDailySummariesAsync(AttendanceFrom.Date, AttendanceTo.Date.AddDays(1)));
        Fill(StoredLogs, await _sync.LoadStoredLogsAsync(AttendanceFrom.Date, AttendanceTo.Date.AddDays(1)));
    }

    private string NameOf(string userId) => _names.GetValueOrDefault(userId, userId);

    private void Run(Action action)
    {
        // Both messages are cleared before every action, so an earlier status does not stay beside
        // a new error.
        ErrorMessage = StatusMessage = string.Empty;
        try { action(); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private async Task RunAsync(Func<Task> action)
    {
        ErrorMessage = StatusMessage = string.Empty;
        try { await action(); }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // The collection is refilled in place rather than replaced, so bindings to these get-only
        // collections keep working.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}

/// <summary>
/// A schedule entry with its employee and shift names already resolved for the grid.
/// </summary>
public sealed record HrScheduleRow(HrScheduleRecord Schedule, string EmployeeName, string ShiftName);

public sealed record HrAttendanceDayRow(HrAttendanceDayRecord Day, string EmployeeName);
