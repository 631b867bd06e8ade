/*
 * Clears a date range in the revenue cloud and then sends it again. ResetAndResyncAsync first
 * calls ResetAsync, which posts the whole-day range to /sync/reset through the HMAC signer. Only
 * when the cloud replies with ok true does it run the invoice range sync, the inventory range sync
 * and the open-table sync, in that order. The combined result is ok only when all three succeed,
 * with a skipped open-table sync counting as success. It keeps every partial result, so callers
 * can see what was sent even when one step failed.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using WelmeDex.Mobile.Api.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

/// <summary>
/// TotalDeleted is the count the cloud reports in its reply, and it stays 0 on every failure path.
/// </summary>
public sealed record RevenueCloudResetResult(bool Ok, string? Error, long TotalDeleted);

public sealed record RevenueCloudResetResyncResult(
    bool Ok,
    string? Error,
    RevenueCloudResetResult Reset,
    RevenueCloudInvoiceRangeSyncResult? Invoices,
    RevenueCloudInventoryRangeSyncResult? Inventory,
    RevenueCloudOpenTableSyncResult? OpenTables);

/// <summary>
/// Asks the revenue cloud to delete the store's data for a date range (/sync/reset), then sends that
/// range again: invoices, daily stock, and the tables open now.
/// </summary>
public sealed class RevenueCloudResetResyncService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<CloudSyncOptions> _options;
    private readonly HmacRequestSigner _signer;
    private readonly RevenueCloudInvoiceSyncService _invoices;
    private readonly RevenueCloudInventorySyncService _inventory;
    private readonly RevenueCloudOpenTableSyncService _openTables;

    public RevenueCloudResetResyncService(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CloudSyncOptions> options,
        HmacRequestSigner signer,
        RevenueCloudInvoiceSyncService invoices,
        RevenueCloudInventorySyncService inventory,
        RevenueCloudOpenTableSyncService openTables)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _signer = signer;
        _invoices = invoices;
        _inventory = inventory;
        _openTables = openTables;
    }

    public async Task<RevenueCloudResetResyncResult> ResetAndResyncAsync(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken = default)
    {
        // The reset works on whole days, so the times of fromDate and toDate are dropped here. The
        // range syncs below get the values as they were passed in.
        var reset = await ResetAsync(fromDate.Date, toDate.Date, cancellationToken).ConfigureAwait(false);
        // A failed reset stops here with null sub-results, so nothing is sent over a range the
        // cloud did not confirm clearing.
        if (!reset.Ok) return new RevenueCloudResetResyncResult(false, reset.Error, reset, null, null, null);

        var invoices = await _invoices.SyncRangeAsync(fromDate, toDate, cancellationToken).ConfigureAwait(false);
        var inventory = await _inventory.SyncRangeAsync(fromDate, toDate, cancellationToken).ConfigureAwait(false);
        var openTables = await _openTables.SyncAsync(cancellationToken).ConfigureAwait(false);
        // The first error wins in the order invoices, inventory, open tables. A skipped open-table
        // sync still carries its reason in Error, so that reason is dropped here.
        var ok = invoices.Ok && inventory.Ok && (openTables.Ok || openTables.Skipped);
        var error = invoices.Error ?? inventory.Error ?? (openTables.Skipped ? null : openTables.Error);
        return new RevenueCloudResetResyncResult(ok, ok ? null : error, reset, invoices, inventory, openTables);
    }

    private async Task<RevenueCloudResetResult> ResetAsync(DateTime fromDate, DateTime toDate, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        // A disabled or unconfigured sync counts as a failed reset, not a skip, so the resync
        // reports it as its error and sends nothing.
        if (!options.Enabled) return new RevenueCloudResetResult(false, "disabled", 0);
        if (!options.HasRequiredCloudSettings) return new RevenueCloudResetResult(false, "cloud_sync_not_configured", 0);

        try
        {
            var (ok, body, error) = await _signer.PostAsync(_httpClientFactory, options, "/sync/reset", new
            {
                fromDate = fromDate.ToString("yyyy-MM-dd"),
                toDate = toDate.ToString("yyyy-MM-dd")
            }, cancellationToken).ConfigureAwait(false);
            // A failed post keeps the response body after the signer's error when there is one, in
            // the form "error: body".
            if (!ok) return new RevenueCloudResetResult(false, string.IsNullOrWhiteSpace(body) ? error : $"{error}: {body}", 0);

            // Web defaults bind the camelCase reply, for example {"ok":true,"totalDeleted":12}, to
            // ResetReply with TotalDeleted 12.
            var reply = JsonSerializer.Deserialize<ResetReply>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A reply that deserializes to null or has ok false is reported as
            // invalid_reset_response.
            return reply?.Ok == true
                ? new RevenueCloudResetResult(true, null, reply.TotalDeleted)
                : new RevenueCloudResetResult(false, "invalid_reset_response", 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Only HTTP, JSON and timeout failures become results. A TaskCanceledException while
            // the caller's token is cancelled, and any other exception, propagates.
            return new RevenueCloudResetResult(false, ex.Message, 0);
        }
    }

    private sealed record ResetReply(bool Ok, long TotalDeleted);
}
