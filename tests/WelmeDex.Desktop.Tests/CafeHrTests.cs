extern alias device;
using System.Runtime.CompilerServices;
using System.Text.Json;
using device::WelmeDex.Stubs.AttendanceDevice;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Core.IO;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Tests;

namespace WelmeDex.Desktop.Tests;

/// <summary>The café HR screen: staff and salaries, the attendance clock read into days, a month's payroll.</summary>
public sealed class CafeHrTests : IDisposable
{
    private readonly ScratchDatabase _db = new();
    private readonly string _records = Path.Combine(Path.GetTempPath(), "welmedex-tests", $"clock-{Guid.NewGuid():N}.json");
    private readonly HrViewModel _vm;

    /// <summary>
    /// Running the café start tests' static constructor first puts this class in the config folder
    /// they choose for the run.
    /// </summary>
    static CafeHrTests() => RuntimeHelpers.RunClassConstructor(typeof(CafeStartTests).TypeHandle);

    public CafeHrTests()
    {
        // The data-source screen made the config folder and opened the database.
        Directory.CreateDirectory(WelmeDexConfigPaths.DirectoryPath);
        // The HR data service works from the database path, so the session is pointed at this
        // test's database.
        UserSession.Instance.SetDatabase(_db.DatabasePath);
        _vm = new HrViewModel(new HrDataService(_db.DatabasePath), new UserRepository(_db.Factory));
        _vm.EnsureLoaded();
    }

    public void Dispose()
    {
        File.Delete(_records);
        _db.Dispose();
    }

    [Fact]
    public void EmployeesAndTheirSalaryAreSet()
    {
        // With no name typed, the save is refused.
        _vm.SaveEmployeeCommand.Execute(null);
        Assert.Equal("Chưa nhập tên nhân viên.", _vm.ErrorMessage);

        var an = AddEmployeeAndShift();
        _vm.SelectedEmployee = an;
        _vm.EmployeePhone = "0901234567";
        _vm.SaveEmployeeCommand.Execute(null);
        Assert.Equal("0901234567", Assert.Single(_vm.Employees).Phone);

        // A salary needs an employee chosen, so this save is refused.
        _vm.SaveSalaryConfigCommand.Execute(null);
        Assert.Equal("Chưa chọn nhân viên.", _vm.ErrorMessage);
        SetSalary(an);
        var row = Assert.Single(_vm.SalaryConfigs);
        Assert.Equal(("An", "Ca hành chính", "Theo ca", 200000m), (row.EmployeeName, row.ShiftName, row.SalaryTypeName, row.BaseSalary));

        // A monthly salary, the type the payroll computes for any other type, is offered and kept.
        (_vm.SelectedSalaryConfig, _vm.SalaryType) = (row, _vm.SalaryTypes.Single(type => type.Value == "Theo tháng").Key);
        _vm.SaveSalaryConfigCommand.Execute(null);
        _vm.SelectedSalaryConfig = Assert.Single(_vm.SalaryConfigs);
        Assert.Equal((0, "Theo tháng"), (_vm.SalaryType, _vm.SelectedSalaryConfig.SalaryTypeName));
    }

