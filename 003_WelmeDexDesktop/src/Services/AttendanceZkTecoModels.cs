/*
 * Immutable data shapes for attendance: one stored punch with its device codes and source, and one
 * per-user daily summary.
 */
using System;

namespace WelmeDex.Desktop.Services;

public sealed record AttendanceStoredLogRecord(
    string DeviceUserId,
    string DeviceUserName,
    DateTime PunchTime,
    int PunchDirection,
    int VerifyMode,
    int InOutMode,
    int EventCode,
    string Source);

/// <summary>
/// LastOut is nullable, so a day can carry a first punch in with no recorded punch out.
/// </summary>
public sealed record AttendanceDailySummaryRecord(
    string DeviceUserId,
    string DeviceUserName,
    DateTime WorkDate,
    DateTime FirstIn,
    DateTime? LastOut,
    int WorkMinutes,
    int PunchCount);
