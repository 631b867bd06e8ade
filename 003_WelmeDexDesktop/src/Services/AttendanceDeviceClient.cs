using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Reads the attendance clock's enrolled users and its punch log, which AttendanceDbSyncService.SyncAsync
/// stores. Where the clock's SDK control is present (Windows, the SDK folder the settings found, the control
/// registered) the control reads them; where it is absent the client asks the clock's address over TCP, one
/// request line ("USERS|LOGS &lt;machine number&gt; &lt;comm key&gt;") and one JSON answer line, which the device
/// stand-in (stubs/AttendanceDevice) answers. A failure comes back as a Fail result with its reason.
/// </summary>
public sealed class AttendanceDeviceClient
{
    private const string ControlProgId = "SBXPC.SBXPCCtrl.1";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<AttendanceUsersResult> ReadUsersAsync(AttendanceDeviceSettings settings)
    {
        try
        {
            var users = HasControl(settings)
                ? await RunOnControlThread(() => ReadUsersThroughControl(settings))
                : (await AskAsync(settings, "USERS")).Users ?? [];
            return AttendanceUsersResult.Ok(users, $"Đọc được {users.Count} nhân viên từ máy chấm công.");
        }
        catch (Exception ex)
        {
            return AttendanceUsersResult.Fail("Không đọc được nhân viên từ máy chấm công: " + ex.Message);
        }
    }

    public async Task<AttendanceLogsResult> ReadLogsAsync(AttendanceDeviceSettings settings)
    {
        try
        {
            var logs = HasControl(settings)
                ? await RunOnControlThread(() => ReadLogsThroughControl(settings))
                : (await AskAsync(settings, "LOGS")).Logs ?? [];
            return AttendanceLogsResult.Ok(logs, $"Đọc được {logs.Count} lượt chấm công.");
        }
        catch (Exception ex)
        {
            return AttendanceLogsResult.Fail("Không đọc được dữ liệu chấm công: " + ex.Message);
        }
    }

    private static async Task<DeviceAnswer> AskAsync(AttendanceDeviceSettings settings, string command)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var client = new TcpClient();
        await client.ConnectAsync(settings.IpAddress.Trim(), settings.Port, timeout.Token);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes($"{command} {settings.MachineNumber} {settings.CommKey}\n"), timeout.Token);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var line = await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("máy chấm công đóng kết nối.");
        var answer = JsonSerializer.Deserialize<DeviceAnswer>(line, Json) ?? throw new IOException("máy chấm công trả lời rỗng.");
        return answer.Ok ? answer : throw new InvalidOperationException(answer.Error);
    }

    private sealed record DeviceAnswer(bool Ok, string? Error, List<AttendanceDeviceUser>? Users, List<AttendanceDeviceLog>? Logs);

    private static bool HasControl(AttendanceDeviceSettings settings)
        => OperatingSystem.IsWindows()
           && !string.IsNullOrWhiteSpace(settings.SdkDirectory)
           && Type.GetTypeFromProgID(ControlProgId) is not null;

    /// <summary>The SDK control is an ActiveX control, so it runs on an STA thread of its own.</summary>
    private static Task<List<T>> RunOnControlThread<T>(Func<List<T>> read)
    {
        var done = new TaskCompletionSource<List<T>>();
        var thread = new Thread(() =>
        {
            try { done.SetResult(read()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>The control lists one row per enrolled credential; backup numbers 0-9 are fingers.</summary>
    private static List<AttendanceDeviceUser> ReadUsersThroughControl(AttendanceDeviceSettings settings)
        => WithControl(settings, (sdk, machine) =>
        {
            if (!sdk.ReadAllUserID(machine)) throw ControlError(sdk);
            var rows = new List<(int Enroll, int EnrollMachine, int Backup, int Privilege, int Enable)>();
            int enroll = 0, enrollMachine = 0, backup = 0, privilege = 0, enable = 0;
            while (sdk.GetAllUserID(machine, ref enroll, ref enrollMachine, ref backup, ref privilege, ref enable))
                rows.Add((enroll, enrollMachine, backup, privilege, enable));
            return rows.GroupBy(row => row.Enroll).Select(user =>
            {
                var first = user.First();
                var fingers = user.Select(row => row.Backup).Where(index => index is >= 0 and <= 9).Order().ToList();
                return new AttendanceDeviceUser(user.Key, first.EnrollMachine, first.Backup, first.Privilege, first.Enable != 0,
                    string.Empty, fingers.Count, string.Join(",", fingers), []);
            }).ToList();
        });

    /// <summary>A punch whose date the clock holds wrong gets no time, and the sync skips it.</summary>
    private static List<AttendanceDeviceLog> ReadLogsThroughControl(AttendanceDeviceSettings settings)
        => WithControl(settings, (sdk, machine) =>
        {
            if (!sdk.ReadGeneralLogData(machine)) throw ControlError(sdk);
            var logs = new List<AttendanceDeviceLog>();
            int clockMachine = 0, enroll = 0, enrollMachine = 0, verifyMode = 0;
            int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
            while (sdk.GetGeneralLogData(machine, ref clockMachine, ref enroll, ref enrollMachine, ref verifyMode,
                       ref year, ref month, ref day, ref hour, ref minute, ref second))
            {
                DateTime? time = DateTime.TryParse($"{year:D4}-{month:D2}-{day:D2}T{hour:D2}:{minute:D2}:{second:D2}",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
                    ? parsed
                    : null;
                logs.Add(new AttendanceDeviceLog(enroll, clockMachine, enrollMachine, verifyMode, 0, 0, time));
            }

            return logs;
        });

    /// <summary>Connects, holds the clock still while reading, and lets it go again.</summary>
    private static List<T> WithControl<T>(AttendanceDeviceSettings settings, Func<dynamic, int, List<T>> read)
    {
        dynamic sdk = Activator.CreateInstance(Type.GetTypeFromProgID(ControlProgId)!)!;
        var machine = settings.MachineNumber;
        var ipAddress = settings.IpAddress.Trim();
        if (!sdk.ConnectTcpip(machine, ref ipAddress, settings.Port, settings.CommKey)) throw ControlError(sdk);
        try
        {
            sdk.EnableDevice(machine, 0);
            return read(sdk, machine);
        }
        finally
        {
            sdk.EnableDevice(machine, 1);
            sdk.Disconnect(machine);
        }
    }

    private static Exception ControlError(dynamic sdk)
    {
        var code = 0;
        sdk.GetLastError(ref code);
        return new InvalidOperationException($"máy chấm công báo lỗi {code}.");
    }
}
