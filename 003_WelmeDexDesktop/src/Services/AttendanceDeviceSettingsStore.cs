/*
 * Stores attendance-device settings as indented JSON in a config file, and defines the records for
 * results, users, fingerprint templates and logs. Load never throws: a missing file, a null
 * deserialization or any read or parse error all give default settings. The result records pair a
 * success flag and a message with a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using WelmeDex.Core.IO;

namespace WelmeDex.Desktop.Services;

public sealed class AttendanceDeviceSettingsStore
{
    private readonly string _path;
    public AttendanceDeviceSettingsStore()
    {
        // The path is resolved once here, so Load and Save always use the same file.
        _path = WelmeDexConfigPaths.GetFilePath("attendance-device.json");
    }

    public AttendanceDeviceSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new AttendanceDeviceSettings();
            return JsonSerializer.Deserialize<AttendanceDeviceSettings>(File.ReadAllText(_path)) ?? new AttendanceDeviceSettings();
        }
        catch
        {
            // The bare catch also swallows permission and malformed-JSON errors, so corrupt
            // settings look the same as fresh defaults.
            return new AttendanceDeviceSettings();
        }
    }

    public void Save(AttendanceDeviceSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // This overwrites the whole file, and any IO error reaches the caller, unlike in Load.
        File.WriteAllText(_path, json);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}

public sealed record AttendanceUsersResult(bool Success, string Message, IReadOnlyList<AttendanceDeviceUser> Users)
{
    public static AttendanceUsersResult Ok(IReadOnlyList<AttendanceDeviceUser> users, string message) => new(true, message, users);
    /// <summary>
    /// Fail gives an empty array rather than null, so callers can enumerate Users without a null
    /// check.
    /// </summary>
    public static AttendanceUsersResult Fail(string message) => new(false, message, Array.Empty<AttendanceDeviceUser>());
}

public sealed record AttendanceLogsResult(bool Success, string Message, IReadOnlyList<AttendanceDeviceLog> Logs)
{
    public static AttendanceLogsResult Ok(IReadOnlyList<AttendanceDeviceLog> logs, string message) => new(true, message, logs);
    public static AttendanceLogsResult Fail(string message) => new(false, message, Array.Empty<AttendanceDeviceLog>());
}

public sealed record AttendanceDeviceUser(
    int EnrollNumber,
    int EnrollMachineNumber,
    int BackupNumber,
    int Privilege,
    bool Enabled,
    string Name,
    int FingerprintCount,
    string FingerprintIndexes,
    IReadOnlyList<AttendanceFingerprintTemplate> Fingerprints);

public sealed record AttendanceFingerprintTemplate(int FingerIndex, string Template);

public sealed record AttendanceDeviceLog(
    int EnrollNumber,
    int MachineNumber,
    int EnrollMachineNumber,
    int VerifyMode,
    int InOutMode,
    int EventCode,
    DateTime? LogTime);
