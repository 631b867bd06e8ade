// Stand-in for a network receipt/label printer, which takes raw ESC/POS bytes over TCP (port 9100 on
// most printers): it listens on 127.0.0.1:<port> and, instead of printing, keeps each job's bytes
// (everything one connection sends) in <folder>/job-<time>-<n>.bin. Connections that send nothing
// (reachability checks) leave no file.
// Usage: dotnet run --project stubs/NetworkPrinter -- [port, default 9100] [folder, default printer-jobs]
using System.Net;
using System.Net.Sockets;

var port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "printer-jobs");
Directory.CreateDirectory(folder);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Máy in mạng giả lập: 127.0.0.1:{port}, lệnh in lưu vào {folder}");

var jobCount = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            using var job = new MemoryStream();
            await client.GetStream().CopyToAsync(job);
            if (job.Length == 0)
                return;
            var path = Path.Combine(folder, $"job-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref jobCount):D4}.bin");
            await File.WriteAllBytesAsync(path, job.ToArray());
            Console.WriteLine($"{path}: {job.Length} byte");
        }
    });
}
