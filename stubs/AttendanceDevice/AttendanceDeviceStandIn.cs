// Stand-in for the attendance clock (a fingerprint time clock the café desktop reads over the network):
// answers the users and punches of a records file to the requests AttendanceDeviceClient sends.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace WelmeDex.Stubs.AttendanceDevice;

/// <summary>
/// Stand-in for the attendance clock (a fingerprint time clock on the network, which the desktop reads
/// through the vendor's Windows COM control). It listens on 127.0.0.1 and answers the desktop's
/// AttendanceDeviceClient from a records file: each connection sends one line
/// "USERS &lt;machine number&gt; &lt;comm key&gt;" or "LOGS &lt;machine number&gt; &lt;comm key&gt;" and gets one JSON line,
/// {"ok":true,"users":[...]}, {"ok":true,"logs":[...]} or {"ok":false,"error":"..."}. The file is read on
/// every request, so punches added to it are answered at once.
/// </summary>
public sealed class AttendanceDeviceStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _recordsPath;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public AttendanceDeviceStandIn(int port, string recordsPath)
    {
        _recordsPath = recordsPath;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _loop = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _loop;
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                _ = AnswerAsync(client);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            await using var writer = new StreamWriter(stream) { AutoFlush = true };
            var request = (await reader.ReadLineAsync() ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            await writer.WriteLineAsync(JsonSerializer.Serialize(Answer(request), Json));
        }
    }

    /// <summary>The clock answers only its own machine number and comm key, as the real one does.</summary>
    private object Answer(string[] request)
    {
        var records = JsonSerializer.Deserialize<DeviceRecords>(File.ReadAllText(_recordsPath), Json) ?? new DeviceRecords();
        if (request.Length != 3 || !int.TryParse(request[1], out var machine) || !int.TryParse(request[2], out var commKey))
            return new { ok = false, error = "Lệnh không hợp lệ." };
        if (machine != records.MachineNumber || commKey != records.CommKey)
            return new { ok = false, error = "Sai số máy hoặc mật khẩu kết nối." };

        return request[0] switch
        {
            "USERS" => new
            {
                ok = true,
                users = records.Users.Select(user => new
                {
                    user.EnrollNumber,
                    EnrollMachineNumber = records.MachineNumber,
                    user.BackupNumber,
                    user.Privilege,
                    user.Enabled,
                    user.Name,
                    FingerprintCount = user.Fingers.Count,
                    FingerprintIndexes = string.Join(",", user.Fingers.Select(finger => finger.FingerIndex)),
                    Fingerprints = user.Fingers
                })
            },
            "LOGS" => new
            {
                ok = true,
                logs = records.Logs.Select(log => new
                {
                    log.EnrollNumber,
                    MachineNumber = records.MachineNumber,
                    EnrollMachineNumber = records.MachineNumber,
                    log.VerifyMode,
                    log.InOutMode,
                    log.EventCode,
                    LogTime = log.Time
                })
            },
            _ => new { ok = false, error = "Lệnh không hợp lệ." }
        };
    }

    /// <summary>The records file: the clock's number and comm key, its enrolled users and its punches.</summary>
    private sealed class DeviceRecords
    {
        public int MachineNumber { get; set; } = 1;
        public int CommKey { get; set; }
        public List<DeviceUser> Users { get; set; } = [];
        public List<DevicePunch> Logs { get; set; } = [];
    }

    private sealed class DeviceUser
    {
        public int EnrollNumber { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Privilege { get; set; }
        public bool Enabled { get; set; } = true;
        public int BackupNumber { get; set; }
        public List<Finger> Fingers { get; set; } = [];
    }

    private sealed record Finger(int FingerIndex, string Template);

    private sealed class DevicePunch
    {
        public int EnrollNumber { get; set; }
        public DateTime Time { get; set; }
        public int VerifyMode { get; set; }
        public int InOutMode { get; set; }
        public int EventCode { get; set; }
    }
}
