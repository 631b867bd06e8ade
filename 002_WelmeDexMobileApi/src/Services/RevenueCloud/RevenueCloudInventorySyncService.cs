/*
 * Pushes one day's stock summary per request to the revenue cloud worker and reports the counts
 * back. SyncDateAsync reads the current options, loads the day's summary from the inventory
 * repository, serializes it once, has HmacRequestSigner sign those exact bytes, and posts them
 * with the signature headers. SyncTodayAsync and SyncRangeAsync both go through it. Configuration,
 * HTTP-status and response-shape failures come back as result records, while cancellation and
 * exceptions thrown by SendAsync propagate to the caller.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using WelmeDex.Core.Interfaces;
using WelmeDex.Mobile.Api.Options;
using Microsoft.Extensions.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

/// <summary>
/// Per-day outcome; Skipped marks a deliberate no-op such as disabled sync, which range aggregation
/// does not treat as an error.
/// </summary>
public sealed record RevenueCloudInventorySyncResult(
    bool Ok,
    bool Skipped,
    string? Error,
    string BusinessDate,
    int Sent,
    long Accepted,
    long Failed)
{
    public static RevenueCloudInventorySyncResult Success(string businessDate, int sent, long accepted, long failed)
        => new(true, false, null, businessDate, sent, accepted, failed);

    public static RevenueCloudInventorySyncResult SkippedResult(string reason)
        => new(false, true, reason, string.Empty, 0, 0, 0);

    /// <summary>
    /// Counts every item sent as failed, so a rejected 40-item day reports Sent=40, Accepted=0,
    /// Failed=40.
    /// </summary>
    public static RevenueCloudInventorySyncResult Failure(string error, string businessDate = "", int sent = 0)
        => new(false, false, error, businessDate, sent, 0, sent);
}

/// <summary>
/// Totals summed over every day of a range, with a single error message.
/// </summary>
public sealed record RevenueCloudInventoryRangeSyncResult(
    bool Ok,
    string? Error,
    int Sent,
    long Accepted,
    long Failed)
{
    public static RevenueCloudInventoryRangeSyncResult Success(int sent, long accepted, long failed)
        => new(true, null, sent, accepted, failed);

    public static RevenueCloudInventoryRangeSyncResult Failure(string error, int sent, long accepted, long failed)
        => new(false, error, sent, accepted, failed);
}

public sealed class RevenueCloudInventorySyncService
{
    /// <summary>
    /// Shape of the worker's JSON reply; the Web serializer defaults match its camelCase fields
    /// case-insensitively.
    /// </summary>
    private sealed record InventorySyncResponse(bool Ok, long Accepted, long Failed);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IInventoryRepository _inventory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<CloudSyncOptions> _options;
    private readonly HmacRequestSigner _signer;

    public RevenueCloudInventorySyncService(
        IInventoryRepository inventory,
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CloudSyncOptions> options,
        HmacRequestSigner signer)
    {
        _inventory = inventory;
        _httpClientFactory = httpClientFactory;
        _options = options;
        _signer = signer;
    }

    public async Task<RevenueCloudInventorySyncResult> SyncTodayAsync(CancellationToken cancellationToken = default)
        => await SyncDateAsync(GetVietnamToday(), cancellationToken).ConfigureAwait(false);

    public async Task<RevenueCloudInventoryRangeSyncResult> SyncRangeAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken = default)
    {
        // Only the date parts are compared, so times of day are ignored, and an inverted range is
        // rejected before any request is made.
        if (toDate.Date < fromDate.Date)
            return RevenueCloudInventoryRangeSyncResult.Failure("invalid_date_range", 0, 0, 0);

        var sent = 0;
        var accepted = 0L;
        var failed = 0L;
        string? lastError = null;

        // Inclusive on both ends with one sequential request per day, so the 1st to the 3rd sends
        // three requests.
        for (var date = fromDate.Date; date <= toDate.Date; date = date.AddDays(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await SyncDateAsync(date, cancellationToken).ConfigureAwait(false);
            sent += result.Sent;
            accepted += result.Accepted;
            failed += result.Failed;

            // Skipped days add nothing and leave the error untouched; only the most recent failing
            // day's message is kept.
            if (!result.Ok && !result.Skipped)
                lastError = result.Error;
        }

        // A day whose request succeeded but whose reply reports failed items still fails the
        // range, e.g. Failed=2 with no error yields "failed=2".
        return failed == 0 && lastError is null
            ? RevenueCloudInventoryRangeSyncResult.Success(sent, accepted, failed)
            : RevenueCloudInventoryRangeSyncResult.Failure(lastError ?? $"failed={failed}", sent, accepted, failed);
    }

    public async Task<RevenueCloudInventorySyncResult> SyncDateAsync(
        DateTime businessDate,
        CancellationToken cancellationToken = default)
    {
        // Options are read on every call, so configuration changes apply to the next sync.
        var options = _options.CurrentValue;
        if (!options.Enabled)
            return RevenueCloudInventorySyncResult.SkippedResult("disabled");
        if (!options.HasRequiredCloudSettings)
            return RevenueCloudInventorySyncResult.Failure("cloud_sync_not_configured");

        var endpoint = BuildEndpoint(options, "/sync/inventory-daily");
        if (endpoint is null)
            return RevenueCloudInventorySyncResult.Failure("invalid_worker_url");

        var date = businessDate.Date;
        // An empty summary is still posted, as an empty items array.
        var items = _inventory.GetTodayStockSummary(date)
            .Select(ToPayload)
            .ToArray();
        var body = new
        {
            businessDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            items
        };
        // Serialized exactly once: the signature covers these bytes and the same array is sent, so
        // re-serializing between signing and sending would break verification.
        var rawBody = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        var signed = _signer.Sign(options.TenantId, options.StoreId, options.SyncKey, rawBody);

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        signed.ApplyTo(request);
        request.Content = new ByteArrayContent(rawBody);
        request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json; charset=utf-8");

        var client = _httpClientFactory.CreateClient("RevenueCloud");
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Read before the status check so error results can carry the worker's reply text.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // Yields e.g. "502 Bad Gateway", with the response text appended after a colon when it
            // isn't blank.
            var baseMessage = $"{(int)response.StatusCode} {response.ReasonPhrase}".Trim();
            return RevenueCloudInventorySyncResult.Failure(string.IsNullOrWhiteSpace(raw) ? baseMessage : baseMessage + ": " + raw, body.businessDate, items.Length);
        }

        // A JSON null body gives null and the invalid-response error; Ok false puts the worker's
        // failed count in the message, while Failed is set to the number sent.
        var parsed = JsonSerializer.Deserialize<InventorySyncResponse>(raw, JsonOptions);
        return parsed?.Ok == true
            ? RevenueCloudInventorySyncResult.Success(body.businessDate, items.Length, parsed.Accepted, parsed.Failed)
            : RevenueCloudInventorySyncResult.Failure(parsed is null ? "invalid_inventory_sync_response" : $"failed={parsed.Failed}", body.businessDate, items.Length);
    }

    private static object ToPayload(WelmeDex.Core.Models.Inventory.InventoryTodayStockSummary item)
    {
        return new
        {
            productExternalId = item.ProductExternalId,
            productName = item.ProductName,
            unitName = item.UnitName,
            openingStock = RoundQuantity(item.OpeningStock),
            importQuantity = RoundQuantity(item.ImportQuantity),
            lastImportPrice = RoundMoney(item.LastImportPrice),
            manualExportQuantity = RoundQuantity(item.ManualExportQuantity),
            salesExportQuantity = RoundQuantity(item.SalesExportQuantity),
            totalExportQuantity = RoundQuantity(item.TotalExportQuantity),
            closingStock = RoundQuantity(item.ClosingStock),
            minStock = RoundQuantity(item.MinStock)
        };
    }

    /// <summary>
    /// Three decimals with midpoints away from zero: 1.2345 becomes 1.235 and -1.2345 becomes
    /// -1.235.
    /// </summary>
    private static decimal RoundQuantity(decimal value)
        => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Whole units with negatives clamped to zero: 12.5 becomes 13 and -4 becomes 0.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => Math.Max(0m, Math.Round(value, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// If the zone lookup or conversion throws, for instance where this Windows zone id is unknown,
    /// a fixed UTC+7 offset gives the date instead.
    /// </summary>
    private static DateTime GetVietnamToday()
    {
        try
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time");
            return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone).Date;
        }
        catch
        {
            return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(7)).Date;
        }
    }

    private static Uri? BuildEndpoint(CloudSyncOptions options, string path)
    {
        return Uri.TryCreate(options.WorkerUrl?.Trim().TrimEnd('/') + path, UriKind.Absolute, out var endpoint)
            ? endpoint
            : null;
    }
}
