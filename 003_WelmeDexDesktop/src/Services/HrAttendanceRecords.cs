/*
 * Immutable value records for attendance: a user's presence on a date, and one day's summary.
 */
using System;

namespace WelmeDex.Desktop.Services;

public sealed record HrAttendancePresenceRecord(string UserId, DateTime WorkDate);

/// <summary>
/// FirstIn, LastOut, ShiftId and Note are nullable; the minute totals are non-nullable ints.
/// </summary>
public sealed record HrAttendanceDayRecord(
    string DayId,
    string UserId,
    DateTime WorkDate,
    DateTime? FirstIn,
    DateTime? LastOut,
    int WorkMins,
    int LateMins,
    int EarlyMins,
    int OtMins,
    string? ShiftId,
    bool IsAdjusted,
    string? Note);
