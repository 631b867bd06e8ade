/*
 * Defines immutable positional records for HR data: work shifts, employees, dated schedules,
 * device users with fingerprint details, and per-employee pay settings. Id strings such as ShiftId
 * and UserId recur across records, and records compare by value.
 */
using System;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Times are TimeSpan values, and nothing here checks them against each other.
/// </summary>
public sealed record HrWorkShiftRecord(
    string ShiftId,
    string ShiftName,
    TimeSpan StartTime,
    TimeSpan EndTime,
    int BreakMins,
    bool IsActive);

public sealed record HrEmployeeRecord(
    string EmployeeId,
    string EmployeeCode,
    string DisplayName,
    string Phone,
    string Note,
    bool IsActive);

public sealed record HrScheduleRecord(
    string ScheduleId,
    string UserId,
    string ShiftId,
    DateTime WorkDate,
    string Note);

public sealed record HrDeviceUserRecord(
    string DeviceUserId,
    string DeviceUserName,
    int MachineId,
    int Privilege,
    bool Enabled,
    int FingerprintCount,
    string FingerprintIndexes);

/// <summary>
/// Pay settings are plain values with no range checks.
/// </summary>
public sealed record HrEmployeeConfigRecord(
    string UserId,
    string DeviceUserId,
    string ShiftId,
    int SalaryType,
    decimal BaseSalary,
    decimal SalaryFactor,
    decimal OtRate,
    int StdDaysPerMonth,
    int LateToleranceMins);
