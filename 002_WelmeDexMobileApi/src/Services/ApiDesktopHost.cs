using System.Net;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace WelmeDex.Mobile.Api.Services;

public sealed record ApiDesktopHostOptions(
    string DisplayUrl,
    string BindIp,
    int Port,
    string LogsDirectory,
    Func<bool> IsDatabaseConnected,
    Action StopApplication,
    bool StartHidden);

/// <summary>
/// The status window of an API started by hand on Windows: the address phones use, the database state
/// and the log folder, until the operator stops it. As a Windows service, with --console, or on any
/// other system the API runs as a plain console service instead.
/// </summary>
public static class ApiDesktopHost
{
    public static bool ShouldShowUi(string[] args) =>
        OperatingSystem.IsWindows() &&
        Environment.UserInteractive &&
        !WindowsServiceHelpers.IsWindowsService() &&
        !args.Contains("--console", StringComparer.OrdinalIgnoreCase);

    public static bool ShouldStartHidden(string[] args) =>
        args.Contains("--hidden", StringComparer.OrdinalIgnoreCase);

    /// <summary>An API bound to every address is shown with this machine's first IPv4 address.</summary>
    public static string ResolveDisplayUrl(IPAddress bindAddress, int port)
    {
        var host = bindAddress;
        if (IPAddress.Any.Equals(bindAddress) || IPAddress.IPv6Any.Equals(bindAddress))
        {
            host = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                ?? IPAddress.Loopback;
        }

        return $"http://{host}:{port}";
    }

    /// <summary>
    /// Blocks until the operator types Q (or closes the window), then stops the API. Started hidden, it
    /// returns at once and the API runs until the process is stopped.
    /// </summary>
    public static void RunOnStaThread(ApiDesktopHostOptions options)
    {
        var thread = new Thread(() => Run(options));
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }

    private static void Run(ApiDesktopHostOptions options)
    {
        if (options.StartHidden) return;

        Console.Title = "WelmeDex Mobile API";
        Console.WriteLine($"WelmeDex Mobile API đang chạy tại {options.DisplayUrl} (nghe trên {options.BindIp}:{options.Port})");
        Console.WriteLine($"Cơ sở dữ liệu: {(options.IsDatabaseConnected() ? "đã kết nối" : "chưa kết nối")}");
        Console.WriteLine($"Nhật ký: {options.LogsDirectory}");
        Console.WriteLine("Gõ Q rồi Enter để dừng.");

        while (Console.ReadLine() is { } line)
        {
            if (string.Equals(line.Trim(), "q", StringComparison.OrdinalIgnoreCase)) break;
        }

        options.StopApplication();
    }
}
