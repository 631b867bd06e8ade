// Stand-in for the attendance clock: `dotnet run --project stubs/AttendanceDevice -- <port> <records.json>`.
using WelmeDex.Stubs.AttendanceDevice;

if (args.Length < 2)
{
    Console.Error.WriteLine("Cách dùng: dotnet run --project stubs/AttendanceDevice -- <port> <records.json>");
    return 1;
}

await using var device = new AttendanceDeviceStandIn(int.Parse(args[0]), args[1]);
Console.WriteLine($"Máy chấm công giả lập: 127.0.0.1:{device.Port}, dữ liệu từ {Path.GetFullPath(args[1])}");
await Task.Delay(Timeout.Infinite);
return 0;
