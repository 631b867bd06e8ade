using System.Net.Http.Json;
using System.Text.Json;

namespace WelmeDex.Licensing;

/// <summary>
/// The answer of the licence server: its JSON is { ok, error, message, ... }; Body holds the whole
/// object for the fields a call adds. Ok is true only for a success status with ok = true.
/// </summary>
public sealed record LicenseServerReply(bool Ok, string Error, string Message, JsonElement Body)
{
    internal static readonly JsonElement EmptyBody = JsonElement.Parse("{}");

    public static LicenseServerReply Refused(string error, string message) => new(false, error, message, EmptyBody);
}

/// <summary>
/// Calls the vendor's licence server (revocation list, activations, licence requests), whose address
/// is a setting: WELMEDEX_LICENSE_SERVER_URL, or the one a host passes in. With no address set, or a
/// server that cannot be reached in time, every call is refused; nothing here throws for the network.
/// </summary>
public sealed class LicenseServerClient
{
    public const string AddressVariable = "WELMEDEX_LICENSE_SERVER_URL";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly Uri? _baseAddress;

    public LicenseServerClient() : this(Environment.GetEnvironmentVariable(AddressVariable))
    {
    }

    public LicenseServerClient(string? baseAddress)
    {
        _baseAddress = Uri.TryCreate(baseAddress?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) &&
                       (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }

    /// <summary>GET the path, or POST the body as JSON when there is one.</summary>
    public async Task<LicenseServerReply> SendAsync(string path, object? body = null, CancellationToken cancellationToken = default)
    {
        if (_baseAddress is null)
        {
            return LicenseServerReply.Refused("license_server_not_configured", "Chưa cấu hình máy chủ bản quyền.");
        }

        try
        {
            var uri = new Uri(_baseAddress, path.TrimStart('/'));
            using var response = body is null
                ? await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false)
                : await Http.PostAsJsonAsync(uri, body, cancellationToken).ConfigureAwait(false);
            var root = ParseObject(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var ok = response.IsSuccessStatusCode && root.TryGetProperty("ok", out var okValue) && okValue.ValueKind == JsonValueKind.True;
            return new LicenseServerReply(
                ok,
                ReadString(root, "error") ?? (ok ? string.Empty : "license_server_refused"),
                ReadString(root, "message") ?? (ok ? string.Empty : "Máy chủ bản quyền từ chối yêu cầu."),
                root);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return LicenseServerReply.Refused("license_server_unreachable", "Không thể kết nối máy chủ bản quyền. Vui lòng kiểm tra kết nối mạng.");
        }
    }

    /// <summary>A body that is not a JSON object reads as an empty object.</summary>
    private static JsonElement ParseObject(string text)
    {
        try
        {
            var root = JsonElement.Parse(text);
            return root.ValueKind == JsonValueKind.Object ? root : LicenseServerReply.EmptyBody;
        }
        catch (JsonException)
        {
            return LicenseServerReply.EmptyBody;
        }
    }

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
