using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelmeDex.Mobile.Api.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

/// <summary>
/// Signs a revenue cloud request: HMAC-SHA256, keyed by the sync key, over
/// "{timestamp}.{nonce}.{tenant}.{store}." followed by the exact body bytes; lower-case hex.
/// The timestamp is Unix seconds, the nonce a fresh GUID.
/// </summary>
public sealed class HmacRequestSigner
{
    public SignedRevenueCloudRequest Sign(string tenantId, string storeId, string syncKey, byte[] body)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        return new SignedRevenueCloudRequest(tenantId, storeId, timestamp, nonce, ComputeSignature(tenantId, storeId, syncKey, timestamp, nonce, body));
    }

    public static string ComputeSignature(string tenantId, string storeId, string syncKey, string timestamp, string nonce, byte[] body)
    {
        var prefix = Encoding.UTF8.GetBytes($"{timestamp}.{nonce}.{tenantId}.{storeId}.");
        return Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(syncKey), prefix.Concat(body).ToArray()));
    }

    /// <summary>Posts a signed JSON body to WorkerUrl + path; returns whether the reply was 2xx and its text.</summary>
    internal async Task<(bool Ok, string Body, string Error)> PostAsync(
        IHttpClientFactory httpClientFactory,
        CloudSyncOptions options,
        string path,
        object payload,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(options.WorkerUrl?.Trim().TrimEnd('/') + path, UriKind.Absolute, out var endpoint))
            return (false, string.Empty, "invalid_worker_url");

        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        Sign(options.TenantId, options.StoreId, options.SyncKey, bytes).ApplyTo(request);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");
        using var response = await httpClientFactory.CreateClient("RevenueCloud").SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? (true, body, string.Empty)
            : (false, body, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".Trim());
    }
}