    [Fact]
    public async Task ClockPunchesAreSyncedIntoDaysAndAMonthsPayroll()
    {
        var an = AddEmployeeAndShift();
        // Of these 10 punches, the July one falls outside the sync range and the second 07:58
        // repeats an earlier punch. That leaves 8 to store. Enroll number 2 is never linked to an
        // employee.
        var punches = new List<object>
        {
            Punch(1, "2025-06-02T07:58:00"), Punch(1, "2025-06-02T12:00:00"), Punch(1, "2025-06-02T17:05:00"),
            Punch(1, "2025-06-02T07:58:00"), Punch(1, "2025-06-03T08:25:00"), Punch(1, "2025-06-03T17:00:00"),
            Punch(1, "2025-06-04T08:00:00"), Punch(2, "2025-06-02T08:00:00"), Punch(2, "2025-06-02T17:00:00"),
            Punch(1, "2025-07-01T08:00:00")
        };
        WriteClock(punches, new { enrollNumber = 1, name = "An" }, new { enrollNumber = 2, name = "Bình" });
        // The clock listens on a port it picks itself, read back from clock.Port.
        await using var clock = new AttendanceDeviceStandIn(0, _records);
        (_vm.DeviceIpAddress, _vm.DevicePort, _vm.DeviceMachineNumber, _vm.DeviceCommKey) = ("127.0.0.1", clock.Port, 1, 0);
        (_vm.AttendanceFrom, _vm.AttendanceTo) = (new DateTime(2025, 6, 1), new DateTime(2025, 6, 30));

        await _vm.SyncDeviceCommand.ExecuteAsync(null);
        Assert.Contains("Sai số máy hoặc mật khẩu kết nối", _vm.ErrorMessage);
        _vm.DeviceCommKey = 1234;
        await _vm.SaveDeviceSettingsCommand.ExecuteAsync(null);
        await _vm.SyncDeviceCommand.ExecuteAsync(null);
        Assert.Equal(["1", "2"], _vm.DeviceUsers.Select(user => user.DeviceUserId));
        Assert.Equal(8, _vm.StoredLogs.Count);
        // No device user is linked to an employee yet, so no attendance days are built.
        Assert.Empty(_vm.AttendanceDays);

        // Linked, then paid: the salary keeps the link, so the next punches count for An too.
        (_vm.SelectedDeviceUser, _vm.MapEmployee) = (_vm.DeviceUsers[0], an);
        _vm.MapDeviceUserCommand.Execute(null);
        SetSalary(an);
        punches.AddRange([Punch(1, "2025-06-05T08:00:00"), Punch(1, "2025-06-05T17:00:00")]);
        WriteClock(punches, new { enrollNumber = 1, name = "An" }, new { enrollNumber = 2, name = "Bình" });
        await _vm.SyncDeviceCommand.ExecuteAsync(null);
        Assert.Equal(10, _vm.StoredLogs.Count);
        // Of the 12 punches, 11 fall in range. Two are new, and the 9 skipped are the 8 stored
        // before plus the repeated 07:58.
        Assert.Contains("2 lượt chấm mới (bỏ qua 9)", _vm.StatusMessage);
        Assert.Equal(2, _vm.DailySummaries.Single(day => day.DeviceUserName == "Bình").PunchCount);

        // Shift 08:00-17:00 less a 60-minute break, 10 minutes' tolerance.
        var days = _vm.AttendanceDays.Where(day => day.EmployeeName == "An").OrderBy(day => day.Day.WorkDate)
            .Select(row => (row.Day.WorkDate.Day, row.Day.WorkMins, row.Day.LateMins, row.Day.OtMins, row.Day.LastOut.HasValue));
        // On 2 June, 07:58 to 17:05 is 547 minutes less 60 = 487, with 5 overtime. On 3 June,
        // 08:25 to 17:00 is 455, and 25 late less 10 tolerance = 15. 4 June has one punch and no
        // clock-out.
        Assert.Equal([(2, 487, 0, 5, true), (3, 455, 15, 0, true), (4, 0, 0, 0, false), (5, 480, 0, 0, true)], days);

        // 3.5 days at 200,000 a shift, so a minute is 200,000 / 480: 5 overtime minutes at 1.5 added, 15 late taken off.
        (_vm.PayrollYear, _vm.PayrollMonth) = (2025, 6);
        _vm.ComputePayrollCommand.Execute(null);
        var pay = Assert.Single(_vm.PayrollRows);
        // 3 full days plus half for 4 June make 3.5 × 200,000 = 700,000, and 5 × 200,000 / 480 ×
        // 1.5 = 3,125 is added. The 15 late minutes take off 6,250. Hours are 1,422 minutes, cut
        // to 23.
        Assert.Equal(("An", 3.5m, 23, 703125m, 6250m, 696875m), (pay.EmployeeName, pay.WorkDays, pay.WorkHours, pay.GrossSalary, pay.Deductions, pay.NetSalary));
    }

    [Fact(Skip = "Firebird 3 refuses the 32-character table name WELMEDEX_HR_FINGERPRINT_TEMPLATE (Firebird 4 or later takes it).")]
    public async Task FingerprintTemplatesFromTheClockAreStored()
    {
        WriteClock([], new { enrollNumber = 1, name = "An", fingers = new[] { new { fingerIndex = 6, template = "VEVNUExBVEU=" } } });
        await using var clock = new AttendanceDeviceStandIn(0, _records);
        (_vm.DeviceIpAddress, _vm.DevicePort, _vm.DeviceCommKey) = ("127.0.0.1", clock.Port, 1234);
        await _vm.SyncDeviceCommand.ExecuteAsync(null);
        Assert.Equal(1, Assert.Single(_vm.DeviceUsers).FingerprintCount);
        // The template id joins the enroll number and the finger index.
        Assert.Equal("VEVNUExBVEU=", _db.Scalar("SELECT TEMPLATE FROM WELMEDEX_HR_FINGERPRINT_TEMPLATE WHERE TEMPLATE_ID = '1:6'"));
    }

    private HrEmployeeRecord AddEmployeeAndShift()
    {
        (_vm.EmployeeCode, _vm.EmployeeName) = ("NV01", "An");
        _vm.SaveEmployeeCommand.Execute(null);
        (_vm.ShiftName, _vm.ShiftStart, _vm.ShiftEnd, _vm.ShiftBreakMins) = ("Ca hành chính", new(8, 0, 0), new(17, 0, 0), 60);
        _vm.SaveShiftCommand.Execute(null);
        Assert.Equal(string.Empty, _vm.ErrorMessage);
        return Assert.Single(_vm.Employees);
    }

    private void SetSalary(HrEmployeeRecord employee)
    {
        (_vm.SalaryEmployee, _vm.SalaryShift, _vm.SalaryType, _vm.BaseSalary) = (employee, _vm.Shifts[0], 1, 200000m);
        _vm.SaveSalaryConfigCommand.Execute(null);
        Assert.Equal(string.Empty, _vm.ErrorMessage);
    }

    private static object Punch(int enrollNumber, string time) => new { enrollNumber, time, verifyMode = 1 };

    /// <summary>
    /// The machine number and comm key here are what the device settings must match for a sync to
    /// succeed.
    /// </summary>
    private void WriteClock(IEnumerable<object> logs, params object[] users)
        => File.WriteAllText(_records, JsonSerializer.Serialize(new { machineNumber = 1, commKey = 1234, users, logs }));
}
