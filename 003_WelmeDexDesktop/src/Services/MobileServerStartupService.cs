using System.Net.Http;
using System.Text.Json;
using WelmeDex.Core.IO;

namespace WelmeDex.Desktop.Services;

public sealed record MobileServerStartupResult(bool IsReachable, bool DbConnected, string Message, string Details);

/// <summary>
/// Checks that the Mobile API of this machine answers GET /server/info and whether its database is
/// connected. It is reached where the API itself listens: agent-config.json in the config folder
/// (bindIp, apiPort or else port), else 127.0.0.1:5288 as in the API's appsettings.json. An API bound
/// to every address is reached on 127.0.0.1.
/// </summary>
public sealed class MobileServerStartupService
{
    private const int DefaultPort = 5288;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<MobileServerStartupResult> EnsureRunningAsync(CancellationToken cancellationToken = default)
    {
        var address = ResolveAddress();
        try
        {
            using var response = await Http.GetAsync(new Uri(address, "server/info"), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new(false, false, "Mobile Server: không phản hồi", $"{address} trả về HTTP {(int)response.StatusCode}.");

            using var info = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var databaseName = info.RootElement.TryGetProperty("databaseName", out var name) ? name.GetString() : null;
            return info.RootElement.TryGetProperty("databaseConnected", out var connected) && connected.ValueKind == JsonValueKind.True
                ? new(true, true, "Mobile Server: đang chạy", $"{address} · DB: {databaseName}")
                : new(true, false, "Mobile Server: chưa kết nối DB", $"{address} không mở được DB {databaseName}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new(false, false, "Mobile Server: không chạy", $"Không kết nối được {address}: {ex.Message}");
        }
    }

    private static Uri ResolveAddress()
    {
        AgentConfig? config = null;
        try
        {
            var path = WelmeDexConfigPaths.GetFilePath("agent-config.json");
            if (File.Exists(path)) config = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // The API falls back to its appsettings.json the same way.
        }

        var host = config?.BindIp?.Trim();
        if (string.IsNullOrEmpty(host) || host is "0.0.0.0" or "::" or "*") host = "127.0.0.1";
        var port = config?.ApiPort > 0 ? config.ApiPort : config?.Port ?? 0;
        if (port is < 1 or > 65535) port = DefaultPort;
        return new UriBuilder(Uri.UriSchemeHttp, host, port).Uri;
    }

    private sealed record AgentConfig(string? BindIp, int ApiPort, int Port);
}
