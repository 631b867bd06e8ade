/*
 * Reads the current options on each call, so a changed configuration applies to the next heartbeat
 * without a restart; a disabled sync is reported as skipped, an incomplete one as a failure, and
 * otherwise HmacRequestSigner signs and posts the payload.
 */
using Microsoft.Extensions.Options;
using WelmeDex.Mobile.Api.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

public sealed record CloudSyncHeartbeatResult(bool Ok, bool Skipped, string? Error);

/// <summary>Tells the revenue cloud this store's API is alive: a signed POST to /sync/heartbeat.</summary>
public sealed class CloudSyncHeartbeatService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<CloudSyncOptions> _options;
    private readonly HmacRequestSigner _signer;

    public CloudSyncHeartbeatService(IHttpClientFactory httpClientFactory, IOptionsMonitor<CloudSyncOptions> options, HmacRequestSigner signer)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _signer = signer;
    }

    public async Task<CloudSyncHeartbeatResult> SendAsync(CancellationToken cancellationToken = default)
    {
        var options = _options.CurrentValue;
        if (!options.Enabled) return new CloudSyncHeartbeatResult(false, true, "disabled");
        if (!options.HasRequiredCloudSettings) return new CloudSyncHeartbeatResult(false, false, "cloud_sync_not_configured");

        try
        {
            var (ok, body, error) = await _signer.PostAsync(_httpClientFactory, options, "/sync/heartbeat", new
            {
                tenantId = options.TenantId,
                storeId = options.StoreId,
                sentAt = DateTimeOffset.Now,
                service = "WelmeDex.Mobile.Api"
            }, cancellationToken).ConfigureAwait(false);
            // A failing reply's error joins the HTTP status with the reply text when there is any,
            // such as "HTTP 503 Service Unavailable: {body}".
            return new CloudSyncHeartbeatResult(ok, false, ok ? null : string.IsNullOrWhiteSpace(body) ? error : $"{error}: {body}");
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A network failure, or a timeout from the HttpClient when the caller did not ask to
            // cancel, becomes a failed result; a caller's own cancellation still throws.
            return new CloudSyncHeartbeatResult(false, false, ex.Message);
        }
    }
}
